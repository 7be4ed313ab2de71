/*
 * Note attached to an event, with author id and name; its date and signed flag are stored as a
 * private round-trip string and a 0/1 integer behind [JsonIgnore] typed properties.
 */
using System;
using Newtonsoft.Json;
using System.Globalization;

namespace SellaNex.Data {
    public class EventNote {
        [JsonProperty(PropertyName="NoteDate")]
        private string NoteDateStr;
        public string Note;
        [JsonProperty(PropertyName="Signed")]
        private Int32 SignedInt;
        public uint UserId;
        public string Firstname;
        public string Lastname;

        [JsonIgnore]
        public DateTime? NoteDate {
            get {
                if (NoteDateStr != null && NoteDateStr.Length != 0) {
                    return DateTime.Parse(NoteDateStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            set {
                NoteDateStr = value == null ? "" : value.Value.ToString("O");
            }
        }

        [JsonIgnore]
        public bool Signed {
            // True only for a stored 1; a missing Signed field leaves 0 and reads false.
            get { return SignedInt == 1; }
            set { SignedInt = value ? 1 : 0; }
        }
    }
}
