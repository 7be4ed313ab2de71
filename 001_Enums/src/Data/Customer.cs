/*
 * Customer contact record serialized with Newtonsoft JSON. Every text property setter turns an
 * empty string into null, so under default settings a deserialized "" field and a missing field
 * both read as null. The avatar timestamp alone uses a private round-trip string behind a
 * [JsonIgnore] DateTime? property.
 */
using System;
using Newtonsoft.Json;
using System.Globalization;

namespace SellaNex.Data {
    public class Customer {
        /// <summary>
        /// Null means no id assigned; Id reads it as 0 and assigning Id always fills it, so both
        /// members appear in serialized output.
        /// </summary>
        public uint? CustomerId;
        /// <summary>
        /// These backing fields carry no [JsonProperty], so the serializer reaches them only
        /// through the public properties and their normalizing setters.
        /// </summary>
        string _firstName;
        string _lastName;
        string _email;
        string _company;
        string _address;
        string _city;
        string _zipCode;
        string _province;
        string _country;
        string _phone;
        string _mobile;
        string _vat;
        [JsonProperty(PropertyName="AvatarTimestamp")]
        private string AvatarTimestampStr;
        string _info;
        string _services;
        string _notes;

        public uint Id {
            get { return CustomerId.GetValueOrDefault(); }
            set { CustomerId = value; }
        }

        public string Firstname {
            get { return _firstName; }
            // Empty and null both collapse to null, so callers need to test for null only;
            // whitespace such as " " is kept as given.
            set { _firstName = value == null || value.Length == 0 ? null : value; }
        }

        public string Lastname {
            get { return _lastName; }
            set { _lastName = value == null || value.Length == 0 ? null : value; }
        }

        public string Email {
            get { return _email; }
            set { _email = value == null || value.Length == 0 ? null : value; }
        }

        public string Company {
            get { return _company; }
            set { _company = value == null || value.Length == 0 ? null : value; }
        }

        public string Address {
            get { return _address; }
            set { _address = value == null || value.Length == 0 ? null : value; }
        }

        public string City {
            get { return _city; }
            set { _city = value == null || value.Length == 0 ? null : value; }
        }

        public string ZipCode {
            get { return _zipCode; }
            set { _zipCode = value == null || value.Length == 0 ? null : value; }
        }

        public string Province {
            get { return _province; }
            set { _province = value == null || value.Length == 0 ? null : value; }
        }

        public string Country {
            get { return _country; }
            set { _country = value == null || value.Length == 0 ? null : value; }
        }

        public string Phone {
            get { return _phone; }
            set { _phone = value == null || value.Length == 0 ? null : value; }
        }

        public string Mobile {
            get { return _mobile; }
            set { _mobile = value == null || value.Length == 0 ? null : value; }
        }

        public string Vat {
            get { return _vat; }
            set { _vat = value == null || value.Length == 0 ? null : value; }
        }

        [JsonIgnore]
        public DateTime? AvatarTimestamp {
            // Null or empty text gives null; otherwise the string is parsed keeping its UTC or
            // offset kind and converted to local time.
            get {
                if (AvatarTimestampStr != null && AvatarTimestampStr.Length != 0) {
                    return DateTime.Parse(AvatarTimestampStr, null, DateTimeStyles.RoundtripKind).ToLocalTime();
                } else {
                    return null;
                }
            }
            // Unlike the text setters, a null here is stored as an empty string, which the getter
            // still reads back as null.
            set {
                AvatarTimestampStr = value == null ? "" : value.Value.ToString("O");
            }
        }

        public string Info {
            get { return _info; }
            set { _info = value == null || value.Length == 0 ? null : value; }
        }

        public string Services {
            get { return _services; }
            set { _services = value == null || value.Length == 0 ? null : value; }
        }

        public string Notes {
            get { return _notes; }
            set { _notes = value == null || value.Length == 0 ? null : value; }
        }
    }
}
