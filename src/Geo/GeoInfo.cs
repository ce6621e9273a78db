/*
 * A mutable data holder for location details: a local flag plus nullable country, region, city,
 * coordinates, accuracy in kilometres, ASN and organization.
 */
namespace AccessLog.Geo;

public sealed class GeoInfo
{
    public bool IsLocal { get; set; }
    public string? CountryCode { get; set; }
    public string? Country { get; set; }
    public string? Region { get; set; }
    public string? City { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public int? AccuracyKm { get; set; }
    public long? Asn { get; set; }
    public string? Organization { get; set; }
}
