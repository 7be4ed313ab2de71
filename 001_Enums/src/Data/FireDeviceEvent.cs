/*
 * Event record from a fire device, carrying its location as cluster, panel, block, point and zone
 * numbers plus display names and customer contact fields. Dates, category, flags and enum-typed
 * values arrive in private JSON-named fields and are converted by [JsonIgnore] properties. Special
 * values mark absence: MAX_PANEL_EVENT_ID for a missing category and FireItem.UNDEFINED for a
 * missing object type. Computed Is... properties classify the address by comparing Block and Point
 * with fixed numbers; both are nullable, so a null makes each comparison false.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Globalization;

namespace SellaNex.Data {
    public class FireDeviceEvent {
        public ulong Id;
        public uint DeviceId;
        [JsonProperty(PropertyName="EventDate")]
        private string EventDateStr;
        [JsonProperty(PropertyName="EventLocalDate")]
        private string EventLocalDateStr;
        public string Type;
        [JsonProperty(PropertyName="Category")]
        private string CategoryStr;
        public string Description;
        [JsonProperty(PropertyName="Class")]
        private Int32 ClassInt;
        [JsonProperty(PropertyName="Register")]
        private Int32 RegisterInt;
        [JsonProperty(PropertyName="Group")]
        private Int32 GroupInt;
        public string Data;
        [JsonProperty(PropertyName="External")]
        private Int32 ExternalInt;
        public uint? Cluster;
        public uint? Panel;
        public string PanelName;
        public uint? Block;
        public string BlockName;
        public uint? Point;
        public string PointName;
        public uint? Zone;
        public string ZoneName;
        [JsonProperty(PropertyName="ObjectType")]
        private Int32? ObjectTypeInt;
        public ulong? ObjectId;
        public bool HasNotes;
        public bool Signed;

        public string DeviceName;
        public string AlertCategory;

        public string CustomerCompany;
        public string CustomerFirstname;
        public string CustomerLastname;
        public string CustomerPhone;
        public string CustomerMobile;

        [JsonIgnore]
        public DateTime? EventDate {
            get {
                if (EventDateStr != null && EventDateStr.Length != 0) {
                    return DateTime.Parse(EventDateStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            set {
                EventDateStr = value == null ? "" : value.Value.ToString("O");
            }
        }

        [JsonIgnore]
        public DateTime? EventLocalDate {
            // Parsed exactly like EventDate, so this value too is returned converted to the
            // machine's local time.
            get {
                if (EventLocalDateStr != null && EventLocalDateStr.Length != 0) {
                    return DateTime.Parse(EventLocalDateStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            set {
                EventLocalDateStr = value == null ? "" : value.Value.ToString("O");
            }
        }

        [JsonIgnore]
        public WSDataCategory Category {
            // Null, empty or unparseable text yields MAX_PANEL_EVENT_ID; matching ignores case,
            // and Enum.TryParse also accepts a numeric string, even one outside the defined
            // members.
            get {
                if (CategoryStr == null || CategoryStr.Length == 0) {
                    return WSDataCategory.MAX_PANEL_EVENT_ID;
                }
                WSDataCategory value;
                if (!Enum.TryParse<WSDataCategory>(CategoryStr, true, out value)) {
                    return WSDataCategory.MAX_PANEL_EVENT_ID;
                }
                return value;
            }
            set {
                // MAX_PANEL_EVENT_ID is written as null so it reads back as the same value; any
                // other member is stored by its name.
                CategoryStr = value == WSDataCategory.MAX_PANEL_EVENT_ID ? null :  value.ToString();
            }
        }

        [JsonIgnore]
        public EventClass Class {
            // Unchecked cast: an integer with no matching EventClass member is kept as is.
            get { return (EventClass)ClassInt; }
            set { ClassInt = (Int32)value; }
        }

        [JsonIgnore]
        public bool Register {
            get { return RegisterInt == 1; }
            set { RegisterInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public FireEventGroup Group {
            get { return (FireEventGroup)GroupInt; }
            set { GroupInt = (Int32)value; }
        }

        [JsonIgnore]
        public bool External {
            get { return ExternalInt == 1; }
            set { ExternalInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public FireItem ObjectType {
            get {
                // A missing or null ObjectType maps to FireItem.UNDEFINED, and the setter maps
                // UNDEFINED back to null, so the two round-trip.
                return ObjectTypeInt == null ? FireItem.UNDEFINED : (FireItem)((Int32)ObjectTypeInt);
            }
            set {
                ObjectTypeInt = value == FireItem.UNDEFINED ? null : (Int32?)((Int32)value);
            }
        }

        public bool IsLoopAddress {
            get {
                // Lifted comparison on uint?: a null Block gives false, and Block 0 through 15
                // gives true.
                return Block <= 15;
            }
        }

        public bool IsZoneAddress {
            get {
                return Block == 244;
            }
        }

        public bool IsTimerAddress {
            get {
                return Block == 241;
            }
        }

        public bool IsGroupAddress {
            get {
                return Block == 242;
            }
        }

        public bool IsPanelAddress {
            get {
                // Inclusive range: Block 200 and 214 both count, 215 does not.
                return Block >= 200 && Block <= 214;
            }
        }

        public bool IsExtinguisherAddress {
            get {
                // Inclusive 96 through 119; IsExtinguisher, IsManualExtinguisher and
                // IsAutoExtinguisher each add a Point test on top of this.
                return Block >= 96 && Block <= 119;
            }
        }

        public bool IsEntireLoop {
            get {
                // Needs both Point and Zone equal to 65535; a null in either makes it false.
                return Point == 65535 && Zone == 65535;
            }
        }

        public bool IsDialer {
            get {
                // Covers the union of IsAlarmDialer, IsFaultDialer and IsInfoDialer: Block 205
                // with Point 36 is both IsDialer and IsFaultDialer, while Point 38 is neither.
                return IsPanelAddress && (Point >= 35 && Point <= 37);
            }
        }

        public bool IsAlarmDialer {
            get {
                return IsPanelAddress && Point == 35;
            }
        }

        public bool IsFaultDialer {
            get {
                return IsPanelAddress && Point == 36;
            }
        }

        public bool IsInfoDialer {
            get {
                return IsPanelAddress && Point == 37;
            }
        }

        public bool IsExtinguisher {
            get {
                return IsExtinguisherAddress && Point == 0;
            }
        }

        public bool IsManualExtinguisher {
            get {
                return IsExtinguisherAddress && Point == 2;
            }
        }

        public bool IsAutoExtinguisher {
            get {
                return IsExtinguisherAddress && Point == 3;
            }
        }
    }
}
