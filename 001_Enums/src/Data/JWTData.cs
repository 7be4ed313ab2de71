/*
 * Holds decoded token claims as a value type; the integer JSON key Role sits in a private field
 * and is cast to APIRole with no range check.
 */
namespace SellaNex.Data
{
    public struct JWTData
    {
        public uint Id;
        public string Firstname;
        public string Lastname;
        public string Company;
        public string Email;
        public string Language;
        [Newtonsoft.Json.JsonProperty("Role")] private int RoleInt;
        public uint InstallerId;
        public int Brand;
        public string Redirect;
        [Newtonsoft.Json.JsonIgnore] public APIRole Role { get => (APIRole)RoleInt; set => RoleInt = (int)value; }
    }
}
