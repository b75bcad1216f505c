/*
 * Holds one marked incident with its time, place and author, plus two read-only helpers for
 * showing it; the date formatting comes from DateFormatter.
 */
using System;
using CallRecords;

namespace CallAnalysis
{
    /// <summary>
    /// Represents an event/incident.
    /// </summary>
    public class IncidentEvent
    {
        public int IncidentId { get; set; }
        public int FirId { get; set; }
        public string EventName { get; set; }
        public DateTime EventDateTime { get; set; }
        public string Location { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string Description { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
        
        /// <summary>
        /// Needs both values present and each different from 0.0, so an incident at Latitude 0.0
        /// and Longitude 10.5 reports false.
        /// </summary>
        public bool HasCoordinates => Latitude.HasValue && Longitude.HasValue && 
                                      Latitude != 0.0 && Longitude != 0.0;
        public string EventDateTimeFormatted => DateFormatter.FormatDateTime(EventDateTime);
    }
}
