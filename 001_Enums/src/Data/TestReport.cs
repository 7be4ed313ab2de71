/*
 * Holds a report record as a class, unlike the structs beside it, with three timestamps stored as
 * private ISO strings under the JSON keys CreatedAt, StartDate and EndDate.
 */
using Newtonsoft.Json;
using System;

namespace SellaNex.Data
{
    public class TestReport
    {
        public uint Id;
        [JsonProperty("CreatedAt")] private string CreatedAtStr;
        [JsonProperty("StartDate")] private string StartDateStr;
        [JsonProperty("EndDate")] private string EndDateStr;
        public string Description;

        [JsonIgnore] public DateTime? CreatedAt
        {
            // Each getter parses on every read, so a malformed non-empty string throws
            // FormatException here rather than during deserialization.
            get => string.IsNullOrEmpty(CreatedAtStr) ? null : (DateTime?)(DateTime.Parse(CreatedAtStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime());
            set => CreatedAtStr = (value != null) ? value.Value.ToString("O") : "";
        }

        [JsonIgnore] public DateTime? StartDate
        {
            get => string.IsNullOrEmpty(StartDateStr) ? null : (DateTime?)(DateTime.Parse(StartDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime());
            // Setting null stores "", so StartDate reads back as null.
            set => StartDateStr = (value != null) ? value.Value.ToString("O") : "";
        }

        [JsonIgnore] public DateTime? EndDate
        {
            get => string.IsNullOrEmpty(EndDateStr) ? null : (DateTime?)(DateTime.Parse(EndDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime());
            set => EndDateStr = (value != null) ? value.Value.ToString("O") : "";
        }
    }
}
