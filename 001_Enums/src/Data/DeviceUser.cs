/*
 * Turns ImageType into a short string and holds a device user record. Role, avatar timestamp and
 * master flag travel as private JSON fields and are converted by JsonIgnore properties to APIRole,
 * local DateTime? and bool on each access.
 */
using Newtonsoft.Json;
using System;

namespace SellaNex.Data
{
    public static class UserUtility
    {
        /// <summary>
        /// Convert ImageType to string
        /// </summary>
        /// <param name="avatarType"></param>
        /// <returns></returns>
        public static string ImageTypeToStr(ImageType avatarType)
        {
            // Values cast from integers outside the enum fall to default and also give "thumb".
            switch (avatarType)
            {
                case ImageType.THUMBNAIL: return "thumb";
                case ImageType.FULL: return "full";
                default: return "thumb";
            }

        }
    }

    public struct DeviceUser
    {
        public uint Id;
        public string Firstname;
        public string Lastname;
        public string Email;
        public string Language;
        public string Address;
        public string City;
        public string ZipCode;
        public string Province;
        public string Country;
        public string Phone;
        public string Mobile;
        public string Company;
        [JsonProperty("Role")] private int RoleInt;
        public int BackupQuota;
        [JsonProperty("AvatarTimestamp")] private string AvatarTimestampStr;
        [JsonProperty("Master")] private int MasterInt;

        [JsonIgnore] public APIRole Role { get => (APIRole)RoleInt; set => RoleInt = (int)value; }
        [JsonIgnore] public DateTime? AvatarTimestamp
        {
            // RoundtripKind keeps any offset or Z in the ISO text and ToLocalTime shifts to local
            // time; text with neither counts as UTC. Null is stored as "" and read back as null.
            get => string.IsNullOrEmpty(AvatarTimestampStr) ? null : (DateTime?)(DateTime.Parse(AvatarTimestampStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime());
            set => AvatarTimestampStr = (value != null) ? value.Value.ToString("O") : "";
        }
        /// <summary>
        /// Only exactly 1 reads true; any other integer reads false.
        /// </summary>
        [JsonIgnore] public bool Master { get => MasterInt == 1; set => MasterInt = value ? 1 : 0; }
    }
}
