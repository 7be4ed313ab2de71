/*
 * Describes a registered client; its creation time is kept as the ISO string key CreatedAt, read
 * as a local DateTime? that is null when the string is empty, and written back in round-trip "O"
 * format.
 */
using Newtonsoft.Json;
using System;

namespace SellaNex.Data
{
    public struct RegisteredClientData
    {
        public uint Id;
        public string ClientInfo;
        public string ClientName;
        [JsonProperty("CreatedAt")] private string CreatedAtStr;

        [JsonIgnore] public DateTime? CreatedAt
        {
            get => string.IsNullOrEmpty(CreatedAtStr) ? null : (DateTime?)(DateTime.Parse(CreatedAtStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime());
            set => CreatedAtStr = (value != null) ? value.Value.ToString("O") : "";
        }
    }
}
