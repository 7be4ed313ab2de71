/*
 * Plain value record of version, date, privacy value and privacy and terms URLs.
 */
namespace SellaNex.Data {
    public struct APIVersion {
        public string date { get; set; }
        public string version { get; set; }
        public int privacy { get; set; }
        public string privacyUrl { get; set; }
        public string termsUrl { get; set; }
    }
}
