/*
 * Fire system record deserialized with Newtonsoft JSON, holding identity, network, location,
 * counters, a command-permission byte and an array of panels. Flags and dates sit in private
 * JSON-named fields behind [JsonIgnore] converters. CmdVersion and PanelGwId are nullable
 * underneath, so HasReadCfgError can detect their absence even though their public properties read
 * 0. Get-only properties derive state from raw fields: network status codes, the map checksum,
 * five numbered counters and single bits of CmdFlags.
 */
using System;
using Newtonsoft.Json;
using System.Globalization;

namespace SellaNex.Data {
    public class FireSystem {
        public uint Id;
        public string Address;
        [JsonProperty(PropertyName="BlockUserBinding")]
        private Int32 BlockUserBindingInt;
        public uint ClusterId;
        [JsonProperty(PropertyName="CmdVersion")]
        private Int32? CmdVersionNullable;
        /// <summary>
        /// Bit set read by the Can... properties, one permission per bit from bit 0 to bit 6.
        /// </summary>
        public byte CmdFlags;
        public Int32 ControlledBy;
        public uint? CustomerId;
        public string Distributor;
        [JsonProperty(PropertyName="Enabled")]
        private Int32 EnabledInt;
        [JsonProperty(PropertyName="EnrollDate")]
        private string EnrollDateStr;
        [JsonProperty(PropertyName="Favorite")]
        private Int32 FavoriteInt;
        [JsonProperty(PropertyName="Hornet")]
        private Int32 HornetInt;
        [JsonProperty(PropertyName="InstReqPending")]
        private Int32 InstReqPendingInt;
        public string Language;
        [JsonProperty(PropertyName="LastCommunicationDate")]
        private string LastCommunicationDateStr;
        [JsonProperty(PropertyName="LastReportDate")]
        private string LastReportDateStr;
        public double Lat;
        public double Lng;
        public string MaintEventDescription;
        [JsonProperty(PropertyName="Master")]
        private Int32 MasterInt;
        public string ModelFamily;
        public string ModelNumber;
        public string Name;
        public Int32 NetworkStatus;
        [JsonProperty(PropertyName="PanelGwId")]
        private UInt64? PanelGwIdNullable;
        public string PrimaryChannel;
        public string PrimaryIpAddress;
        public string SecondaryChannel;
        public string SecondaryIpAddress;
        public string SerialNumber;
        public string Timezone;
        /// <summary>
        /// Public fields serialized under these names; TestCounter, AlarmCounter, FaultCounter,
        /// MaintenanceCounter and CloudCounter expose counter_0 through counter_4 in that order.
        /// </summary>
        public uint counter_0;
        public uint counter_1;
        public uint counter_2;
        public uint counter_3;
        public uint counter_4;
        public ulong MapChecksum;
        public FirePanel[] Panels;

        [JsonIgnore]
        public bool BlockUserBinding {
            get { return BlockUserBindingInt == 1; }
            set { BlockUserBindingInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public int CmdVersion {
            // Assigning any value, 0 included, makes the backing field non-null, so setting
            // CmdVersion to 0 clears this half of HasReadCfgError while the getter result looks
            // unchanged.
            get { return CmdVersionNullable == null ? 0 : (Int32)CmdVersionNullable; }
            set { CmdVersionNullable = value; }
        }

        [JsonIgnore]
        public bool Enabled {
            get { return EnabledInt == 1; }
            set { EnabledInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public DateTime? EnrollDate {
            get {
                if (EnrollDateStr != null && EnrollDateStr.Length != 0) {
                    // Text with Z or an offset keeps its kind and is converted to local time; null
                    // or empty text gives null and malformed text throws.
                    return DateTime.Parse(EnrollDateStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            set {
                EnrollDateStr = value == null ? "" : value.Value.ToString("O");
            }
        }

        [JsonIgnore]
        public bool Favorite {
            get { return FavoriteInt == 1; }
            set { FavoriteInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public bool Hornet {
            get { return HornetInt == 1; }
            set { HornetInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public bool InstReqPending {
            get { return InstReqPendingInt == 1; }
            set { InstReqPendingInt = value ? 1 : 0; }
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

        [JsonIgnore]
        public DateTime? LastReportDate {
            get {
                if (LastReportDateStr != null && LastReportDateStr.Length != 0) {
                    return DateTime.Parse(LastReportDateStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            set {
                LastReportDateStr = value == null ? "" : value.Value.ToString("O");
            }
        }

        [JsonIgnore]
        public bool Master {
            get { return MasterInt == 1; }
            set { MasterInt = value ? 1 : 0; }
        }

        public bool IsOnline {
            // Only status 4 counts as online and only 1 as dead; every other value makes both
            // false.
            get { return NetworkStatus == 4; }
        }

        public bool IsDead {
            get { return NetworkStatus == 1; }
        }

        [JsonIgnore]
        public ulong PanelGwId {
            get { return PanelGwIdNullable == null ? 0 : (UInt64)PanelGwIdNullable; }
            set { PanelGwIdNullable = value; }
        }

        public bool HasMaps {
            // Any non-zero checksum counts as having maps; 0 means none.
            get { return MapChecksum != 0; }
        }

        public uint TestCounter {
            get { return counter_0; }
        }

        public uint AlarmCounter {
            get { return counter_1; }
        }

        public uint FaultCounter {
            get { return counter_2; }
        }

        public uint MaintenanceCounter {
            get { return counter_3; }
        }

        public uint CloudCounter {
            get { return counter_4; }
        }

        public bool CanReset {
            // Each Can... property shifts CmdFlags right by its bit number and masks bit 0:
            // CmdFlags 0x05 sets bits 0 and 2, so CanReset and CanExclude are true and the rest
            // false.
            get { return ((CmdFlags >> 0) & 0x01) == 0x01; }
        }

        public bool CanSilence {
            get { return ((CmdFlags >> 1) & 0x01) == 0x01; }
        }

        public bool CanExclude {
            get { return ((CmdFlags >> 2) & 0x01) == 0x01; }
        }

        public bool CanTest {
            get { return ((CmdFlags >> 3) & 0x01) == 0x01; }
        }

        public bool CanExcludeDialer {
            get { return ((CmdFlags >> 4) & 0x01) == 0x01; }
        }

        public bool CanExcludeExtinguisher {
            get { return ((CmdFlags >> 5) & 0x01) == 0x01; }
        }

        public bool CanActivate {
            get { return ((CmdFlags >> 6) & 0x01) == 0x01; }
        }

        public bool HasReadCfgError {
            // True when either nullable backing value is null, a case the public CmdVersion and
            // PanelGwId getters hide by returning 0.
            get { return PanelGwIdNullable == null || CmdVersionNullable == null; }
        }
    }
}
