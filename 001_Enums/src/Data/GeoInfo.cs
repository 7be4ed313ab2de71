/*
 * Value record pairing an address string with float latitude and longitude.
 */
namespace SellaNex.Data {
    public struct GeoInfo {
        public string Address { get; set; }
        public float Lat { get; set; }
        public float Lng { get; set; }
    }
}
