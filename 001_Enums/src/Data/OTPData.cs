/*
 * Holds a one-time password with its issue and expiry times, which arrive as ISO 8601 strings
 * under the JSON keys ts and expire and are exposed as local DateTime? values that read null when
 * the string is empty or missing.
 */
using Newtonsoft.Json;
using System;

namespace SellaNex.Data
{
    public struct OTPData
    {
        public string OTP;
        [JsonProperty("ts")] private string tsStr;
        [JsonProperty("expire")] private string expireStr;

        [JsonIgnore] public DateTime? Timestamp
        {
            get => string.IsNullOrEmpty(tsStr) ? null : (DateTime?)(DateTime.Parse(tsStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime());
            set => tsStr = (value != null) ? value.Value.ToString("O") : "";
        }

        [JsonIgnore] public DateTime? Expire
        {
            get => string.IsNullOrEmpty(expireStr) ? null : (DateTime?)(DateTime.Parse(expireStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime());
            set => expireStr = (value != null) ? value.Value.ToString("O") : "";
        }
    }

}
