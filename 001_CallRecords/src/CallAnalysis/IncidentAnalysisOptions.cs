/*
 * Holds the settings for analysing an incident and exporting a site map. This covers the cases and
 * numbers to include, the date and text filters, the incident with its time windows and radius,
 * and display choices for towers and sectors. The class only stores values and their defaults, and
 * checks none of them.
 */
using System;
using System.Collections.Generic;

namespace CallAnalysis
{
    public class IncidentAnalysisOptions
    {
        public int FirId { get; set; }
        public string FirNo { get; set; }
        public string PsName { get; set; }
        public string MobileScopeLabel { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to or iterate them without a
        /// null check.
        /// </summary>
        public List<int> DatasetIds { get; set; } = new List<int>();
        public List<string> MobileNumbers { get; set; } = new List<string>();
        /// <summary>
        /// Nullable, so either end of the date range can be left unset.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string ImeiFilter { get; set; }
        public string ContactSearch { get; set; }

        public bool IsFilteredExport { get; set; }
        public string FilterDescription { get; set; }

        public IncidentEvent Incident { get; set; }
        public double AnalyticalRadiusMeters { get; set; } = 1000.0;
        public bool IncludeAnalyticalCircles { get; set; }
        public bool IncludeBeforeDuringAfter { get; set; } = true;
        public bool IncludeIncidentLocation { get; set; } = true;
        public bool IncludeDataGprsActivity { get; set; } = false;
        /// <summary>
        /// Each window defaults to one hour.
        /// </summary>
        public TimeSpan WindowBefore { get; set; } = TimeSpan.FromHours(1);
        public TimeSpan WindowAfter { get; set; } = TimeSpan.FromHours(1);

        public string OutputPath { get; set; }

        public bool ShowTowerLocations { get; set; } = true;
        public bool ShowSectorAreas { get; set; } = true;
        public bool ShowSectorBoundaries { get; set; } = true;
        public bool ShowCellIds { get; set; } = false;
        public bool ShowSiteIds { get; set; } = true;
        public bool ShowSectorLabels { get; set; } = false;
        /// <summary>
        /// Given as a percentage, with a default of 12; nothing here limits it to 0–100.
        /// </summary>
        public int SectorFillOpacityPercent { get; set; } = 12;
        /// <summary>
        /// The default sector is 120 degrees wide and 2000 metres long; zero or negative values are
        /// kept as given.
        /// </summary>
        public double SectorWidthDegrees { get; set; } = 120.0;
        public double SectorLengthMeters { get; set; } = 2000.0;
    }
}
