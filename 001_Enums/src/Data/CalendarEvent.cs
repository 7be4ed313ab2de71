/*
 * Calendar event record shaped for Newtonsoft JSON. Dates, flags and the repeat interval travel as
 * private string or integer fields under their public JSON names, and [JsonIgnore] typed
 * properties convert them on each get and set. Dates are kept as round-trip text and returned in
 * local time, and flags are 0/1 integers. Because this is a struct, setting a property on a copy
 * leaves the original unchanged.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Globalization;

namespace SellaNex.Data {
    public struct CalendarEvent {
        /// <summary>
        /// Nullable so an event with no id yet differs from one with id 0; CalendarEventId reads a
        /// null as 0.
        /// </summary>
        public uint? Id;
        [JsonProperty(PropertyName="CreatedAt")]
        private string CreatedAtStr;
        [JsonProperty(PropertyName="ModifiedAt")]
        private string ModifiedAtStr;
        public uint DeviceId;
        [JsonProperty(PropertyName="AllDay")]
        private Int32 AllDayInt;
        [JsonProperty(PropertyName="StartDate")]
        private string StartDateStr;
        [JsonProperty(PropertyName="EndDate")]
        private string EndDateStr;
        [JsonProperty(PropertyName="RepeatInterval")]
        private Int32 RepeatIntervalInt;
        public Int32 Notification;
        public string Title;
        public string Description;
        public string TextColor;
        public string BackgroundColor;
        public string BorderColor;
        [JsonProperty(PropertyName="AttachReport")]
        private Int32 AttachReportInt;
        public string Timezone;

        /// <summary>
        /// Not marked [JsonIgnore], so under default Newtonsoft settings it is written next to Id;
        /// setting it always makes Id non-null.
        /// </summary>
        public uint CalendarEventId {
            get { return Id.GetValueOrDefault(); }
            set { Id = value; }
        }

        [JsonIgnore]
        public DateTime? CreatedAt {
            // Null or empty text gives null; otherwise RoundtripKind keeps a trailing Z as UTC and
            // an explicit offset as local, and ToLocalTime converts, so a Z value comes back
            // shifted by the local offset; malformed text makes DateTime.Parse throw.
            get {
                if (CreatedAtStr != null && CreatedAtStr.Length != 0) {
                    return DateTime.Parse(CreatedAtStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            // Writes the round-trip "O" format; null is stored as an empty string, which the
            // getter reads back as null.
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

        [JsonIgnore]
        public bool AllDay {
            // Only a stored 1 reads as true; 0, 2 or any other integer reads as false.
            get { return AllDayInt == 1; }
            set { AllDayInt = value ? 1 : 0; }
        }

        [JsonIgnore]
        public DateTime? StartDate {
            get {
                if (StartDateStr != null && StartDateStr.Length != 0) {
                    return DateTime.Parse(StartDateStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            set {
                StartDateStr = value == null ? "" : value.Value.ToString("O");
            }
        }

        [JsonIgnore]
        public DateTime? EndDate {
            get {
                if (EndDateStr != null && EndDateStr.Length != 0) {
                    return DateTime.Parse(EndDateStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            set {
                EndDateStr = value == null ? "" : value.Value.ToString("O");
            }
        }

        [JsonIgnore]
        public CalendarRepeatInterval RepeatInterval {
            // Plain cast with no range check, so an integer matching no CalendarRepeatInterval
            // member passes through unchanged.
            get { return (CalendarRepeatInterval)RepeatIntervalInt; }
            set { RepeatIntervalInt = (Int32)value; }
        }

        [JsonIgnore]
        public bool AttachReport {
            get { return AttachReportInt == 1; }
            set { AttachReportInt = value ? 1 : 0; }
        }
    }
}
