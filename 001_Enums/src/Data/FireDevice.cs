/*
 * Device record for Newtonsoft JSON, marked obsolete in favour of FireSystem. Six yes/no fields
 * arrive as integers and two dates as round-trip strings, each in a private field named for its
 * JSON key, and [JsonIgnore] properties convert them. A flag is true only when its integer is
 * exactly 1, and a date is null when its text is null or empty.
 */
using System;
using Newtonsoft.Json;
using System.Globalization;

namespace SellaNex.Data {
    [Obsolete("Use FireSystem instead")]
    public class FireDevice {
        public uint Id;
        public string Name;
        public string SerialNumber;
        public string ModelFamily;
        public string ModelNumber;
        /// <summary>
        /// Nullable so a device with no panel gateway value reads null rather than 0.
        /// </summary>
        public uint? PanelGateway;
        public string PanelGatewayName;
        [JsonProperty(PropertyName="Compliant")]
        private Int32 CompliantInt;
        public string Language;
        public string Timezone;
        [JsonProperty(PropertyName="Hornet")]
        private Int32 HornetInt;
        public string CmdVersion;
        public Int32 ControlledBy;
        [JsonProperty(PropertyName="BlockUserBinding")]
        private Int32 BlockUserBindingInt;
        [JsonProperty(PropertyName="InstReqPending")]
        private Int32 InstReqPendingInt;
        [JsonProperty(PropertyName="Master")]
        private Int32 MasterInt;
        [JsonProperty(PropertyName="Enabled")]
        private Int32 EnabledInt;
        [JsonProperty(PropertyName="EnrollDate")]
        private string EnrollDateStr;
        public string Address;
        /// <summary>
        /// Null when the JSON carries no coordinates, unlike FireSystem where Lat and Lng are
        /// non-nullable doubles.
        /// </summary>
        public float? Lat;
        public float? Lng;
        public Int32 NetworkStatus;
        public string PrimaryChannel;
        public string PrimaryIPAddress;
        public string SecondaryChannel;
        public string SecondaryIPAddress;
        [JsonProperty(PropertyName="LastCommunicationDate")]
        private string LastCommunicationDateStr;

        [JsonIgnore]
        public bool Compliant {
            // Any value other than 1, such as 2, reads false; the setter only ever writes 1 or 0.
            get { return CompliantInt == 1; }
            set { CompliantInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public bool Hornet {
            get { return HornetInt == 1; }
            set { HornetInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public bool BlockUserBinding {
            get { return BlockUserBindingInt == 1; }
            set { BlockUserBindingInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public bool InstReqPending {
            get { return InstReqPendingInt == 1; }
            set { InstReqPendingInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public bool Master {
            get { return MasterInt == 1; }
            set { MasterInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public bool Enabled {
            get { return EnabledInt == 1; }
            set { EnabledInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public DateTime? EnrollDate {
            // Text is parsed with RoundtripKind, so a trailing Z marks UTC and an explicit offset
            // marks local time, and the result is converted to local; unparseable text throws.
            get {
                if (EnrollDateStr != null && EnrollDateStr.Length != 0) {
                    return DateTime.Parse(EnrollDateStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            // Null is stored as an empty string, which the getter turns back into null; other
            // values are written in the round-trip "O" format.
            set {
                EnrollDateStr = value == null ? "" : value.Value.ToString("O");
            }
        }

        [JsonIgnore]
        public DateTime? LastCommunicationDate {
            get {
                if (LastCommunicationDateStr != null && LastCommunicationDateStr.Length != 0) {
                    return DateTime.Parse(LastCommunicationDateStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            set {
                LastCommunicationDateStr = value == null ? "" : value.Value.ToString("O");
            }
        }
    }
}
