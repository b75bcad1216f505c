/*
 * Builds a whole KML document in memory from incident options, cell summaries and call records,
 * and returns it as a string. ExportDocument writes the shared styles first, then an info
 * placemark and the incident point. Next come per-day cell-node placemarks with sector wedges and
 * a chronological path, and last the per-call points styled by incident phase. Calls are filtered
 * to located records, grouped into cell nodes keyed by site, cell and resolved sector, and split
 * by calendar day. Each day's calls are also folded into a run-length list of locations. That list
 * feeds the path line, the direction arrows, the start and end markers and the previous/next
 * context in every balloon. When no call is located, towers alone are drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using CallAnalysis;
using UiText = App.UiText;

namespace CallRecords
{
    public class KmlExporter
    {
        /// <summary>
        /// Every element goes through WriteStart and WriteElement with this namespace, so the whole
        /// document shares one default namespace.
        /// </summary>
        private const string KmlNamespace = "http://www.opengis.net/kml/2.2";
        /// <summary>
        /// Radius used by HaversineDistanceMeters and MoveDestinationPoint. It is the WGS 84
        /// equatorial radius, so distances and offsets treat the earth as a sphere of that size.
        /// </summary>
        private const double EarthRadiusMeters = 6378137.0;
        private const int MaxKmlNodesPerLayer = 8;
        private const string LineConnectionDescription = "The connecting line represents the chronological sequence of recorded CDR cell locations and does not necessarily represent the actual road traveled.";
        private const string ChronologicalMapLegendText = "→ Chronological CDR location sequence";
        /// <summary>
        /// Coordinates and numbers are formatted with this culture so decimals always use a period.
        /// Under a comma-decimal Windows locale the "lon,lat,alt" coordinate text would otherwise
        /// split into the wrong fields.
        /// </summary>
        private static readonly System.Globalization.CultureInfo InvariantCulture = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Eight fill/line colour pairs. WriteSectorStyles picks the entry at its loop index modulo
        /// the array length.
        /// </summary>
        private static readonly (string Fill, string Line)[] OperatorProfileColors = new[]
        {
            (UiText.fye(), UiText.fyf()),
            (UiText.fyg(), UiText.fyh()),
            (UiText.fyi(), UiText.fyj()),
            (UiText.fyk(), UiText.fyl()),
            (UiText.fym(), UiText.fyn()),
            (UiText.fyo(), UiText.fyp()),
            (UiText.fyq(), UiText.fyr()),
            (UiText.fys(), UiText.fyt())
        };

        /// <summary>
        /// Opens an element in the KML namespace. Every caller must balance it with
        /// WriteEndElement, and the bare WriteEndElement calls in this class close these elements
        /// in reverse order of opening.
        /// </summary>
        private static void WriteStart(XmlWriter writer, string name)
        {
            writer.WriteStartElement(name, KmlNamespace);
        }

        /// <summary>
        /// A null value becomes an empty element rather than being left out, so the element
        /// structure stays the same whatever data is missing.
        /// </summary>
        private static void WriteElement(XmlWriter writer, string name, string value)
        {
            writer.WriteElementString(name, KmlNamespace, value ?? "");
        }

        /// <summary>
        /// Entry point. Null options fall back to defaults and null towers to an empty list. A null
        /// cellVisits is passed on as is, because every method that reads it checks for null
        /// itself.
        /// </summary>
        public string ExportDocument(
            IncidentAnalysisOptions options,
            List<CellSummary> towers,
            List<CallAnalysis.CallRecord> cellVisits)
        {
            if (options == null)
                options = new IncidentAnalysisOptions();

            // UTF8Encoding(false) writes no byte-order mark to the stream, so the decoded string
            // returned below does not begin with a stray U+FEFF character.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                Encoding = new UTF8Encoding(false),
                OmitXmlDeclaration = false
            };

            using var stream = new MemoryStream();
            // The writer is disposed at the end of this block, which flushes its buffer. Reading
            // stream.ToArray() only after the block is what makes sure the whole document is
            // captured.
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                writer.WriteStartDocument();

                WriteStart(writer, "kml");
                writer.WriteAttributeString("xmlns", KmlNamespace);

                WriteStart(writer, "Document");
                WriteElement(writer, "name", BuildDocumentName(options));
                WriteElement(writer, "description", UiText.fqb());

                // Styles are written before any placemark that refers to them through styleUrl.
                // The sections that follow appear in the viewer's tree in this order.
                WriteStyles(writer, options);
                WriteInfoPlacemark(writer, options);
                WriteIncidentPlacemark(writer, options);
                WriteUnifiedMapLayers(writer, options, towers ?? new List<CellSummary>(), cellVisits);
                WriteVisitPlacemarks(writer, options, cellVisits);

                writer.WriteEndElement(); // Document
                writer.WriteEndElement(); // kml
                writer.WriteEndDocument();
            }

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Uses the trimmed FIR number prefixed with UiText.fqc() when there is one. Otherwise the
        /// name is the fixed text from UiText.fqd().
        /// </summary>
        private static string BuildDocumentName(IncidentAnalysisOptions options)
        {
            string firNo = NormalizeExportOptionText(options);
            return !string.IsNullOrWhiteSpace(firNo)
                ? UiText.fqc() + firNo
                : UiText.fqd();
        }

        /// <summary>
        /// Returns the trimmed FirNo, or an empty string but never null. Callers can therefore
        /// concatenate the result and test it with IsNullOrWhiteSpace. options may itself be null
        /// here.
        /// </summary>
        private static string NormalizeExportOptionText(IncidentAnalysisOptions options)
        {
            return string.IsNullOrWhiteSpace(options?.FirNo) ? "" : options.FirNo.Trim();
        }

        private static void WriteVisibilityValue(XmlWriter writer, bool visible)
        {
            WriteElement(writer, "visibility", visible ? "1" : "0");
        }

        /// <summary>
        /// Writes a folder holding one placemark whose HTML table describes the export. The
        /// placemark has no Point, so it shows in the places list but not on the map.
        /// </summary>
        private static void WriteInfoPlacemark(XmlWriter writer, IncidentAnalysisOptions options)
        {
            WriteStart(writer, "Folder");
            WriteElement(writer, "name", UiText.fqg());
            WriteStart(writer, "Placemark");
            WriteElement(writer, "name", UiText.fqi());

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(UiText.fqj());
            sb.AppendLine(UiText.fqk());
            sb.AppendLine(UiText.fql());
            sb.AppendLine(UiText.fqm());
            // The FIR No row is always written, even when empty, unlike the optional rows below.
            // Values are HTML-encoded at the call because AppendRow encodes only the label.
            AppendRow(sb, "FIR No", HtmlEncode(NormalizeExportOptionText(options)));
            if (!string.IsNullOrWhiteSpace(options?.PsName))
                AppendRow(sb, "PS Name", HtmlEncode(options.PsName));
            if (options?.Incident != null)
                AppendRow(sb, "Incident Date & Time", DateFormatter.FormatDateTime(options.Incident.EventDateTime));
            if (!string.IsNullOrWhiteSpace(options?.MobileScopeLabel))
                AppendRow(sb, "Mobile Number(s)", HtmlEncode(options.MobileScopeLabel));
            // The export time is the local machine time from DateTime.Now.
            AppendRow(sb, "Export Date & Time", DateFormatter.FormatDateTime(DateTime.Now));
            if (!string.IsNullOrWhiteSpace(options?.FilterDescription))
                AppendRow(sb, "Notes", HtmlEncode(options.FilterDescription.Replace("|", " ")));

            sb.AppendLine(UiText.fqq());

            WriteStart(writer, "description");
            // The HTML goes in CDATA so its markup is kept as text instead of being escaped by the
            // XML writer.
            writer.WriteCData(sb.ToString());
            writer.WriteEndElement(); // description
            writer.WriteEndElement(); // Placemark
            writer.WriteEndElement(); // Folder
        }

        private static void WriteIncidentPlacemark(XmlWriter writer, IncidentAnalysisOptions options)
        {
            // Relies on options being non-null, which ExportDocument ensures. The HasCoordinates
            // test guards the Latitude.Value and Longitude.Value reads below.
            if (!options.IncludeIncidentLocation || options.Incident == null || !options.Incident.HasCoordinates)
                return;

            WriteStart(writer, "Folder");
            WriteElement(writer, "name", "Exported Incident Location");

            string firNo = NormalizeExportOptionText(options);
            // The FIR fragment is added only when a FIR number exists. The incident description is
            // HTML-encoded, while the date from DateFormatter goes in as is.
            string description = UiText.fqs()
                + (string.IsNullOrWhiteSpace(firNo) ? "" : UiText.fhg() + HtmlEncode(firNo) + UiText.fhj())
                + UiText.fqt() + DateFormatter.FormatDateTime(options.Incident.EventDateTime)
                + UiText.fqu() + HtmlEncode(options.Incident.Description ?? "")
                + UiText.fqv();

            WritePoint(writer, options.Incident.EventName ?? "Incident", description, options.Incident.Latitude.Value, options.Incident.Longitude.Value, UiText.fqw(), useCData: true);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the main folder. It nests the outer folder, then a days folder, then one folder
        /// per day. Each day folder holds one placemark per cell node visited that day, plus a
        /// chronological path folder. The WriteEndElement inside the loop and the two at the end
        /// close these folders in reverse order.
        /// </summary>
        private static void WriteUnifiedMapLayers(
            XmlWriter writer,
            IncidentAnalysisOptions options,
            List<CellSummary> towers,
            List<CallAnalysis.CallRecord> cellVisits)
        {
            WriteStart(writer, "Folder");
            WriteElement(writer, "name", UiText.fqx());
            WriteElement(writer, "description", UiText.fqy());
            WriteVisibilityValue(writer, true);
            WriteElement(writer, "open", "1");

            // Only calls with coordinates are mapped, and data sessions are dropped unless
            // IncludeDataGprsActivity is set. WriteVisitPlacemarks applies the same filter, so
            // both layers show the same calls.
            List<CallAnalysis.CallRecord> visits = (cellVisits ?? new List<CallAnalysis.CallRecord>())
                .Where(candidate => candidate.HasCoordinates && (options.IncludeDataGprsActivity || !IsDataGprsCallRecord(candidate)))
                .OrderBy(candidate => candidate.DateTime)
                .ToList();
            // With no located call the folder is filled from tower summaries alone. The
            // WriteEndElement after the call closes the folder opened above.
            if (visits.Count == 0)
            {
                WriteTowerOnlyLayers(writer, options, towers);
                writer.WriteEndElement();
                return;
            }

            Dictionary<string, CellSummary> towerLookup = BuildTowerLookup(towers);
            // Nodes are built once across all days, and each day below writes only that day's
            // visits. A cell seen on three days therefore gets a placemark in each of three day
            // folders.
            Dictionary<string, CellVisits> nodes = GroupCellVisits(visits, towerLookup);

            List<IGrouping<DateTime, CallAnalysis.CallRecord>> byDay = visits
                .GroupBy(candidate => candidate.DateTime.Date)
                .OrderBy(day => day.Key)
                .ToList();
            // With several days, the days folder starts collapsed ("open" is 0) to keep the tree
            // short. A single day is shown expanded.
            bool multipleDays = byDay.Count > 1;

            WriteStart(writer, "Folder");
            WriteElement(writer, "name", UiText.fra());
            WriteElement(writer, "description", UiText.frb());
            WriteVisibilityValue(writer, true);
            WriteElement(writer, "open", multipleDays ? "0" : "1");

            for (int dayIndex = 0; dayIndex < byDay.Count; dayIndex++)
            {
                DateTime day = byDay[dayIndex].Key;

                WriteStart(writer, "Folder");
                WriteElement(writer, "name", DateFormatter.FormatDateOnly(day));
                WriteVisibilityValue(writer, true);
                WriteElement(writer, "open", "0");

                // The day's calls are sorted by time and then by RecordId, so calls with equal
                // timestamps keep a stable order in the timeline.
                List<LocationGroup> dayTimeline = BuildTimelineLocations(byDay[dayIndex]
                    .OrderBy(call => call.DateTime)
                    .ThenBy(call => call.RecordId)
                    .ToList());

                // Node placemarks are ordered by site and then cell, ignoring case, with null IDs
                // sorting as empty strings. This only affects their order in the folder tree.
                foreach (CellVisits node in nodes.Values
                    .OrderBy(item => item.SiteId ?? "", StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.CellId ?? "", StringComparer.OrdinalIgnoreCase))
                {
                    List<CallAnalysis.CallRecord> dayVisits = node.Visits
                        .Where(visit => visit.DateTime.Date == day)
                        .OrderBy(call => call.DateTime)
                        .ThenBy(call => call.RecordId)
                        .ToList();

                    // A node with no calls on this day is skipped. WriteCellNode, given an empty
                    // list and no tower, would write nothing anyway.
                    if (dayVisits.Count == 0)
                        continue;

                    // Passes null for tower, so the node's own metadata and the day's visits drive
                    // the placemark. The day timeline lets the balloon show the previous and next
                    // locations.
                    WriteCellNode(writer, options, node, dayVisits, null, dayTimeline);
                }

                WriteChronologicalTimelineFolder(writer, day, dayTimeline);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Fallback used when no call is located. It draws every tower that has coordinates, in
        /// order of first observation, using the tower's counts and dates in place of call data.
        /// </summary>
        private static void WriteTowerOnlyLayers(XmlWriter writer, IncidentAnalysisOptions options, List<CellSummary> towers)
        {
            List<CellSummary> located = (towers ?? new List<CellSummary>())
                .Where(candidate => candidate.HasCoordinates)
                .OrderBy(candidate => candidate.FirstObserved)
                .ToList();
            if (located.Count == 0)
                return;

            WriteStart(writer, "Folder");
            WriteElement(writer, "name", UiText.fra());
            WriteVisibilityValue(writer, true);
            WriteStart(writer, "Folder");
            WriteElement(writer, "name", UiText.frc());
            WriteVisibilityValue(writer, true);

            int index = 0;
            foreach (CellSummary tower in located)
            {
                // A throwaway node with an empty visit list. TowerMeta is the tower itself, so
                // WriteCellNode takes the count, position and dates from the summary.
                CellVisits node = new CellVisits
                {
                    SiteId = tower.SiteId,
                    CellId = tower.CellId,
                    SectorNumber = ResolveSectorNumberOnly(tower.CellId, tower.SectorId, tower.OperatorOrProfile),
                    Latitude = tower.Latitude.Value,
                    Longitude = tower.Longitude.Value,
                    TowerMeta = tower,
                    Visits = new List<CallAnalysis.CallRecord>()
                };
                WriteTowerNode(writer, options, node, new List<CallAnalysis.CallRecord>(), ref index, tower);
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Indexes located towers by site, cell and resolved sector. When two towers produce the
        /// same key, the first in the input list wins and later ones are ignored.
        /// </summary>
        private static Dictionary<string, CellSummary> BuildTowerLookup(List<CellSummary> towers)
        {
            Dictionary<string, CellSummary> lookup = new Dictionary<string, CellSummary>(StringComparer.OrdinalIgnoreCase);
            if (towers == null) return lookup;
            foreach (CellSummary tower in towers.Where(candidate => candidate.HasCoordinates))
            {
                string key = BuildTowerKey(tower.SiteId, tower.CellId, out int sectorNumber, tower.SectorId, tower.OperatorOrProfile);
                if (!lookup.ContainsKey(key)) lookup[key] = tower;
            }
            return lookup;
        }

        /// <summary>
        /// Groups calls into cell nodes keyed by site, cell and sector, attaching tower metadata
        /// where it exists. A node's coordinates are the mean of all its calls' coordinates, so a
        /// cell reported at slightly different positions is drawn once, at the average.
        /// </summary>
        private static Dictionary<string, CellVisits> GroupCellVisits(
            List<CallAnalysis.CallRecord> visits,
            Dictionary<string, CellSummary> towerLookup)
        {
            Dictionary<string, CellVisits> nodes = new Dictionary<string, CellVisits>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, CellSummary> canonicalMetaByCellKey = new Dictionary<string, CellSummary>(StringComparer.OrdinalIgnoreCase);

            // Metadata is re-indexed by site and cell only, without the sector, because a call
            // record carries no sector of its own. The first tower for each site and cell wins.
            foreach (CellSummary meta in towerLookup.Values)
            {
                string metaCellKey = BuildTowerKey(meta.SiteId, meta.CellId);
                if (!canonicalMetaByCellKey.ContainsKey(metaCellKey))
                    canonicalMetaByCellKey[metaCellKey] = meta;
            }

            foreach (CallAnalysis.CallRecord visit in visits)
            {
                CellSummary meta;
                canonicalMetaByCellKey.TryGetValue(BuildTowerKey(visit.SiteId, visit.CellId), out meta);

                // The sector comes from the metadata's SectorId or operator profile, or else from
                // parsing the cell ID. Every call for one site and cell sees the same metadata, so
                // all of them land in the same node.
                string key = BuildTowerKey(visit.SiteId, visit.CellId, out int sectorNumber, meta?.SectorId, meta?.OperatorOrProfile);
                CellVisits node;
                if (!nodes.TryGetValue(key, out node))
                {
                    node = new CellVisits
                    {
                        SiteId = visit.SiteId,
                        CellId = visit.CellId,
                        SectorNumber = sectorNumber,
                        Latitude = visit.Latitude.Value,
                        Longitude = visit.Longitude.Value,
                        TowerMeta = meta
                    };
                    nodes[key] = node;
                }

                node.Visits.Add(visit);
                // The mean is recomputed over the whole list after each addition. Example: calls
                // at latitudes 12.0 and 12.2 leave the node at 12.1.
                node.Latitude = node.Visits.Average(candidate => candidate.Latitude.Value);
                node.Longitude = node.Visits.Average(candidate => candidate.Longitude.Value);
            }

            // Visits are sorted by time so the first and last entries are the first and last
            // observations. WriteCellNode reads these when it builds fallback metadata.
            foreach (CellVisits node in nodes.Values)
                node.Visits = node.Visits.OrderBy(candidate => candidate.DateTime).ToList();

            return nodes;
        }

        /// <summary>
        /// Trims site and cell and joins them with UiText.dxu(); null IDs become empty strings. In
        /// the OrdinalIgnoreCase dictionaries, " A1 " and "a1" give the same key.
        /// </summary>
        private static string BuildTowerKey(string siteId, string cellId)
        {
            return (siteId ?? "").Trim() + UiText.dxu() + (cellId ?? "").Trim();
        }

        /// <summary>
        /// The same key as the two-argument overload, plus UiText.frd() and the resolved sector
        /// number, which is also returned through sectorNumber. An unresolved sector appends 0.
        /// </summary>
        private static string BuildTowerKey(
            string siteId,
            string cellId,
            out int sectorNumber,
            int? sectorId = null,
            string operatorOrProfile = null)
        {
            sectorNumber = ResolveSectorNumberOnly(cellId, sectorId, operatorOrProfile);
            string site = (siteId ?? "").Trim();
            string cell = (cellId ?? "").Trim();
            return site + UiText.dxu() + cell + UiText.frd() + sectorNumber;
        }

        /// <summary>
        /// An explicit SectorId is used only in the range 1 to 3. Other values, such as 0 or 5,
        /// fall through to SectorParser on the operator profile and cell ID. Returns 0 when nothing
        /// resolves.
        /// </summary>
        private static int ResolveSectorNumberOnly(
            string cellId,
            int? sectorId = null,
            string operatorOrProfile = null)
        {
            if (sectorId.HasValue && sectorId.Value >= 1 && sectorId.Value <= 3)
                return sectorId.Value;

            SectorParser.ParseResult result = SectorParser.ParseSector(operatorOrProfile, cellId);
            return result.IsResolved ? result.SectorId.Value : 0;
        }

        /// <summary>
        /// Writes one placemark for a cell node: an HTML description plus, depending on the
        /// options, a sector wedge and/or a tower point. visits are the calls to show here (the
        /// current day's), while node.Visits holds all of them. tower is passed only by the
        /// tower-only path.
        /// </summary>
        private static void WriteCellNode(
            XmlWriter writer,
            IncidentAnalysisOptions options,
            CellVisits node,
            List<CallAnalysis.CallRecord> visits,
            CellSummary tower = null,
            List<LocationGroup> timelineLocations = null)
        {
            CellVisits safeNode = node;
            if (safeNode == null)
                return;

            List<CallAnalysis.CallRecord> allVisits = safeNode.Visits ?? new List<CallAnalysis.CallRecord>();
            List<CallAnalysis.CallRecord> safeVisits = visits ?? new List<CallAnalysis.CallRecord>();

            // Without visits or a tower summary there is nothing to draw.
            if (tower == null && safeVisits.Count == 0)
                return;

            // The count and position come from the selected visits when there are any. Otherwise
            // they come from the tower's count and the node's stored position.
            int count = safeVisits.Count > 0 ? safeVisits.Count : tower?.ObservationCount ?? 0;
            string name = BuildNodePlacemarkName(safeVisits, count);
            double latitude = safeVisits.Count > 0 ? safeVisits.Average(candidate => candidate.Latitude.Value) : safeNode.Latitude;
            double longitude = safeVisits.Count > 0 ? safeVisits.Average(candidate => candidate.Longitude.Value) : safeNode.Longitude;

            // Metadata is taken from the node's matched tower, then the tower argument, then a
            // summary built from the node and its full visit list. This way BuildSectorSpecs
            // always has one cell to work with.
            CellSummary meta = safeNode.TowerMeta ?? tower ?? new CellSummary
            {
                SiteId = safeNode.SiteId,
                CellId = safeNode.CellId,
                Latitude = latitude,
                Longitude = longitude,
                FirstObserved = allVisits.FirstOrDefault()?.DateTime ?? tower?.FirstObserved ?? DateTime.MinValue,
                LastObserved = allVisits.LastOrDefault()?.DateTime ?? tower?.LastObserved ?? DateTime.MinValue,
                ObservationCount = allVisits.Count > 0 ? allVisits.Count : tower?.ObservationCount ?? 0
            };

            // BuildSectorSpecs receives a one-element list here, so its branch for spreading
            // several cells evenly is not reached from this call.
            List<SectorSpec> sectorSpecs = BuildSectorSpecs(new List<CellSummary> { meta }, options);
            // With the single spec built above, this returns that spec whenever one exists,
            // because of the FirstOrDefault fallback. The predicate matters only if several specs
            // come back.
            SectorSpec observationSector = sectorSpecs.FirstOrDefault(candidate =>
                candidate.SectorNumber == safeNode.SectorNumber || safeNode.SectorNumber == 0) ?? sectorSpecs.FirstOrDefault();

            string description = BuildCellDescription(options, safeNode, allVisits, observationSector, tower, timelineLocations, safeVisits);

            // Maps the node's sector to one of the eight numbered sector styles written by
            // WriteSectorStyles.
            int selectedSectorStyleNumber = GetSectorStyleNumber(safeNode);

            WriteStart(writer, "Placemark");
            WriteElement(writer, "name", name);

            WriteStart(writer, "description");
            writer.WriteCData(description);
            writer.WriteEndElement(); // description

            // A wedge is drawn when either areas or boundaries are enabled. The sector style
            // written by WriteSectorStyles decides whether fill, outline or both are visible.
            bool renderSectorWedge =
                options.ShowSectorAreas ||
                options.ShowSectorBoundaries;

            if (renderSectorWedge && observationSector != null)
            {
                // The style reference is UiText.frf(), then the style number, then "Style". The
                // Polygon and the optional Point are both written inside the element opened with
                // UiText.frh(), which is closed after them.
                WriteElement(writer, "styleUrl", UiText.frf() + selectedSectorStyleNumber + "Style");
                WriteStart(writer, UiText.frh());

                WriteStart(writer, "Polygon");
                WriteElement(writer, "tessellate", "1");
                WriteElement(writer, "altitudeMode", "clampToGround");

                WriteStart(writer, "outerBoundaryIs");
                WriteStart(writer, "LinearRing");
                WriteStart(writer, "coordinates");
                // The wedge is centred on this day's average position rather than the node's
                // all-day average, so it sits under the day's calls. Points are written longitude
                // first, as KML requires, with six decimals (about 0.1 m).
                List<(double Latitude, double Longitude)> sectorPoints = GenerateProportionalSectorPolygon(latitude, longitude, observationSector.AzimuthDegrees, observationSector.BeamWidthDegrees, options.SectorLengthMeters);
                writer.WriteString(string.Join(" ", sectorPoints.Select(p => p.Longitude.ToString("0.000000", InvariantCulture) + "," + p.Latitude.ToString("0.000000", InvariantCulture) + ",0")));
                writer.WriteEndElement(); // coordinates
                writer.WriteEndElement(); // LinearRing
                writer.WriteEndElement(); // outerBoundaryIs
                writer.WriteEndElement(); // Polygon

                if (options.ShowTowerLocations)
                {
                    WriteStart(writer, "Point");
                    WriteElement(writer, "coordinates", longitude.ToString("0.000000", InvariantCulture) + "," + latitude.ToString("0.000000", InvariantCulture) + ",0");
                    writer.WriteEndElement(); // Point
                }

                writer.WriteEndElement();
            }
            else if (options.ShowTowerLocations)
            {
                // Without a wedge, the placemark uses UiText.frs() as its style and carries only a
                // point. When neither wedges nor tower locations are enabled, it has a name and
                // description but no geometry.
                WriteElement(writer, "styleUrl", UiText.frs());

                WriteStart(writer, "Point");
                WriteElement(writer, "coordinates", longitude.ToString("0.000000", InvariantCulture) + "," + latitude.ToString("0.000000", InvariantCulture) + ",0");
                writer.WriteEndElement(); // Point
            }

            writer.WriteEndElement(); // Placemark
        }

        /// <summary>
        /// Names the placemark by observation count. A count of 1 gives the fixed UiText.fru()
        /// text. Any other count, including 0, gives the number formatted with UiText.eij()
        /// followed by UiText.frt().
        /// </summary>
        private static string BuildNodePlacemarkName(List<CallAnalysis.CallRecord> visits, int fallbackCount)
        {
            int total = visits != null && visits.Count > 0 ? visits.Count : fallbackCount;
            if (total != 1)
                return total.ToString(UiText.eij()) + UiText.frt();

            return UiText.fru();
        }

        /// <summary>
        /// Sector numbers above zero wrap into 1 to 8: sector 3 gives 3, and sector 9 gives (8 % 8)
        /// + 1 = 1. Unresolved or null nodes use style 1.
        /// </summary>
        private static int GetSectorStyleNumber(CellVisits node)
        {
            if (node?.SectorNumber > 0)
                return (node.SectorNumber - 1) % 8 + 1;

            return 1;
        }

        /// <summary>
        /// Forwards to WriteCellNode with no timeline, so tower-only placemarks get no
        /// previous/next context.
        /// </summary>
        private static void WriteTowerNode(
            XmlWriter writer,
            IncidentAnalysisOptions options,
            CellVisits node,
            List<CallAnalysis.CallRecord> visits,
            ref int index,
            CellSummary tower = null)
        {
            WriteCellNode(writer, options, node, visits, tower, null);
        }

        /// <summary>
        /// An invariant timestamp for visit lines, in contrast to DateFormatter.FormatDateTime,
        /// which is used in table rows.
        /// </summary>
        private static string FormatTimestamp(DateTime value)
        {
            return DateFormatter.FormatDateTimeInvariant(value);
        }

        /// <summary>
        /// Builds the HTML balloon for a cell node. visits is the node's full list across all days
        /// and drives the counts, first and last times, and per-day lists. selectedVisits holds
        /// only the current day's calls and is used just to find the node in the day's timeline.
        /// </summary>
        private static string BuildCellDescription(
            IncidentAnalysisOptions options,
            CellVisits node,
            List<CallAnalysis.CallRecord> visits,
            SectorSpec sector,
            CellSummary tower,
            List<LocationGroup> timelineLocations = null,
            List<CallAnalysis.CallRecord> selectedVisits = null)
        {
            List<CallAnalysis.CallRecord> safeVisits = (visits ?? new List<CallAnalysis.CallRecord>())
                .OrderBy(call => call.DateTime)
                .ToList();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(UiText.fqj());
            sb.AppendLine(UiText.frv());
            sb.AppendLine(UiText.fql());
            sb.AppendLine(UiText.fqm());

            string firNo = NormalizeExportOptionText(options);
            if (!string.IsNullOrWhiteSpace(firNo))
                AppendRow(sb, "FIR No", HtmlEncode(firNo));

            string mobileLabel = BuildMobileLabel(options, safeVisits);
            if (!string.IsNullOrWhiteSpace(mobileLabel))
                AppendRow(sb, "Mobile Number(s)", HtmlEncode(mobileLabel));

            AppendRow(sb, "SITE ID", HtmlEncode(node?.SiteId ?? UiText.eiv()));
            AppendRow(sb, "CELL ID", HtmlEncode(node?.CellId ?? UiText.eiv()));

            // The sector row appears when a spec exists and either the node's sector is resolved
            // or sector labels are requested.
            if (sector != null && (node?.SectorNumber > 0 || options.ShowSectorLabels))
                AppendRow(sb, UiText.frw(), HtmlEncode(UiText.frx() + sector.SectorNumber));

            string sectorSource = node?.TowerMeta?.SectorSource;
            // Falls back to the azimuth source note only when it names the imported sectors_gk.csv
            // file. Other generated notes are not shown as a source.
            if (string.IsNullOrWhiteSpace(sectorSource) && sector != null && !string.IsNullOrWhiteSpace(sector.AzimuthSourceNote) && sector.AzimuthSourceNote.IndexOf("Imported sectors_gk.csv", StringComparison.OrdinalIgnoreCase) >= 0)
                sectorSource = sector.AzimuthSourceNote;
            if (!string.IsNullOrWhiteSpace(sectorSource))
                AppendRow(sb, "Sector source", HtmlEncode(sectorSource));

            // Takes the first non-blank Location among the time-ordered visits, that is, the
            // earliest one.
            string streetValue = safeVisits.Select(call => call.Location).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            if (!string.IsNullOrWhiteSpace(streetValue))
                AppendRow(sb, "Street value", HtmlEncode(streetValue));

            if (node != null)
            {
                AppendRow(sb, "Cell latitude", node.Latitude.ToString(UiText.fsa(), InvariantCulture));
                AppendRow(sb, "Cell longitude", node.Longitude.ToString(UiText.fsa(), InvariantCulture));
            }

            // The count and dates fall back to the tower summary when there are no visits. Dates
            // left at DateTime.MinValue are omitted below.
            int observationCount = safeVisits.Count > 0 ? safeVisits.Count : tower?.ObservationCount ?? 0;
            AppendRow(sb, "Visible CDR observations for cell", observationCount.ToString(UiText.eij(), InvariantCulture));

            DateTime firstObserved = safeVisits.Count > 0 ? safeVisits[0].DateTime : tower?.FirstObserved ?? DateTime.MinValue;
            DateTime lastObserved = safeVisits.Count > 0 ? safeVisits[safeVisits.Count - 1].DateTime : tower?.LastObserved ?? DateTime.MinValue;

            if (firstObserved > DateTime.MinValue)
                AppendRow(sb, "First CDR in node", DateFormatter.FormatDateTime(firstObserved));
            if (lastObserved > DateTime.MinValue)
                AppendRow(sb, "Last CDR in node", DateFormatter.FormatDateTime(lastObserved));

            // Counts distinct calendar dates: calls at 23:50 and at 00:10 the next day count as
            // two days.
            int distinctDayCount = safeVisits.Count > 0 ? safeVisits.Select(call => call.DateTime.Date).Distinct().Count() : 0;
            if (distinctDayCount > 0)
                AppendRow(sb, "Distinct days in this cell node", distinctDayCount.ToString(UiText.eij(), InvariantCulture));

            sb.AppendLine(UiText.fig());

            if (safeVisits.Count > 0)
            {
                int incomingCalls;
                int outgoingCalls;
                int incomingSms;
                int outgoingSms;
                // The four counts can add up to less than the total in the list row below. Data
                // sessions, and records with no recognised direction, are not counted.
                CountServiceBreakdown(safeVisits, out incomingCalls, out outgoingCalls, out incomingSms, out outgoingSms);

                sb.AppendLine(UiText.fsf());
                sb.AppendLine(UiText.fqm());
                AppendRow(sb, UiText.fsg(), incomingCalls.ToString(UiText.eij(), InvariantCulture));
                AppendRow(sb, UiText.fsh(), outgoingCalls.ToString(UiText.eij(), InvariantCulture));
                AppendRow(sb, UiText.fdn(), incomingSms.ToString(UiText.eij(), InvariantCulture));
                AppendRow(sb, UiText.fdo(), outgoingSms.ToString(UiText.eij(), InvariantCulture));
                AppendRow(sb, "All observation details in list", safeVisits.Count.ToString(UiText.eij(), InvariantCulture));
                sb.AppendLine(UiText.fig());
                AppendVisitsByDay(sb, safeVisits);
            }

            // Placed after the visit lists, so the day's previous/next context follows the full
            // history.
            AppendTimelineContext(sb, timelineLocations, node?.SiteId, node?.CellId, selectedVisits);
            sb.AppendLine(UiText.fsj() + HtmlEncode(UiText.fsk()) + UiText.fsl() + HtmlEncode(UiText.fsm()) + UiText.fhj());
            sb.AppendLine(UiText.eoy());
            return sb.ToString();
        }

        /// <summary>
        /// Writes one heading per calendar day, oldest first, with the day's call count, then one
        /// list item per call in time order. A count of 1 uses UiText.fso() instead of a number.
        /// </summary>
        private static void AppendVisitsByDay(StringBuilder sb, List<CallAnalysis.CallRecord> visits)
        {
            foreach (IGrouping<DateTime, CallAnalysis.CallRecord> day in visits
                .GroupBy(call => call.DateTime.Date)
                .OrderBy(group => group.Key))
            {
                List<CallAnalysis.CallRecord> dayVisits = day.OrderBy(call => call.DateTime).ToList();
                string countText = dayVisits.Count == 1
                    ? UiText.fso()
                    : dayVisits.Count.ToString(UiText.eij(), InvariantCulture) + UiText.fsn();

                sb.AppendLine(UiText.fsp() + HtmlEncode(DateFormatter.FormatDateOnly(day.Key)) + UiText.fsq() + countText + UiText.fhj());
                sb.AppendLine(UiText.fsr());
                foreach (CallAnalysis.CallRecord visit in dayVisits)
                {
                    string line = BuildVisitSummary(visit);
                    sb.AppendLine(UiText.fss() + HtmlEncode(line) + UiText.fst());
                }
                sb.AppendLine(UiText.fsu());
            }
        }

        private static string BuildVisitSummary(CallAnalysis.CallRecord call)
        {
            return BuildVisitText(call);
        }

        /// <summary>
        /// Joins the timestamp, the service label and, when there is a real one, the other party
        /// with UiText.fsq(). The other party is left out when GetOtherParty returns UiText.eiv(),
        /// the value it uses for a missing party.
        /// </summary>
        private static string BuildVisitText(CallAnalysis.CallRecord call)
        {
            if (call == null)
                return UiText.eiv();

            List<string> parts = new List<string> { FormatTimestamp(call.DateTime), GetServiceLabel(call) };
            string otherParty = GetOtherParty(call);
            if (!string.IsNullOrWhiteSpace(otherParty) && otherParty != UiText.eiv())
                parts.Add(otherParty);

            return string.Join(UiText.fsq(), parts);
        }

        /// <summary>
        /// The checks run in a fixed order: data session first, then SMS with a direction, then
        /// calls by direction, then SMS without a direction. A record flagged as both inbound and
        /// outbound is labelled inbound, because that test comes first.
        /// </summary>
        private static string GetServiceLabel(CallAnalysis.CallRecord call)
        {
            if (call == null)
                return UiText.eiv();

            if (IsDataGprsCallRecord(call))
                return UiText.fbx();

            bool sms = IsSmsRecord(call);
            bool inbound = PartyResolver.IsInboundCallType(call.Direction, call.CallType);
            bool outbound = PartyResolver.IsOutboundCallType(call.Direction, call.CallType);

            if (sms && inbound)
                return UiText.fdn();
            if (sms && outbound)
                return UiText.fdo();
            if (inbound)
                return UiText.fiv();
            if (outbound)
                return UiText.fiw();
            if (sms)
                return UiText.fdq();

            return UiText.fsv();
        }

        /// <summary>
        /// Returns the normalised counterpart number. It gives UiText.eiv() when the number is
        /// blank or, by NumberNormalizer.AreEquivalent, equal to the subscriber's own number. Data
        /// sessions return the data label instead of a number.
        /// </summary>
        private static string GetOtherParty(CallAnalysis.CallRecord call)
        {
            if (call == null)
                return UiText.eiv();

            if (IsDataGprsCallRecord(call))
                return UiText.fbx();

            string otherParty = NumberNormalizer.NormalizeNullable(call.OtherParty);
            if (string.IsNullOrWhiteSpace(otherParty))
                return UiText.eiv();

            if (!string.IsNullOrWhiteSpace(call.MobileNumber) && NumberNormalizer.AreEquivalent(otherParty, call.MobileNumber))
                return UiText.eiv();

            return otherParty;
        }

        /// <summary>
        /// Lists up to four distinct subscriber numbers from the visits, compared without case, in
        /// first-seen order. With none, it falls back to the export's MobileScopeLabel, or to an
        /// empty string when options are null.
        /// </summary>
        private static string BuildMobileLabel(IncidentAnalysisOptions options, List<CallAnalysis.CallRecord> visits)
        {
            if (visits != null && visits.Count > 0)
            {
                List<string> numbers = visits
                    .Select(call => call.MobileNumber)
                    .Where(number => !string.IsNullOrWhiteSpace(number))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(4)
                    .ToList();

                if (numbers.Count == 1)
                    return numbers[0];
                if (numbers.Count > 1)
                    return string.Join(UiText.eqz(), numbers);
            }

            return options?.MobileScopeLabel ?? "";
        }

        /// <summary>
        /// SMS records are counted first, and data sessions count as neither calls nor SMS. Records
        /// that are neither inbound nor outbound are skipped, so visits.Count can exceed the sum of
        /// the four counts.
        /// </summary>
        private static void CountServiceBreakdown(
            List<CallAnalysis.CallRecord> visits,
            out int incomingCalls,
            out int outgoingCalls,
            out int incomingSms,
            out int outgoingSms)
        {
            incomingCalls = outgoingCalls = incomingSms = outgoingSms = 0;
            foreach (CallAnalysis.CallRecord call in visits)
            {
                if (IsSmsRecord(call))
                {
                    if (PartyResolver.IsInboundCallType(call.Direction, call.CallType))
                        incomingSms++;
                    else if (PartyResolver.IsOutboundCallType(call.Direction, call.CallType))
                        outgoingSms++;
                }
                else if (!IsDataGprsCallRecord(call))
                {
                    if (PartyResolver.IsInboundCallType(call.Direction, call.CallType))
                        incomingCalls++;
                    else if (PartyResolver.IsOutboundCallType(call.Direction, call.CallType))
                        outgoingCalls++;
                }
            }
        }

        /// <summary>
        /// A data session is never SMS. Otherwise a record is SMS when its trimmed, lower-cased
        /// call type or direction exactly equals one of five UiText values. It also counts as SMS
        /// when "direction callType" contains one of four UiText fragments.
        /// </summary>
        private static bool IsSmsRecord(CallAnalysis.CallRecord call)
        {
            if (call == null || IsDataGprsCallRecord(call))
                return false;

            string callType = (call.CallType ?? "").Trim().ToLowerInvariant();
            string direction = (call.Direction ?? "").Trim().ToLowerInvariant();
            string combined = (direction + " " + callType).Trim();

            if (callType == UiText.ffq() || callType == UiText.ffs() || callType == UiText.fft() || callType == UiText.egi() || callType == UiText.egx())
                return true;

            if (direction == UiText.ffq() || direction == UiText.ffs() || direction == UiText.fft() || direction == UiText.egi() || direction == UiText.egx())
                return true;

            return combined.Contains(UiText.ffq()) || combined.Contains(UiText.ffr()) || combined.Contains(UiText.ffu()) || combined.Contains(UiText.ffv());
        }

        /// <summary>
        /// Writes a second top-level folder with one unnamed point per located call, grouped by day
        /// and styled by incident phase. Each day's timeline is rebuilt from the same filter and
        /// ordering as in WriteUnifiedMapLayers, so the context in these balloons matches the cell
        /// nodes.
        /// </summary>
        private static void WriteVisitPlacemarks(XmlWriter writer, IncidentAnalysisOptions options, List<CallAnalysis.CallRecord> visits)
        {
            if (visits == null || visits.Count == 0)
                return;

            List<CallAnalysis.CallRecord> located = visits
                .Where(candidate => candidate.HasCoordinates && (options.IncludeDataGprsActivity || !IsDataGprsCallRecord(candidate)))
                .OrderBy(call => call.DateTime)
                .ThenBy(call => call.RecordId)
                .ToList();
            if (located.Count == 0)
                return;

            WriteStart(writer, "Folder");
            WriteElement(writer, "name", UiText.fsw());
            WriteElement(writer, "description", UiText.fsx());
            WriteElement(writer, "open", "1");

            List<IGrouping<DateTime, CallAnalysis.CallRecord>> byDay = located
                .GroupBy(call => call.DateTime.Date)
                .OrderBy(day => day.Key)
                .ToList();
            bool multipleDays = byDay.Count > 1;

            WriteStart(writer, "Folder");
            WriteElement(writer, "name", UiText.fra());
            WriteElement(writer, "description", UiText.fsy());
            WriteVisibilityValue(writer, true);
            WriteElement(writer, "open", multipleDays ? "0" : "1");

            for (int dayIndex = 0; dayIndex < byDay.Count; dayIndex++)
            {
                IGrouping<DateTime, CallAnalysis.CallRecord> day = byDay[dayIndex];
                List<CallAnalysis.CallRecord> dayCalls = day
                    .OrderBy(call => call.DateTime)
                    .ThenBy(call => call.RecordId)
                    .ToList();
                List<LocationGroup> dayTimeline = BuildTimelineLocations(dayCalls);

                WriteStart(writer, "Folder");
                WriteElement(writer, "name", DateFormatter.FormatDateOnly(day.Key));
                WriteVisibilityValue(writer, true);
                WriteElement(writer, "open", "0");

                // Points use the call's own coordinates, not the node average, so calls at one
                // cell stack on the same spot.
                foreach (CallAnalysis.CallRecord call in dayCalls)
                {
                    string styleId = GetIncidentPhaseStyleId(call, options);
                    WritePoint(writer, BuildVisitPlacemarkName(call, options), BuildVisitDescription(call, options, dayTimeline), call.Latitude.Value, call.Longitude.Value, styleId, useCData: true);
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Groups consecutive calls at the same place. A call joins the current group when its
        /// coordinate key matches, or when it lies within 8 m of the group's first call. Returning
        /// to a place later starts a new group: cells A, A, B, A give three groups, A(2), B and A.
        /// Input must be in time order and located, since Latitude.Value is read.
        /// </summary>
        private static List<LocationGroup> BuildTimelineLocations(List<CallAnalysis.CallRecord> dayCalls)
        {
            List<LocationGroup> locations = new List<LocationGroup>();
            if (dayCalls == null || dayCalls.Count == 0) return locations;

            LocationGroup current = null;
            foreach (CallAnalysis.CallRecord call in dayCalls)
            {
                string locationKey = BuildTimelineCoordinateKey(call);
                // Only the current group is compared, and always against its first call's
                // position. Drift in small steps therefore cannot chain a group far from its
                // anchor.
                if (current != null && IsSameTimelineLocation(call, current))
                {
                    current.Events.Add(call);
                    continue;
                }

                current = new LocationGroup
                {
                    LocationKey = locationKey,
                    SiteId = call.SiteId,
                    CellId = call.CellId,
                    Location = call.Location,
                    Latitude = call.Latitude.Value,
                    Longitude = call.Longitude.Value,
                    Events = new List<CallAnalysis.CallRecord> { call }
                };
                locations.Add(current);
            }

            return locations;
        }

        /// <summary>
        /// Matches by formatted coordinate key first, then by a distance under 8 m. Unlocated calls
        /// never match.
        /// </summary>
        private static bool IsSameTimelineLocation(CallAnalysis.CallRecord call, LocationGroup current)
        {
            if (call == null || current == null || !call.HasCoordinates)
                return false;

            string coordinateKey = BuildTimelineCoordinateKey(call);
            if (string.Equals(current.LocationKey, coordinateKey, StringComparison.OrdinalIgnoreCase))
                return true;

            return AreAlmostSamePoint(current.Latitude, current.Longitude, call.Latitude.Value, call.Longitude.Value);
        }

        private static bool AreAlmostSamePoint(
            double firstLatitude,
            double firstLongitude,
            double secondLatitude,
            double secondLongitude)
        {
            return HaversineDistanceMeters(firstLatitude, firstLongitude, secondLatitude, secondLongitude) < 8.0;
        }

        /// <summary>
        /// Formats the coordinates with UiText.fsz() and joins them with a comma. Records missing
        /// either coordinate all share the single key UiText.dvk().
        /// </summary>
        private static string BuildTimelineCoordinateKey(CallAnalysis.CallRecord call)
        {
            if (call?.Latitude == null || call.Longitude == null)
                return UiText.dvk();

            return call.Latitude.Value.ToString(UiText.fsz(), InvariantCulture) + "," +
                   call.Longitude.Value.ToString(UiText.fsz(), InvariantCulture);
        }

        /// <summary>
        /// Turns groups into line vertices, dropping any vertex within 8 m of the last kept one so
        /// the line has no near-zero segments.
        /// </summary>
        private static List<(double Latitude, double Longitude)> ExtractTimelinePath(List<LocationGroup> locations)
        {
            List<(double Latitude, double Longitude)> path = new List<(double Latitude, double Longitude)>();
            if (locations == null) return path;

            foreach (LocationGroup location in locations)
            {
                if (path.Count > 0)
                {
                    var previous = path[path.Count - 1];
                    if (AreAlmostSamePoint(previous.Latitude, previous.Longitude, location.Latitude, location.Longitude))
                        continue;
                }

                path.Add((location.Latitude, location.Longitude));
            }

            return path;
        }

        /// <summary>
        /// With two or more path vertices it writes a path line, direction arrows between
        /// consecutive groups, and start and end markers. With fewer vertices but at least one
        /// group it writes a single point at the first group. With no groups the folder stays
        /// empty.
        /// </summary>
        private static void WriteChronologicalTimelineFolder(
            XmlWriter writer,
            DateTime day,
            List<LocationGroup> locations)
        {
            WriteStart(writer, "Folder");
            WriteElement(writer, "name", UiText.fta());
            WriteElement(writer, "description", UiText.ftb());
            WriteVisibilityValue(writer, true);
            WriteElement(writer, "open", "0");

            string summary = BuildChronologicalMapSummary(day, locations);
            List<(double Latitude, double Longitude)> path = ExtractTimelinePath(locations);

            if (path.Count >= 2)
            {
                WriteStart(writer, "Placemark");
                WriteElement(writer, "name", "");
                WriteStart(writer, "description");
                writer.WriteCData(summary);
                writer.WriteEndElement(); // description
                WriteElement(writer, "styleUrl", UiText.ftc());

                WriteStart(writer, "LineString");
                WriteElement(writer, "tessellate", "1");
                WriteElement(writer, "altitudeMode", "clampToGround");
                WriteStart(writer, "coordinates");
                writer.WriteString(string.Join(" ", path.Select(p => p.Longitude.ToString("0.000000", InvariantCulture) + "," + p.Latitude.ToString("0.000000", InvariantCulture) + ",0")));
                writer.WriteEndElement(); // coordinates
                writer.WriteEndElement(); // LineString
                writer.WriteEndElement(); // Placemark

                // Connectors run between consecutive groups rather than between path vertices.
                // Each is numbered 1 to locations.Count − 1 and is skipped inside
                // WriteTimelineConnector when shorter than 8 m.
                for (int index = 0; index < locations.Count - 1; index++)
                    WriteTimelineConnector(writer, locations[index], locations[index + 1], index + 1, locations.Count);

                WriteTimelineTerminalDetails(writer, locations);
            }
            else if (locations.Count >= 1)
            {
                LocationGroup only = locations[0];
                WritePoint(writer, UiText.fte(), summary, only.Latitude, only.Longitude, UiText.ftf(), useCData: true);
            }

            writer.WriteEndElement(); // Folder
        }

        /// <summary>
        /// Puts a start marker at the first group, with the second group as "next". An end marker
        /// goes at the last group, with the group before it as "previous", but only when there are
        /// at least two groups.
        /// </summary>
        private static void WriteTimelineTerminalDetails(XmlWriter writer, List<LocationGroup> locations)
        {
            if (locations == null || locations.Count == 0)
                return;

            LocationGroup first = locations[0];
            LocationGroup last = locations[locations.Count - 1];

            WritePoint(
                writer,
                UiText.ftg(),
                BuildTimelineTerminalDescription(UiText.ftg(), first, 1, locations.Count, null, locations.Count > 1 ? locations[1] : null),
                first.Latitude,
                first.Longitude,
                UiText.ftf(),
                useCData: true);

            if (locations.Count > 1)
            {
                WritePoint(
                    writer,
                    UiText.fth(),
                    BuildTimelineTerminalDescription(UiText.fth(), last, locations.Count, locations.Count, locations[locations.Count - 2], null),
                    last.Latitude,
                    last.Longitude,
                    UiText.fti(),
                    useCData: true);
            }
        }

        /// <summary>
        /// Whether this is the end marker is decided by comparing terminalName with UiText.fth(),
        /// so callers must pass exactly that value for the end. The end marker shows the group's
        /// last time and last event; the start marker shows its first time and first event.
        /// </summary>
        private static string BuildTimelineTerminalDescription(
            string terminalName,
            LocationGroup location,
            int currentIndex,
            int totalCount,
            LocationGroup previous = null,
            LocationGroup next = null)
        {
            bool isEnd = terminalName == UiText.fth();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(UiText.fqj());
            sb.AppendLine(UiText.ftj() + HtmlEncode(terminalName) + UiText.ftk());
            sb.AppendLine(UiText.fqm());
            AppendRow(sb, UiText.ftl(), DateFormatter.FormatDateTime(isEnd ? location.LastTime : location.FirstTime));

            CallAnalysis.CallRecord representative = isEnd ? location.Events.LastOrDefault() : location.Events.FirstOrDefault();
            if (representative != null)
            {
                AppendRow(sb, UiText.ftm(), HtmlEncode(GetServiceLabel(representative)));
                AppendRow(sb, UiText.eli(), HtmlEncode(GetOtherParty(representative)));
            }

            AppendRow(sb, "SITE ID", HtmlEncode(location.SiteId ?? UiText.eiv()));
            AppendRow(sb, "CELL ID", HtmlEncode(location.CellId ?? UiText.eiv()));
            AppendRow(sb, UiText.ftn(), currentIndex.ToString(InvariantCulture) + UiText.ern() + totalCount.ToString(InvariantCulture));

            if (previous != null)
                AppendRow(sb, UiText.fto(), HtmlEncode(BuildCompactLocationReference(previous) + UiText.ftp() + DateFormatter.FormatDateTime(previous.LastTime) + UiText.efo()));
            if (next != null)
                AppendRow(sb, UiText.ftq(), HtmlEncode(BuildCompactLocationReference(next) + UiText.ftp() + DateFormatter.FormatDateTime(next.FirstTime) + UiText.efo()));

            sb.AppendLine(UiText.fig());
            sb.AppendLine(UiText.fsj() + HtmlEncode(UiText.fsk()) + UiText.fsl() + HtmlEncode(UiText.fsm()) + UiText.fhj());
            sb.AppendLine(UiText.eoy());
            return sb.ToString();
        }

        /// <summary>
        /// Writes arrow points between two groups. Each arrow is a placemark with an inline style
        /// whose UiText.ftz() element receives the bearing from first to second. Segments shorter
        /// than 8 m get no arrows.
        /// </summary>
        private static void WriteTimelineConnector(
            XmlWriter writer,
            LocationGroup first,
            LocationGroup second,
            int segmentOrder,
            int totalLocations)
        {
            double distanceMeters = HaversineDistanceMeters(first.Latitude, first.Longitude, second.Latitude, second.Longitude);
            if (distanceMeters < 8.0)
                return;

            double bearingDegrees = BearingDegrees(first.Latitude, first.Longitude, second.Latitude, second.Longitude);
            List<double> curveScales = BuildTimelineConnectorCurveScales(distanceMeters);

            for (int curveIndex = 0; curveIndex < curveScales.Count; curveIndex++)
            {
                (double Latitude, double Longitude) arrowPoint = BuildPointAlongSegment(
                    first.Latitude,
                    first.Longitude,
                    bearingDegrees,
                    distanceMeters,
                    curveScales[curveIndex]);

                WriteStart(writer, "Placemark");
                WriteElement(writer, "name", "");
                // The description numbers the segment out of locations − 1 segments. Math.Max
                // keeps that total at least 1.
                WriteElement(writer, "description",
                    UiText.ftr() + BuildCompactLocationReference(first) +
                    UiText.fts() + BuildCompactLocationReference(second) +
                    UiText.ftt() + segmentOrder.ToString(InvariantCulture) +
                    UiText.ern() + Math.Max(1, totalLocations - 1).ToString(InvariantCulture) +
                    UiText.ftu());

                WriteStart(writer, "Style");
                WriteStart(writer, UiText.ftv());
                // Segments shorter than 200 m get UiText.fty() in the UiText.ftw() element; longer
                // ones get UiText.ftx().
                WriteElement(writer, UiText.ftw(), distanceMeters < 200.0 ? UiText.fty() : UiText.ftx());
                WriteElement(writer, UiText.ftz(), bearingDegrees.ToString(UiText.fua(), InvariantCulture));
                WriteStart(writer, UiText.fub());
                WriteElement(writer, UiText.fuc(), UiText.fud());
                writer.WriteEndElement();
                writer.WriteEndElement();
                // A UiText.fue() block with UiText.ftw() set to 0 is the same pattern
                // WriteIconStyle writes when hideLabel is true.
                WriteStart(writer, UiText.fue());
                WriteElement(writer, UiText.ftw(), "0");
                writer.WriteEndElement();
                writer.WriteEndElement(); // Style

                WriteStart(writer, "Point");
                WriteElement(writer, "coordinates", arrowPoint.Longitude.ToString("0.000000", InvariantCulture) + "," + arrowPoint.Latitude.ToString("0.000000", InvariantCulture) + ",0");
                writer.WriteEndElement(); // Point

                writer.WriteEndElement(); // Placemark
            }
        }

        /// <summary>
        /// Chooses arrow positions as fractions of the segment length. There are none under 18 m
        /// and one at 0.58 under 280 m. Longer segments get round(distance / 550) arrows, clamped
        /// to 2 to 5, spread evenly across 0.18 to 0.82.
        /// </summary>
        private static List<double> BuildTimelineConnectorCurveScales(double distanceMeters)
        {
            List<double> scales = new List<double>();
            if (distanceMeters < 18.0) return scales;

            if (distanceMeters < 280.0)
            {
                scales.Add(0.58);
                return scales;
            }

            // Example: 1,200 m gives round(2.18) = 2 arrows, at 0.18 + 0.64·1/3 ≈ 0.393 and 0.18 +
            // 0.64·2/3 ≈ 0.607. 3,000 m gives round(5.45) = 5 arrows, at 0.287, 0.393, 0.5, 0.607
            // and 0.713.
            int curveCount = Math.Min(5, Math.Max(2, (int)Math.Round(distanceMeters / 550.0)));
            for (int curveOrder = 1; curveOrder <= curveCount; curveOrder++)
                scales.Add(0.18 + (0.64 * curveOrder / (curveCount + 1)));

            return scales;
        }

        /// <summary>
        /// Clamps the fraction to 0.05 to 0.95, so a point never lands exactly on either endpoint,
        /// then walks that share of the distance along the starting bearing. Example: 1,000 m at
        /// fraction 0.58 moves 580 m.
        /// </summary>
        private static (double Latitude, double Longitude) BuildPointAlongSegment(
            double startLatitude,
            double startLongitude,
            double bearingDegrees,
            double distanceMeters,
            double fraction)
        {
            double clamped = Math.Max(0.05, Math.Min(0.95, fraction));
            return MoveDestinationPoint(startLatitude, startLongitude, bearingDegrees, distanceMeters * clamped);
        }

        /// <summary>
        /// Returns the initial great-circle bearing from start to end, in degrees clockwise from
        /// north, normalised to 0 to 360. Due east along the equator gives 90; due west gives −90
        /// from Atan2, normalised to 270.
        /// </summary>
        private static double BearingDegrees(
            double startLatitude,
            double startLongitude,
            double endLatitude,
            double endLongitude)
        {
            double lat1 = startLatitude * Math.PI / 180.0;
            double lat2 = endLatitude * Math.PI / 180.0;
            double deltaLon = (endLongitude - startLongitude) * Math.PI / 180.0;
            double y = Math.Sin(deltaLon) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(deltaLon);
            return NormalizeDegrees(Math.Atan2(y, x) * 180.0 / Math.PI);
        }

        /// <summary>
        /// Great-circle distance on a sphere of EarthRadiusMeters. Math.Min caps the square root at
        /// 1, so rounding cannot push Asin outside its domain for near-antipodal points.
        /// </summary>
        private static double HaversineDistanceMeters(
            double startLatitude,
            double startLongitude,
            double endLatitude,
            double endLongitude)
        {
            double lat1 = startLatitude * Math.PI / 180.0;
            double lat2 = endLatitude * Math.PI / 180.0;
            double deltaLat = lat2 - lat1;
            double deltaLon = (endLongitude - startLongitude) * Math.PI / 180.0;
            double a = Math.Sin(deltaLat / 2.0) * Math.Sin(deltaLat / 2.0) +
                       Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(deltaLon / 2.0) * Math.Sin(deltaLon / 2.0);
            return 2.0 * EarthRadiusMeters * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
        }

        /// <summary>
        /// Short label that prefers "SITE" plus the site ID, then "CELL" plus the cell ID, then the
        /// street value, then a fixed text. A null group gives UiText.eiv().
        /// </summary>
        private static string BuildCompactLocationReference(LocationGroup location)
        {
            if (location == null)
                return UiText.eiv();

            if (!string.IsNullOrWhiteSpace(location.SiteId))
                return "SITE " + location.SiteId.Trim();

            if (!string.IsNullOrWhiteSpace(location.CellId))
                return "CELL " + location.CellId.Trim();

            if (!string.IsNullOrWhiteSpace(location.Location))
                return location.Location.Trim();

            return "CDR location";
        }

        /// <summary>
        /// HTML balloon for the day's path. It shows the start and end times with their places, the
        /// number of location groups and of calls, then a list of the groups in order.
        /// </summary>
        private static string BuildChronologicalMapSummary(
            DateTime date,
            List<LocationGroup> locations)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(UiText.fqj());
            sb.AppendLine(UiText.fuh() + HtmlEncode(DateFormatter.FormatDateOnly(date)) + UiText.fui());
            sb.AppendLine(UiText.fuj() + HtmlEncode(UiText.fsk()) + UiText.fhj());
            sb.AppendLine(UiText.fql());

            if (locations == null || locations.Count == 0)
            {
                sb.AppendLine(UiText.fuk());
                return sb.ToString();
            }

            sb.AppendLine(UiText.fqm());
            AppendRow(sb, UiText.ftg(), HtmlEncode(DateFormatter.FormatDateTime(locations[0].FirstTime) + UiText.fsq() + BuildCompactLocationReference(locations[0])));
            AppendRow(sb, UiText.fth(), HtmlEncode(DateFormatter.FormatDateTime(locations[locations.Count - 1].LastTime) + UiText.fsq() + BuildCompactLocationReference(locations[locations.Count - 1])));
            AppendRow(sb, UiText.ful(), locations.Count.ToString(UiText.eij(), InvariantCulture));
            AppendRow(sb, UiText.fum(), locations.Sum(candidate => candidate.Events.Count).ToString(UiText.eij(), InvariantCulture));
            sb.AppendLine(UiText.fig());
            sb.AppendLine(UiText.fun());
            sb.AppendLine(UiText.fuo());

            for (int index = 0; index < locations.Count; index++)
            {
                LocationGroup location = locations[index];
                // The first group gets the start label, the last gets the end label, and the
                // others their 1-based position. With four groups the labels are start, 2, 3, end.
                // With a single group the start label wins, since it is tested first.
                string sequence = index == 0
                    ? UiText.ftg()
                    : index == locations.Count - 1
                        ? UiText.fth()
                        : (index + 1).ToString(InvariantCulture);

                string reference = BuildCompactLocationReference(location);
                // Each line describes the group's first call and, when the group holds more than
                // one, appends its call count.
                sb.AppendLine(UiText.fss()
                    + HtmlEncode(sequence + UiText.fsq() + BuildVisitText(location.Events.FirstOrDefault()) + (string.IsNullOrWhiteSpace(reference) ? "" : UiText.fsq() + reference))
                    + (location.Events.Count > 1 ? UiText.ftp() + location.Events.Count.ToString(UiText.eij(), InvariantCulture) + UiText.fup() : "")
                    + UiText.fst());
            }

            sb.AppendLine(UiText.fuq());
            sb.AppendLine(UiText.fsj() + HtmlEncode(UiText.fsm()) + UiText.fhj());
            sb.AppendLine(UiText.eoy());

            return sb.ToString();
        }

        /// <summary>
        /// Finds every day-timeline group that matches the cell or contains one of the visits. A
        /// cell match compares trimmed site and cell IDs without case; a visit match uses a
        /// non-zero RecordId. For each match it writes a block with the group's time, first call,
        /// and previous and next groups. A cell visited in two separate runs gets two blocks.
        /// </summary>
        private static void AppendTimelineContext(
            StringBuilder sb,
            List<LocationGroup> locations,
            string siteId,
            string cellId,
            List<CallAnalysis.CallRecord> visits)
        {
            if (sb == null || locations == null || locations.Count == 0)
                return;

            List<(int Index, LocationGroup Location)> matches = new List<(int Index, LocationGroup Location)>();
            for (int index = 0; index < locations.Count; index++)
            {
                LocationGroup group = locations[index];
                bool sameCell =
                    string.Equals((group.SiteId ?? "").Trim(), (siteId ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals((group.CellId ?? "").Trim(), (cellId ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                bool containsVisit = visits != null && visits.Any(visit =>
                    group.Events.Any(candidate => candidate.RecordId == visit.RecordId && candidate.RecordId != 0L));

                if (sameCell || containsVisit)
                    matches.Add((index, group));
            }

            // Fallback when nothing matched: groups whose coordinate key equals that of the first
            // visit.
            if (matches.Count == 0 && visits != null && visits.Count > 0)
            {
                string coordinateKey = BuildTimelineCoordinateKey(visits[0]);
                for (int index = 0; index < locations.Count; index++)
                {
                    if (string.Equals(locations[index].LocationKey, coordinateKey, StringComparison.OrdinalIgnoreCase))
                        matches.Add((index, locations[index]));
                }
            }

            if (matches.Count == 0)
                return;

            sb.AppendLine(UiText.fur());
            foreach ((int Index, LocationGroup Location) match in matches)
            {
                int index = match.Index;
                LocationGroup location = match.Location;
                LocationGroup previous = index > 0 ? locations[index - 1] : null;
                LocationGroup next = index < locations.Count - 1 ? locations[index + 1] : null;

                sb.AppendLine(UiText.fus());
                AppendRow(sb, UiText.fut(), DateFormatter.FormatDateTime(location.FirstTime));

                CallAnalysis.CallRecord representative = location.Events.FirstOrDefault();
                if (representative != null)
                {
                    AppendRow(sb, UiText.ftm(), HtmlEncode(GetServiceLabel(representative)));
                    AppendRow(sb, UiText.eli(), HtmlEncode(GetOtherParty(representative)));
                }

                // At either end of the day, the missing neighbour shows UiText.eiv().
                AppendRow(sb, UiText.fto(), previous == null ? UiText.eiv() : HtmlEncode(BuildCompactLocationReference(previous)));
                AppendRow(sb, UiText.fuu(), previous == null ? UiText.eiv() : DateFormatter.FormatDateTime(previous.LastTime));
                AppendRow(sb, UiText.ftq(), next == null ? UiText.eiv() : HtmlEncode(BuildCompactLocationReference(next)));
                AppendRow(sb, UiText.fuv(), next == null ? UiText.eiv() : DateFormatter.FormatDateTime(next.FirstTime));
                // The position is 1-based: the third of five groups shows 3, then UiText.ern(),
                // then 5.
                AppendRow(sb, UiText.ftn(), (index + 1).ToString(InvariantCulture) + UiText.ern() + locations.Count.ToString(InvariantCulture));
                sb.AppendLine(UiText.fig());
            }
        }

        /// <summary>
        /// Call points are left unnamed; WritePoint then writes an empty name element.
        /// </summary>
        private static string BuildVisitPlacemarkName(CallAnalysis.CallRecord call, IncidentAnalysisOptions options)
        {
            return "";
        }

        /// <summary>
        /// Balloon for a single call, showing its time, numbers, cell, service, other party,
        /// duration and coordinates. It ends with timeline context found through this one call.
        /// </summary>
        private static string BuildVisitDescription(CallAnalysis.CallRecord call, IncidentAnalysisOptions options, List<LocationGroup> timelineLocations = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(UiText.fqj());
            sb.AppendLine(UiText.fuw());
            sb.AppendLine(UiText.fql());
            sb.AppendLine(UiText.fqm());

            string firNo = NormalizeExportOptionText(options);
            if (!string.IsNullOrWhiteSpace(firNo))
                AppendRow(sb, "FIR No", HtmlEncode(firNo));

            AppendRow(sb, UiText.elf(), DateFormatter.FormatDateTime(call.DateTime));
            AppendRow(sb, "Mobile Number(s)", HtmlEncode(call.MobileNumber ?? UiText.eiv()));
            AppendRow(sb, "SITE ID", HtmlEncode(call.SiteId ?? UiText.eiv()));
            AppendRow(sb, "CELL ID", HtmlEncode(call.CellId ?? UiText.eiv()));
            if (!string.IsNullOrWhiteSpace(call.Location))
                AppendRow(sb, "Street value", HtmlEncode(call.Location));
            AppendRow(sb, UiText.ftm(), HtmlEncode(GetServiceLabel(call)));
            AppendRow(sb, UiText.eli(), HtmlEncode(GetOtherParty(call)));
            AppendRow(sb, UiText.eeb(), FormatDuration(call.Duration));
            if (call.Latitude.HasValue && call.Longitude.HasValue)
            {
                AppendRow(sb, "Cell latitude", call.Latitude.Value.ToString(UiText.fsa(), InvariantCulture));
                AppendRow(sb, "Cell longitude", call.Longitude.Value.ToString(UiText.fsa(), InvariantCulture));
            }

            sb.AppendLine(UiText.fig());
            AppendTimelineContext(sb, timelineLocations, call.SiteId, call.CellId, new List<CallAnalysis.CallRecord> { call });
            sb.AppendLine(UiText.fsj() + HtmlEncode(UiText.fsk()) + UiText.fsl() + HtmlEncode(UiText.fsm()) + UiText.fhj());
            sb.AppendLine(UiText.eoy());
            return sb.ToString();
        }

        /// <summary>
        /// Sorts a call into a phase: before the incident, within the after-window (inclusive), or
        /// later. A non-positive WindowAfter becomes 30 minutes. Example: for an incident at 14:00
        /// with no window, 13:59 is before, 14:30 is during and 14:31 is after. Without phases
        /// enabled or without an incident, all calls share UiText.fux().
        /// </summary>
        private static string GetIncidentPhaseStyleId(CallAnalysis.CallRecord call, IncidentAnalysisOptions options)
        {
            if (!options.IncludeBeforeDuringAfter || options.Incident == null)
                return UiText.fux();

            DateTime incidentTime = options.Incident.EventDateTime;
            TimeSpan windowAfter = options.WindowAfter.TotalMinutes > 0.0 ? options.WindowAfter : TimeSpan.FromMinutes(30.0);

            if (call.DateTime < incidentTime)
                return UiText.fuy();

            if (call.DateTime <= incidentTime.Add(windowAfter))
                return UiText.fuz();

            return UiText.fva();
        }

        /// <summary>
        /// Formats hours, minutes and seconds, each with UiText.fvb(), joined by UiText.foh().
        /// Hours are total hours, so they can exceed 23. Example: 3,725 s gives 1, 2 and 5, and
        /// 90,000 s gives 25, 0 and 0. Negative input becomes 0.
        /// </summary>
        private static string FormatDuration(int seconds)
        {
            if (seconds < 0)
                seconds = 0;

            TimeSpan span = TimeSpan.FromSeconds(seconds);
            return ((int)span.TotalHours).ToString(UiText.fvb()) + UiText.foh() +
                   span.Minutes.ToString(UiText.fvb()) + UiText.foh() +
                   span.Seconds.ToString(UiText.fvb());
        }

        /// <summary>
        /// Encodes the label but appends the value untouched, so callers must encode free-text
        /// values themselves. Numbers and DateFormatter output go in directly. A null value becomes
        /// UiText.eiv().
        /// </summary>
        private static void AppendRow(StringBuilder sb, string label, string value)
        {
            sb.Append(UiText.fvc()).Append(HtmlEncode(label)).Append(UiText.fvd()).Append(value ?? UiText.eiv()).AppendLine(UiText.epm());
        }

        /// <summary>
        /// Applies four UiText substitutions in sequence. Null or empty input returns an empty
        /// string.
        /// </summary>
        private static string HtmlEncode(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            return value
                .Replace(UiText.fve(), UiText.fvf())
                .Replace(UiText.fvg(), UiText.fvh())
                .Replace(UiText.fvi(), UiText.fvj())
                .Replace(UiText.foa(), UiText.fvk());
        }

        /// <summary>
        /// The data-session test is left to CallRouter.IsDataSession; a null record is not a data
        /// session.
        /// </summary>
        private static bool IsDataGprsCallRecord(CallAnalysis.CallRecord call)
        {
            if (call == null)
                return false;

            return CallRouter.IsDataSession(call.Direction, call.CallType);
        }

        /// <summary>
        /// Produces one wedge spec per cell. The azimuth comes from the data, then from the sector
        /// number, then from spreading the cells evenly, and finally defaults to 0. Parsed
        /// SectorSource, SectorDigit and SectorId are written back into the CellSummary when empty,
        /// so the caller's tower objects are changed by drawing.
        /// </summary>
        private static List<SectorSpec> BuildSectorSpecs(List<CellSummary> cells, IncidentAnalysisOptions options)
        {
            List<SectorSpec> specs = new List<SectorSpec>();
            if (cells == null || cells.Count == 0)
                return specs;

            int count = cells.Count;
            for (int index = 0; index < count; index++)
            {
                CellSummary cell = cells[index];
                bool azimuthFromData = cell.AzimuthFromData && cell.AzimuthDegrees.HasValue;
                int sectorNumber = 0;

                // An explicit SectorId of 1 to 3 is used as is and skips parsing, leaving the
                // other sector fields unchanged.
                if (cell.SectorId.HasValue && cell.SectorId.Value >= 1 && cell.SectorId.Value <= 3)
                {
                    sectorNumber = cell.SectorId.Value;
                }
                else
                {
                    SectorParser.ParseResult parsed = SectorParser.ParseSector(cell.OperatorOrProfile, cell.CellId);
                    if (parsed.IsResolved)
                    {
                        sectorNumber = parsed.SectorId.Value;
                        if (string.IsNullOrWhiteSpace(cell.SectorSource))
                            cell.SectorSource = parsed.SectorSource;
                        if (!cell.SectorDigit.HasValue)
                            cell.SectorDigit = parsed.SectorDigit;
                        if (!cell.SectorId.HasValue)
                            cell.SectorId = parsed.SectorId;
                    }
                }

                double azimuth;
                string sourceNote;
                if (azimuthFromData)
                {
                    azimuth = NormalizeDegrees(cell.AzimuthDegrees.Value);
                    sourceNote = UiText.fvw();
                }
                else if (sectorNumber >= 1 && sectorNumber <= 3)
                {
                    // Sector numbers 1 to 3 take their fixed angle from SectorParser.SectorAngle.
                    // The note is the cell's own SectorSource, or else UiText.fvx() with the
                    // number.
                    azimuth = SectorParser.SectorAngle(sectorNumber);
                    sourceNote = string.IsNullOrWhiteSpace(cell.SectorSource)
                        ? UiText.fvx() + sectorNumber + UiText.efo()
                        : cell.SectorSource;
                }
                else if (count > 1)
                {
                    // Several cells with no azimuth or sector are spread evenly. With four cells,
                    // indices 0 to 3 get 0, 90, 180 and 270 degrees and sector numbers 1 to 4.
                    azimuth = NormalizeDegrees(index * (360.0 / count));
                    sourceNote = UiText.fvy();
                    sectorNumber = index + 1;
                }
                else
                {
                    // A lone cell with nothing known points at 0 degrees as sector 1.
                    azimuth = 0.0;
                    sourceNote = UiText.fvz();
                    sectorNumber = 1;
                }

                // A positive beam width from the data is used, capped at 360. Otherwise
                // options.SectorWidthDegrees applies.
                double beamWidth = cell.BeamWidthDegrees.HasValue && cell.BeamWidthDegrees.Value > 0.0
                    ? Math.Min(360.0, cell.BeamWidthDegrees.Value)
                    : options.SectorWidthDegrees;

                // For evenly spread cells whose note starts with UiText.fwa(), the width is capped
                // at the spacing between cells so wedges cannot overlap. With three cells the cap
                // is 120 degrees.
                if (!azimuthFromData && count > 1 && sourceNote.StartsWith(UiText.fwa(), StringComparison.Ordinal))
                    beamWidth = Math.Min(beamWidth, 360.0 / count);

                specs.Add(new SectorSpec
                {
                    Cell = cell,
                    SectorNumber = sectorNumber,
                    AzimuthDegrees = azimuth,
                    BeamWidthDegrees = beamWidth,
                    AzimuthFromData = azimuthFromData,
                    AzimuthSourceNote = sourceNote
                });
            }

            return specs;
        }

        /// <summary>
        /// C#'s % keeps the sign of the dividend, so negative results are shifted up: −30 gives
        /// 330, and 370 gives 10.
        /// </summary>
        private static double NormalizeDegrees(double degrees)
        {
            double normalized = degrees % 360.0;
            if (normalized < 0.0)
                normalized += 360.0;
            return normalized;
        }

        /// <summary>
        /// Returns the point reached from a start point, a bearing and a distance, on a sphere of
        /// EarthRadiusMeters. The Asin input is clamped to ±1 to absorb rounding.
        /// </summary>
        private static (double Latitude, double Longitude) MoveDestinationPoint(
            double latitude,
            double longitude,
            double bearingDegrees,
            double distanceMeters)
        {
            double angularDistance = distanceMeters / EarthRadiusMeters;
            double bearing = bearingDegrees * Math.PI / 180.0;
            double lat1 = latitude * Math.PI / 180.0;
            double lon1 = longitude * Math.PI / 180.0;
            double sinLat1 = Math.Sin(lat1);
            double cosLat1 = Math.Cos(lat1);
            double sinDistance = Math.Sin(angularDistance);
            double cosDistance = Math.Cos(angularDistance);
            double sinLat2 = sinLat1 * cosDistance + cosLat1 * sinDistance * Math.Cos(bearing);
            double lat2 = Math.Asin(Math.Max(-1.0, Math.Min(1.0, sinLat2)));
            double y = Math.Sin(bearing) * sinDistance * cosLat1;
            double x = cosDistance - sinLat1 * Math.Sin(lat2);
            double lon2 = lon1 + Math.Atan2(y, x);
            // Longitude is wrapped into −180 to 180: 181 degrees gives (181 + 540) % 360 − 180 =
            // −179.
            return (lat2 * 180.0 / Math.PI, (lon2 * 180.0 / Math.PI + 540.0) % 360.0 - 180.0);
        }

        /// <summary>
        /// Builds a closed wedge ring: the centre, points along the arc 5 degrees apart or closer,
        /// then the centre again to close the ring. The width is clamped to 1 to 360 degrees, with
        /// at least eight arc intervals. Example: azimuth 120 and width 65 give a start bearing of
        /// 87.5 and 13 intervals, so 14 arc points and 16 points in all.
        /// </summary>
        private static List<(double Latitude, double Longitude)> GenerateProportionalSectorPolygon(
            double latitude,
            double longitude,
            double azimuthDegrees,
            double beamWidthDegrees,
            double lengthMeters)
        {
            double halfWidth = Math.Max(1.0, beamWidthDegrees) / 2.0;
            double startBearing = NormalizeDegrees(azimuthDegrees - halfWidth);
            double sweep = Math.Min(360.0, Math.Max(1.0, beamWidthDegrees));
            int steps = Math.Max(8, (int)Math.Ceiling(sweep / 5.0));

            List<(double Latitude, double Longitude)> points = new List<(double Latitude, double Longitude)> { (latitude, longitude) };
            for (int step = 0; step <= steps; step++)
            {
                double fraction = (double)step / steps;
                double bearing = NormalizeDegrees(startBearing + sweep * fraction);
                points.Add(MoveDestinationPoint(latitude, longitude, bearing, lengthMeters));
            }
            points.Add((latitude, longitude));
            return points;
        }

        /// <summary>
        /// Declares the shared styles once: eight icon styles with their colours, scales and icons
        /// (the last argument hides the label), one line style, one polygon style, and the numbered
        /// sector styles.
        /// </summary>
        private static void WriteStyles(XmlWriter writer, IncidentAnalysisOptions options)
        {
            WriteIconStyle(writer, UiText.fwq(), UiText.fwr(), 1.4f, UiText.fws(), false);
            WriteIconStyle(writer, UiText.fwt(), UiText.fwu(), 0.75f, UiText.fwv(), false);
            WriteIconStyle(writer, UiText.fww(), UiText.fwx(), 0.7f, UiText.fws(), true);
            WriteIconStyle(writer, UiText.fwy(), UiText.fwz(), 0.85f, UiText.fxa(), false);
            WriteIconStyle(writer, UiText.fxb(), UiText.fxc(), 0.85f, UiText.fxd(), false);
            WriteIconStyle(writer, UiText.fxe(), UiText.fxf(), 0.8f, UiText.fws(), true);
            WriteIconStyle(writer, UiText.fxg(), UiText.fxh(), 0.9f, UiText.fws(), true);
            WriteIconStyle(writer, UiText.fxi(), UiText.fwz(), 0.8f, UiText.fws(), true);
            WriteLineStyle(writer, UiText.fxj(), UiText.fxk(), 2);
            WritePolygonStyle(writer, UiText.fxl(), UiText.fxm(), UiText.fxn(), true, true, 1);
            WriteSectorStyles(writer, options);
        }

        /// <summary>
        /// Writes eight polygon styles numbered 1 to 8, the range GetSectorStyleNumber yields. Each
        /// fill is the opacity value prefixed to the palette fill, since KML colours begin with
        /// alpha. Whether fill and outline are on follows the options.
        /// </summary>
        private static void WriteSectorStyles(XmlWriter writer, IncidentAnalysisOptions options)
        {
            string alpha = OpacityToHex(options.SectorFillOpacityPercent);
            bool showAreas = options.ShowSectorAreas;
            bool showBoundaries = options.ShowSectorBoundaries;
            for (int index = 0; index < 8; index++)
            {
                (string Fill, string Line) color = OperatorProfileColors[index % OperatorProfileColors.Length];
                WritePolygonStyle(writer, UiText.fxo() + (index + 1) + "Style", alpha + color.Fill, UiText.fxp(), showAreas, showBoundaries, 2);
            }
        }

        /// <summary>
        /// Clamps opacity to 5 to 25 percent, scales it to 0 to 255, then formats it with
        /// UiText.fxq(). Example: 20 gives 51, while 50 is clamped to 25 and gives 63.75, rounded
        /// to 64.
        /// </summary>
        private static string OpacityToHex(int opacityPercent)
        {
            return ((int)Math.Round(Math.Max(5, Math.Min(25, opacityPercent)) / 100.0 * 255.0)).ToString(UiText.fxq(), InvariantCulture);
        }

        /// <summary>
        /// A disabled fill or outline is written with UiText.fxu() as its colour and fill or
        /// outline set to 0, so the style keeps the same elements either way.
        /// </summary>
        private static void WritePolygonStyle(XmlWriter writer, string styleId, string fillColor, string lineColor, bool fill, bool outline, int lineWidth)
        {
            WriteStart(writer, "Style");
            writer.WriteAttributeString(UiText.fxr(), styleId);
            WriteStart(writer, "LineStyle");
            WriteElement(writer, "color", outline ? lineColor : UiText.fxu());
            WriteElement(writer, "width", outline ? lineWidth.ToString(InvariantCulture) : "0");
            writer.WriteEndElement(); // LineStyle
            WriteStart(writer, "PolyStyle");
            WriteElement(writer, "color", fill ? fillColor : UiText.fxu());
            WriteElement(writer, "fill", fill ? "1" : "0");
            WriteElement(writer, "outline", outline ? "1" : "0");
            writer.WriteEndElement(); // PolyStyle
            writer.WriteEndElement(); // Style
        }

        /// <summary>
        /// A line style with a fixed colour and width, plus a UiText.fue() block whose UiText.ftw()
        /// is 0.
        /// </summary>
        private static void WriteLineStyle(XmlWriter writer, string styleId, string color, int width)
        {
            WriteStart(writer, "Style");
            writer.WriteAttributeString(UiText.fxr(), styleId);
            WriteStart(writer, "LineStyle");
            WriteElement(writer, "color", color);
            WriteElement(writer, "width", width.ToString(InvariantCulture));
            writer.WriteEndElement(); // LineStyle
            WriteStart(writer, UiText.fue());
            WriteElement(writer, UiText.ftw(), "0");
            writer.WriteEndElement();
            writer.WriteEndElement(); // Style
        }

        private static void WriteIconStyle(XmlWriter writer, string styleId, string color, float scale, string iconHref, bool hideLabel = false)
        {
            WriteStart(writer, "Style");
            writer.WriteAttributeString(UiText.fxr(), styleId);
            WriteStart(writer, UiText.ftv());
            WriteElement(writer, "color", color);
            WriteElement(writer, UiText.ftw(), scale.ToString(InvariantCulture));
            WriteStart(writer, UiText.fub());
            WriteElement(writer, UiText.fuc(), iconHref);
            writer.WriteEndElement();
            writer.WriteEndElement();
            if (hideLabel)
            {
                WriteStart(writer, UiText.fue());
                WriteElement(writer, UiText.ftw(), "0");
                writer.WriteEndElement();
            }
            writer.WriteEndElement(); // Style
        }

        /// <summary>
        /// Writes one point placemark, where useCData keeps HTML descriptions unescaped. An empty
        /// styleId leaves out styleUrl, so the viewer's default style applies.
        /// </summary>
        private static void WritePoint(XmlWriter writer, string name, string description, double latitude, double longitude, string styleId, bool useCData = false)
        {
            WriteStart(writer, "Placemark");
            WriteElement(writer, "name", name ?? "");
            if (useCData)
            {
                WriteStart(writer, "description");
                writer.WriteCData(description ?? "");
                writer.WriteEndElement();
            }
            else
            {
                WriteElement(writer, "description", description ?? "");
            }

            if (!string.IsNullOrEmpty(styleId))
                WriteElement(writer, "styleUrl", styleId);

            WriteStart(writer, "Point");
            WriteElement(writer, "coordinates", longitude.ToString("0.000000", InvariantCulture) + "," + latitude.ToString("0.000000", InvariantCulture) + ",0");
            writer.WriteEndElement(); // Point
            writer.WriteEndElement(); // Placemark
        }

        /// <summary>
        /// One run of consecutive calls at one place in a day's timeline. Latitude and Longitude
        /// are those of the first call. FirstTime and LastTime assume Events is in time order, and
        /// give DateTime.MinValue when it is empty.
        /// </summary>
        private sealed class LocationGroup
        {
            public string LocationKey { get; set; }
            public string SiteId { get; set; }
            public string CellId { get; set; }
            public string Location { get; set; }
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public List<CallAnalysis.CallRecord> Events { get; set; } = new List<CallAnalysis.CallRecord>();

            public DateTime FirstTime
            {
                get { return Events.Count != 0 ? Events[0].DateTime : DateTime.MinValue; }
            }

            public DateTime LastTime
            {
                get { return Events.Count != 0 ? Events[Events.Count - 1].DateTime : DateTime.MinValue; }
            }
        }

        /// <summary>
        /// A cell node: site, cell and resolved sector (0 when unresolved), the mean position of
        /// its calls, matched tower metadata if any, and all its calls in time order.
        /// </summary>
        private sealed class CellVisits
        {
            public string SiteId { get; set; }
            public string CellId { get; set; }
            public int SectorNumber { get; set; }
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public CellSummary TowerMeta { get; set; }
            public List<CallAnalysis.CallRecord> Visits { get; set; } = new List<CallAnalysis.CallRecord>();
        }

        /// <summary>
        /// Drawing parameters for one wedge: azimuth and beam width in degrees, the sector number,
        /// and a note saying where the azimuth came from.
        /// </summary>
        private sealed class SectorSpec
        {
            public CellSummary Cell { get; set; }
            public int SectorNumber { get; set; }
            public double AzimuthDegrees { get; set; }
            public double BeamWidthDegrees { get; set; }
            public bool AzimuthFromData { get; set; }
            public string AzimuthSourceNote { get; set; }
        }
    }
}
