/*
 * Describes one intrusion device as exchanged in JSON. It covers identity, model and firmware
 * strings, connection channels, option and fault words, and the latest alarm, fault and
 * maintenance events. Flags travel as integers and are exposed as bools, where only 1 reads true.
 * Every date travels as a string in a private field. It is exposed as a nullable DateTime that
 * parses the string on each get and writes a round-trip "O" string on each set. Nullable ids let
 * an absent value stay distinct from 0.
 */
using System;
using Newtonsoft.Json;

namespace SellaNex.Data
{
    public class InstrusionDevice
    {
        public uint Id;

        [JsonProperty("Compliant")]
        private int CompliantInt; // Compliant Flag
        [JsonIgnore]
        public bool Compliant { get { return CompliantInt == 1; } set { CompliantInt = value ? 1 : 0; } }

        public int TZOffset; // Timezone offset in minutes

        public int ControlledBy;
        
        [JsonProperty("BlockUserBinding")]
        private int BlockUserBindingInt; // BlockUserBinding Flag
        [JsonIgnore]
        public bool BlockUserBinding { get { return BlockUserBindingInt == 1; } set { BlockUserBindingInt = value ? 1 : 0; } }
        
        [JsonProperty("InstReqPending")]
        private int InstReqPendingInt; // InstReqPending Flag
        [JsonIgnore]
        public bool InstReqPending { get { return InstReqPendingInt == 1; } set { InstReqPendingInt = value ? 1 : 0; } }
        
        [JsonProperty("Master")]
        private int MasterInt; // Is Master Flag
        [JsonIgnore]
        public bool Master { get { return MasterInt == 1; } set { MasterInt = value ? 1 : 0; } }

        [JsonProperty("Enabled")]
        private int EnabledInt; // Is Enabled Flag
        [JsonIgnore]
        public bool Enabled { get { return EnabledInt == 1; } set { EnabledInt = value ? 1 : 0; } }

        public int NetworkStatus; // Instrusion Panel status

        public uint? CustomerId;

        /// <summary>
        /// Options and Faults are 64-bit words with no per-bit properties in this class.
        /// </summary>
        public ulong Options;

        public ulong Faults;

        public string Name;
        public string SerialNumber;
        public string ModelFamily;
        public string ModelNumber;
        public string FirmwareVersionMajor;
        public string FirmwareVersionMinor;


        public string Language;

        public string Distributor;

        public string CSS;

        [JsonProperty("EnrollDate")]
        private string EnrollDateStr;
        [JsonIgnore]
        public DateTime? EnrollDate
        {
            get
            {
                // A missing or empty string yields null. A non-empty string that DateTime.Parse
                // cannot read throws a FormatException.
                if (string.IsNullOrEmpty(EnrollDateStr))
                    return null;
                // RoundtripKind keeps a trailing Z or offset, and ToLocalTime then shifts to the
                // machine's zone. For example, 10:00 UTC reads as 12:00 on a machine at UTC+2. A
                // string with no zone marker parses as Unspecified, and ToLocalTime treats that as
                // UTC.
                return DateTime.Parse(EnrollDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            }
            set
            {
                // Setting null stores "" rather than null, so serialized output carries an empty
                // string. A Local value is written with its offset, so it reads back as the same
                // instant.
                EnrollDateStr = value.HasValue ? value.Value.ToString("O") : "";
            }
        }

        public string Address;

        public string PrimaryChannel;
        public string PrimaryIPAddress;
        
        public string SecondaryChannel;
        public string SecondaryIPAddress;

        [JsonProperty("LastCommunicationDate")]
        private string LastCommunicationDateStr;
        [JsonIgnore]
        public DateTime? LastCommunicationDate
        {
            get
            {
                // The same parse-on-get, format-on-set pattern as EnrollDate, so the same null and
                // conversion rules apply.
                if (string.IsNullOrEmpty(LastCommunicationDateStr))
                    return null;
                return DateTime.Parse(LastCommunicationDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            }
            set
            {
                LastCommunicationDateStr = value.HasValue ? value.Value.ToString("O") : "";
            }
        }


        //alarm event

        public uint? AlarmEventId;

        [JsonProperty("AlarmEventDate")]
        private string AlarmEventDateStr;
        [JsonIgnore]
        public DateTime? AlarmEventDate
        {
            get
            {
                if (string.IsNullOrEmpty(AlarmEventDateStr))
                    return null;
                return DateTime.Parse(AlarmEventDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            }
            set
            {
                AlarmEventDateStr = value.HasValue ? value.Value.ToString("O") : "";
            }
        }

        [JsonProperty("AlarmEventLocalDate")]
        private string AlarmEventLocalDateStr;
        [JsonIgnore]
        public DateTime? AlarmEventLocalDate
        {
            get
            {
                if (string.IsNullOrEmpty(AlarmEventLocalDateStr))
                    return null;
                // Although this field is the event's local date, it is still converted with
                // ToLocalTime like AlarmEventDate. A string carrying a Z or an offset is therefore
                // shifted to the machine's zone.
                return DateTime.Parse(AlarmEventLocalDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            }
            set
            {
                AlarmEventLocalDateStr = value.HasValue ? value.Value.ToString("O") : "";
            }
        }

        public string AlarmEventDescription;


        //fault event
        public uint? FaultEventId;

        [JsonProperty("FaultEventDate")]
        private string FaultEventDateStr;
        [JsonIgnore]
        public DateTime? FaultEventDate
        {
            get
            {
                if (string.IsNullOrEmpty(FaultEventDateStr))
                    return null;
                return DateTime.Parse(FaultEventDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            }
            set
            {
                FaultEventDateStr = value.HasValue ? value.Value.ToString("O") : "";
            }
        }

        [JsonProperty("FaultEventLocalDate")]
        private string FaultEventLocalDateStr;
        [JsonIgnore]
        public DateTime? FaultEventLocalDate
        {
            get
            {
                if (string.IsNullOrEmpty(FaultEventLocalDateStr))
                    return null;
                // Uses the same ToLocalTime conversion as FaultEventDate.
                return DateTime.Parse(FaultEventLocalDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            }
            set
            {
                FaultEventLocalDateStr = value.HasValue ? value.Value.ToString("O") : "";
            }
        }

        public string FaultEventDescription;

        //maintenance event
        public uint? MaintEventId;

        [JsonProperty("MaintEventDate")]
        private string MaintEventDateStr;
        [JsonIgnore]
        public DateTime? MaintEventDate
        {
            get
            {
                if (string.IsNullOrEmpty(MaintEventDateStr))
                    return null;
                return DateTime.Parse(MaintEventDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            }
            set
            {
                MaintEventDateStr = value.HasValue ? value.Value.ToString("O") : "";
            }
        }

        [JsonProperty("MaintEventLocalDate")]
        private string MaintEventLocalDateStr;
        [JsonIgnore]
        public DateTime? MaintEventLocalDate
        {
            get
            {
                if (string.IsNullOrEmpty(MaintEventLocalDateStr))
                    return null;
                // Uses the same ToLocalTime conversion as MaintEventDate.
                return DateTime.Parse(MaintEventLocalDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            }
            set
            {
                MaintEventLocalDateStr = value.HasValue ? value.Value.ToString("O") : "";
            }
        }

        public string MaintEventDescription;
    }
}
