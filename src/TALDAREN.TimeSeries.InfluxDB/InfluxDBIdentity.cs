/*
 * Holds the bucket, organisation and measurement names that locate InfluxDB data, and exposes them
 * through fixed key strings.
 */
#nullable enable

namespace TALDAREN.TimeSeries.InfluxDB;

public class InfluxDBIdentity : ITimeSeriesIdentity
{
    public const string DefaultMeasurement = "variables";
    public const string BucketKey = "Influx.Bucket";
    public const string OrgKey = "Influx.Org";
    public const string MeasurementKey = "Influx.Measurement";

    public IEnumerable<string> Keys => [BucketKey, OrgKey, MeasurementKey];

    public string Bucket { get; set; }

    public string Org { get; set; }

    /// <summary>
    /// Defaults to "variables"; Bucket and Org stay null until set.
    /// </summary>
    public string Measurement { get; set; } = DefaultMeasurement;

    /// <summary>
    /// Any key other than the three constants returns null.
    /// </summary>
    public object? Get(string key)
    {
        return key switch
        {
            (BucketKey) => Bucket,
            (OrgKey) => Org,
            (MeasurementKey) => Measurement,
            _ => null
        };
    }
}
