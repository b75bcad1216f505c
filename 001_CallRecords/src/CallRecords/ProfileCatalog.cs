/*
 * Supplies four built-in import profiles that map source column names to standard call fields.
 * Each profile starts from the shared CreateRecord defaults and overrides single fields, where
 * null switches a field's mapping off. Each profile also gets a set of call-type rules.
 * BuildProfile then turns that one CallRecord into the mapping object, its JSON text and a
 * target-to-sources dictionary, so all three always agree. GetNormalization looks up a profile's
 * rules by profile name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using CallAnalysis;

namespace CallRecords
{
    public static class ProfileCatalog
    {
        /// <summary>
        /// Builds new profile objects on every call, so callers may change them without affecting
        /// later calls.
        /// </summary>
        public static IReadOnlyList<ImportProfile> GetProfiles()
        {
            return new List<ImportProfile> { CreateProfile(), CreateLocationProfile(), CreateMinuteProfile(), CreateSimpleProfile() };
        }

        /// <summary>
        /// This profile reads the ekg column, the shared default for both Duration and
        /// NetworkVolume, as seconds. Clearing both of those fields leaves ekg mapped only to
        /// DurationSeconds. CreateRecord never sets AParty, so this profile has no AParty mapping.
        /// </summary>
        public static ImportProfile CreateProfile()
        {
            var m = CreateRecord(App.UiText.ekt());
            m.Duration = null;
            m.DurationSeconds = App.UiText.ekg();
            m.NetworkVolume = null;
            // Here the source values erz and esa swap roles between the incoming and outgoing
            // directions, and Data uses the outgoing assignment.
            m.Normalization = new CallTypeRules
            {
                CombineDirectionIntoCallType = true,
                NormalizeCallTypes = true,
                Incoming = new PartySourceFilter { OwnerSource = App.UiText.erz(), BPartySource = App.UiText.esa() },
                Outgoing = new PartySourceFilter { OwnerSource = App.UiText.esa(), BPartySource = App.UiText.erz() },
                IncomingSms = new PartySourceFilter { OwnerSource = App.UiText.erz(), BPartySource = App.UiText.esa() },
                OutgoingSms = new PartySourceFilter { OwnerSource = App.UiText.esa(), BPartySource = App.UiText.erz() },
                Data = new PartySourceFilter { OwnerSource = App.UiText.esa(), BPartySource = App.UiText.erz() }
            };
            return BuildProfile(App.UiText.ekt(), m);
        }

        public static ImportProfile CreateLocationProfile()
        {
            // Adds an AParty column and a different location column, and drops latitude and
            // longitude, so coordinates are not imported with this profile.
            var m = CreateRecord(App.UiText.ekj());
            m.AParty = App.UiText.eht();
            m.Location = App.UiText.enu();
            m.Latitude = null;
            m.Longitude = null;
            m.Duration = null;
            m.DurationSeconds = App.UiText.ekg();
            m.NetworkVolume = null;
            // These rules are the same as the ones CreateDefaultRules returns.
            m.Normalization = new CallTypeRules
            {
                CombineDirectionIntoCallType = false,
                NormalizeCallTypes = true,
                Incoming = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.esa() },
                Outgoing = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.erz() },
                IncomingSms = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.esa() },
                OutgoingSms = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.erz() },
                Data = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.erz() }
            };
            return BuildProfile(App.UiText.ekj(), m);
        }

        public static ImportProfile CreateMinuteProfile()
        {
            // Maps separate minute and second columns and clears the combined Duration and
            // NetworkVolume fields.
            var m = CreateRecord(App.UiText.ekz());
            m.AParty = App.UiText.eht();
            m.Duration = null;
            m.DurationMinutes = App.UiText.ela();
            m.DurationSeconds = App.UiText.elb();
            m.NetworkVolume = null;
            // These rules are the same as the Location rules except that
            // CombineDirectionIntoCallType is true.
            m.Normalization = new CallTypeRules
            {
                CombineDirectionIntoCallType = true,
                NormalizeCallTypes = true,
                Incoming = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.esa() },
                Outgoing = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.erz() },
                IncomingSms = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.esa() },
                OutgoingSms = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.erz() },
                Data = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.erz() }
            };
            return BuildProfile(App.UiText.ekz(), m);
        }

        public static ImportProfile CreateSimpleProfile()
        {
            // The shared ekg column is read here as minutes, while CreateProfile reads the same
            // column as seconds.
            var m = CreateRecord(App.UiText.ekw());
            m.AParty = App.UiText.eht();
            m.Duration = null;
            m.DurationMinutes = App.UiText.ekg();
            m.DurationSeconds = null;
            m.NetworkVolume = null;
            m.Normalization = CreateDefaultRules();
            return BuildProfile(App.UiText.ekw(), m);
        }

        /// <summary>
        /// Matches the trimmed name, ignoring case, against the four profile names. A blank or
        /// unknown name returns null. A match builds the whole profile and returns CopyWithSources
        /// of its rules.
        /// </summary>
        public static CallTypeRules GetNormalization(string normalizationTemplateName)
        {
            if (string.IsNullOrWhiteSpace(normalizationTemplateName)) { return null; }
            string name = normalizationTemplateName.Trim();
            if (name.Equals(App.UiText.ekt(), StringComparison.OrdinalIgnoreCase)) { return CreateProfile().Mapping.Normalization.CopyWithSources(); }
            if (name.Equals(App.UiText.ekj(), StringComparison.OrdinalIgnoreCase)) { return CreateLocationProfile().Mapping.Normalization.CopyWithSources(); }
            if (name.Equals(App.UiText.ekz(), StringComparison.OrdinalIgnoreCase)) { return CreateMinuteProfile().Mapping.Normalization.CopyWithSources(); }
            if (name.Equals(App.UiText.ekw(), StringComparison.OrdinalIgnoreCase)) { return CreateSimpleProfile().Mapping.Normalization.CopyWithSources(); }
            return null;
        }

        /// <summary>
        /// Holds the default column name for every field. DialedParty and BParty share the ehn
        /// column, and Duration and NetworkVolume share the ekg column. Each profile clears or
        /// replaces fields from here.
        /// </summary>
        public static CallRecord CreateRecord(string name)
        {
            return new CallRecord
            {
                FormatName = name,
                DetectedOperator = name,
                CallDateTime = App.UiText.enc(),
                CallEndDateTime = App.UiText.eni(),
                OriginatingParty = App.UiText.ehg(),
                DialedParty = App.UiText.ehn(),
                BParty = App.UiText.ehn(),
                Direction = App.UiText.enw(),
                CallType = App.UiText.elc(),
                Duration = App.UiText.ekg(),
                Imsi = App.UiText.elm(),
                Imei = App.UiText.ell(),
                CellId = App.UiText.enn(),
                SiteId = App.UiText.enp(),
                Lac = App.UiText.ens(),
                Latitude = App.UiText.emh(),
                Longitude = App.UiText.emk(),
                Location = App.UiText.eml(),
                NetworkVolume = App.UiText.ekg()
            };
        }

        /// <summary>
        /// Direction is not merged into the call type, and the esb owner source is used for every
        /// category.
        /// </summary>
        private static CallTypeRules CreateDefaultRules()
        {
            return new CallTypeRules
            {
                CombineDirectionIntoCallType = false,
                NormalizeCallTypes = true,
                Incoming = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.esa() },
                Outgoing = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.erz() },
                IncomingSms = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.esa() },
                OutgoingSms = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.erz() },
                Data = new PartySourceFilter { OwnerSource = App.UiText.esb(), BPartySource = App.UiText.erz() }
            };
        }

        /// <summary>
        /// Mapping, MappingJson and FieldMappings all come from the same record, so they cannot
        /// disagree when the profile is built.
        /// </summary>
        private static ImportProfile BuildProfile(string name, CallRecord mapping)
        {
            return new ImportProfile
            {
                Name = name,
                Mapping = mapping,
                MappingJson = SerializeMapping(mapping),
                FieldMappings = BuildFieldMappings(mapping)
            };
        }

        /// <summary>
        /// Null fields are left out, so a field cleared in a profile is absent from the JSON and is
        /// not written out as null.
        /// </summary>
        private static string SerializeMapping(CallRecord mapping)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(mapping, new Newtonsoft.Json.JsonSerializerSettings
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.Indented
            });
        }

        /// <summary>
        /// Adds each target field with its source column in a fixed order. Blank sources are
        /// skipped, so cleared fields such as Operator leave no entry.
        /// </summary>
        private static Dictionary<string, List<string>> BuildFieldMappings(CallRecord m)
        {
            var map = new Dictionary<string, List<string>>();
            AddMapping(App.UiText.edx(), m.CallDateTime, ref map);
            AddMapping(App.UiText.enh(), m.CallEndDateTime, ref map);
            AddMapping(App.UiText.emx(), m.AParty, ref map);
            AddMapping(App.UiText.esc(), m.OriginatingParty, ref map);
            AddMapping(App.UiText.esd(), m.DialedParty, ref map);
            AddMapping(App.UiText.ena(), m.BParty, ref map);
            AddMapping(App.UiText.edz(), m.CallType, ref map);
            AddMapping(App.UiText.eeb(), m.Duration, ref map);
            AddMapping(App.UiText.ese(), m.DurationMinutes, ref map);
            AddMapping(App.UiText.esf(), m.DurationSeconds, ref map);
            AddMapping(App.UiText.eea(), m.Direction, ref map);
            AddMapping(App.UiText.ejs(), m.Imsi, ref map);
            AddMapping(App.UiText.ejb(), m.Imei, ref map);
            AddMapping(App.UiText.ecz(), m.CellId, ref map);
            AddMapping(App.UiText.eda(), m.SiteId, ref map);
            AddMapping(App.UiText.edc(), m.Lac, ref map);
            AddMapping(App.UiText.edd(), m.Latitude, ref map);
            AddMapping(App.UiText.ede(), m.Longitude, ref map);
            AddMapping(App.UiText.edb(), m.Location, ref map);
            AddMapping(App.UiText.env(), m.NetworkVolume, ref map);
            AddMapping(App.UiText.edn(), m.Operator, ref map);
            return map;
        }

        /// <summary>
        /// A blank source is ignored. A repeated target adds another source to the existing list
        /// rather than replacing it.
        /// </summary>
        private static void AddMapping(string target, string source, ref Dictionary<string, List<string>> map)
        {
            if (string.IsNullOrWhiteSpace(source)) { return; }
            if (!map.ContainsKey(target)) { map[target] = new List<string>(); }
            map[target].Add(source);
        }
    }
}
