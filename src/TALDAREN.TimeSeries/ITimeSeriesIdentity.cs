/*
 * Names a time-series target through settings that are looked up by key.
 */
namespace TALDAREN.TimeSeries;

public interface ITimeSeriesIdentity
{
    IEnumerable<string> Keys { get; }

    object? Get(string key);
}
