/*
 * Configuration entry record for Newtonsoft JSON; its created and modified timestamps are stored
 * as private round-trip strings under the JSON names CreatedAt and ModifiedAt and exposed through
 * [JsonIgnore] nullable DateTime properties that return local time.
 */
using System;
using Newtonsoft.Json;
using System.Globalization;

namespace SellaNex.Data {
    public struct Configuration {
        public uint Id;
        [JsonProperty(PropertyName="CreatedAt")]
        private string CreatedAtStr;
        [JsonProperty(PropertyName="ModifiedAt")]
        private string ModifiedAtStr;
        public string Name;
        public string Info;
        public uint DataLength;

        [JsonIgnore]
        public DateTime? CreatedAt {
            // Null or empty text yields null; a string ending in Z or carrying an offset is
            // converted to local time, and unparseable text throws.
            get {
                if (CreatedAtStr != null && CreatedAtStr.Length != 0) {
                    return DateTime.Parse(CreatedAtStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            set {
                CreatedAtStr = value == null ? "" : value.Value.ToString("O");
            }
        }

        [JsonIgnore]
        public DateTime? ModifiedAt {
            get {
                if (ModifiedAtStr != null && ModifiedAtStr.Length != 0) {
                    return DateTime.Parse(ModifiedAtStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            set {
                ModifiedAtStr = value == null ? "" : value.Value.ToString("O");
            }
        }
    }
}
