using Xunit;
using static TALDAREN.TimeSeries.InfluxDB.InfluxDBTimeSeriesOperator;

namespace TALDAREN.TimeSeries.InfluxDB.Tests;

public class InfluxDBTimeSeriesOperatorTests
{
    [Fact]
    public void GetColumnPicksTheColumnOfTheValue()
    {
        Assert.Equal(UValueColumn, GetColumn(5UL));
        Assert.Equal(TValueColumn, GetColumn(DateTime.Now));
        Assert.Equal(SValueColumn, GetColumn("text"));
        Assert.Equal([FValueColumn, FValueColumn, FValueColumn], [GetColumn(1.5f), GetColumn(1.5), GetColumn(1.5m)]);
        Assert.Equal([LValueColumn, LValueColumn], [GetColumn(5), GetColumn(true)]);
    }
}
