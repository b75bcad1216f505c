/*
 * Turns a location string and optional coordinates into a ParsedLocation. Latitude and longitude
 * are pulled from text ending in "|latitude|longitude" when the separate values are missing or out
 * of range. CreateLocation validates the given coordinates first, then calls TryParseLocation;
 * valid explicit values win, and parsed ones only fill the gaps. Both paths share the same range
 * checks.
 */
using System;
using System.Globalization;
using CdrAnalyzer.Helpers;

namespace CallRecords
{
    public static class LocationParser
    {
        /// <summary>
        /// Plain holder. ExtractedFromLocation is true when the text carried a valid coordinate
        /// pair and Location was replaced by its name part.
        /// </summary>
        public sealed class ParsedLocation
        {
            private string _location;
            private double? _latitude;
            private double? _longitude;
            private bool _extractedFromLocation;

            public string Location
            {
                get => _location;
                set => _location = value;
            }

            public double? Latitude
            {
                get => _latitude;
                set => _latitude = value;
            }

            public double? Longitude
            {
                get => _longitude;
                set => _longitude = value;
            }

            public bool ExtractedFromLocation
            {
                get => _extractedFromLocation;
                set => _extractedFromLocation = value;
            }
        }

        public static ParsedLocation CreateLocation(string location, double? latitude, double? longitude)
        {
            var result = new ParsedLocation
            {
                Location = NormalizeLocationText(location),
                Latitude = IsValidLatitude(latitude) ? latitude : null,
                Longitude = IsValidLongitude(longitude) ? longitude : null
            };

            // When the text has no valid trailing pair, the result keeps the trimmed original text
            // and the validated inputs.
            if (!TryParseLocation(location, out var extractedLocation, out var extractedLatitude, out var extractedLongitude))
            {
                return result;
            }

            result.Location = extractedLocation;
            result.ExtractedFromLocation = true;

            if (!result.Latitude.HasValue)
            {
                result.Latitude = extractedLatitude;
            }

            if (!result.Longitude.HasValue)
            {
                result.Longitude = extractedLongitude;
            }

            return result;
        }

        /// <summary>
        /// Needs at least three "|"-separated tokens: latitude is second-to-last and longitude is
        /// last, both parsed with the invariant culture and range-checked. Example: "Sector 4|Block
        /// B|28.61|77.20" gives 28.61 and 77.20, with the name "Sector 4" and "Block B" joined by
        /// AppLiterals.UnderscoreSeparator. "|12|34" parses, but its name part is blank, so
        /// normalizedLocation is null.
        /// </summary>
        public static bool TryParseLocation(string location, out string normalizedLocation, out double latitude, out double longitude)
        {
            normalizedLocation = null;
            latitude = 0;
            longitude = 0;

            if (string.IsNullOrWhiteSpace(location))
            {
                return false;
            }

            var trimmed = location.Trim();
            if (trimmed.IndexOf('|') < 0)
            {
                return false;
            }

            var tokens = trimmed.Split('|');
            if (tokens.Length < 3)
            {
                return false;
            }

            var longitudeToken = tokens[tokens.Length - 1].Trim();
            var latitudeToken = tokens[tokens.Length - 2].Trim();
            if (string.IsNullOrEmpty(latitudeToken) || string.IsNullOrEmpty(longitudeToken))
            {
                return false;
            }

            // Group separators are not allowed, so a comma in either token makes the parse fail.
            if (!double.TryParse(latitudeToken, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedLatitude))
            {
                return false;
            }

            if (!double.TryParse(longitudeToken, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedLongitude))
            {
                return false;
            }

            if (!IsValidLatitude(parsedLatitude) || !IsValidLongitude(parsedLongitude))
            {
                return false;
            }

            normalizedLocation = NormalizeLocationText(string.Join(AppLiterals.UnderscoreSeparator, tokens, 0, tokens.Length - 2));
            latitude = parsedLatitude;
            longitude = parsedLongitude;
            return true;
        }

        /// <summary>
        /// The range is inclusive; null, NaN and infinite values are rejected.
        /// </summary>
        public static bool IsValidLatitude(double? latitude)
        {
            return latitude.HasValue &&
                   latitude.Value >= -90 &&
                   latitude.Value <= 90 &&
                   !double.IsNaN(latitude.Value) &&
                   !double.IsInfinity(latitude.Value);
        }

        public static bool IsValidLongitude(double? longitude)
        {
            return longitude.HasValue &&
                   longitude.Value >= -180 &&
                   longitude.Value <= 180 &&
                   !double.IsNaN(longitude.Value) &&
                   !double.IsInfinity(longitude.Value);
        }

        /// <summary>
        /// Blank text becomes null; anything else is trimmed.
        /// </summary>
        private static string NormalizeLocationText(string location)
        {
            if (string.IsNullOrWhiteSpace(location))
            {
                return null;
            }

            return location.Trim();
        }
    }
}
