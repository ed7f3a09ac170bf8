/*
 * Holds the status and country code fields of a JSON geolocation reply.
 */
namespace SyveZo.Updater
{
    public sealed class GeoIpDto
    {
        public string status { get; set; }
        public string countryCode { get; set; }
    }
}
