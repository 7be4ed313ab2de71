/*
 * Holds an account record for Newtonsoft.Json with address, contact and status fields. Phone and
 * Mobile turn empty strings into null on every set; avatar and privacy times are kept as private
 * ISO strings and read as local DateTime?; the role arrives as the integer key Role_Id and drives
 * the IsInstaller and IsSupervisor checks.
 */
using Newtonsoft.Json;
using System;

namespace SellaNex.Data
{
    public class User
    {
        public uint Id;
        public string InstallerId; // installer customer code (seen as login)
        public string Distributor; // distributor customer code
        public string Department;
        public string JobTitle;
        public string Username;
        public string Firstname;
        public string Lastname;
        public string Email;
        public string Language;
        public string Timezone;

        public string Address;
        public string City;
        public string ZipCode;
        public string Province;
        public string Country;

        private string _phone;
        private string _mobile;

        public string Phone
        {
            get => _phone;
            // Both null and "" are stored as null, so readers only need a null check.
            set => _phone = string.IsNullOrEmpty(value) ? null : value;
        }

        public string Mobile
        {
            get => _mobile;
            set => _mobile = string.IsNullOrEmpty(value) ? null : value;
        }

        public string Company;
        public string Vat; // italian person ID
        public bool Verified;
        public bool Enabled;
        [JsonProperty("AvatarTimestamp")] private string AvatarTimestampStr;
        [JsonProperty("Role_Id")] private int Role_IdInt;
        public int BackupQuota;
        public int Brand;
        public int VoiceFlag;
        public int Privacy;
        [JsonProperty("PrivacyDate")] private string PrivacyDateStr;

        [JsonIgnore] public DateTime? AvatarTimestamp
        {
            get => string.IsNullOrEmpty(AvatarTimestampStr) ? null : (DateTime?)(DateTime.Parse(AvatarTimestampStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime());
            set => AvatarTimestampStr = (value != null) ? value.Value.ToString("O") : "";
        }

        /// <summary>
        /// A record with no Role_Id reads as 0, which matches neither USER nor INSTALLER, so both
        /// role checks below return false.
        /// </summary>
        [JsonIgnore] public APIRole Role_Id { get => (APIRole)Role_IdInt; set => Role_IdInt = (int)value; }

        [JsonIgnore]
        public DateTime? PrivacyDate
        {
            get => string.IsNullOrEmpty(PrivacyDateStr) ? null : (DateTime?)(DateTime.Parse(PrivacyDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime());
            set => PrivacyDateStr = (value != null) ? value.Value.ToString("O") : "";
        }
        public bool IsInstaller { get => Role_Id == APIRole.INSTALLER; }
        /// <summary>
        /// True only for role USER; INSTALLER records give false here and true in IsInstaller.
        /// </summary>
        public bool IsSupervisor { get => Role_Id == APIRole.USER; }
    }
}
