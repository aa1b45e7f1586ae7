/*
 * Integration tests of InfluxDBTimeSeriesOperator against the stub server, one bucket per test, so
 * the tests share a server but not data. They cover column choice by value type, sign-in, writing
 * and querying values that need escaping, and writes that succeed after a refusal or a Dispose.
 * They also cover the last item per variable, query range rules and InitLastItems.
 */
using InfluxDB.Client.Core.Exceptions;
using Xunit;
using static TALDAREN.TimeSeries.InfluxDB.InfluxDBTimeSeriesOperator;

namespace TALDAREN.TimeSeries.InfluxDB.Tests;

public class InfluxDBTimeSeriesOperatorTests(InfluxDBStubFixture stub) : IClassFixture<InfluxDBStubFixture>
{
    static VariableInsertItem Item(string variable, object? value, DateTime time, int quality = 0) => new()
    {
        Variable = variable,
        Value = value,
        Time = time,
        DataQuality = quality,
        ColumnName = GetColumn(value!)
    };

    // Points are written in milliseconds.
    static DateTime Milliseconds(DateTime time) => new(time.Ticks - time.Ticks % TimeSpan.TicksPerMillisecond, time.Kind);

    [Fact]
    public void GetColumnPicksTheColumnOfTheValue()
    {
        Assert.Equal(UValueColumn, GetColumn(5UL));
        Assert.Equal(TValueColumn, GetColumn(DateTime.Now));
        Assert.Equal(SValueColumn, GetColumn("text"));
        // float, double and decimal all map to the float column, while int and bool map to the
        // long column.
        Assert.Equal([FValueColumn, FValueColumn, FValueColumn], [GetColumn(1.5f), GetColumn(1.5), GetColumn(1.5m)]);
        Assert.Equal([LValueColumn, LValueColumn], [GetColumn(5), GetColumn(true)]);
    }

    [Fact]
    public async Task CreateSignsInAndEnsuresTheBucket()
    {
        // Signs in with a user name and password; the bucket the operator ensured belongs to the
        // org the stub reports.
        using (var first = (InfluxDBTimeSeriesOperator)stub.Create("connect", "userName=admin&password=secret"))
        {
            var bucket = await first.Client.GetBucketsApi().FindBucketByNameAsync("connect");
            var orgs = await first.Client.GetOrganizationsApi().FindOrganizationsAsync(org: "org");
            Assert.Equal(orgs[0].Id, bucket.OrgID);
        }

        // The bucket is found: creating it a second time would be refused.
        stub.Create("connect", "userName=admin&password=secret").Dispose();

        // The stub's signin refuses a wrong password with 401, which the client raises as
        // UnauthorizedException.
        Assert.Throws<UnauthorizedException>(() => stub.Create("other", "userName=admin&password=wrong"));
    }

    [Fact]
    public void InsertedItemsAreWrittenAndQueried()
    {
        using var timeSeries = stub.Create("write");
        var now = DateTime.Now;
        var time = Milliseconds(now.AddSeconds(-5));
        // Names and values hold commas, quotes, spaces and =, which line protocol must escape. A
        // DateTime is read back as text in yyyy-MM-dd HH:mm:ss form, and ulong.MaxValue tests the
        // full range of the unsigned column.
        var values = new Dictionary<string, object>
        {
            ["text, \"x\"=1"] = "a \"quoted\", text",
            ["time"] = new DateTime(2024, 1, 2, 3, 4, 5),
            ["unsigned"] = ulong.MaxValue,
            ["long"] = -7L
        };
        List<VariableInsertItem> items = [.. values.Select(x => Item(x.Key, x.Value, time)), Item("null", null, time),
            Item("double", 1.25, time), Item("double", 2.5, time.AddSeconds(1))];

        // Insert counts all seven items, the null one included; once they are written, ItemsCount
        // is back to 0.
        Assert.Equal(items.Count, timeSeries.Insert(items));
        InfluxDBStubFixture.WaitForWrite(timeSeries);
        Assert.Equal(0, timeSeries.ItemsCount);

        foreach (var (variable, value) in values)
        {
            using var reader = timeSeries.QueryVariables([variable], GetColumn(value), now.AddMinutes(-1), now, null, 10);
            Assert.True(reader.Read());
            Assert.Equal(value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : value, reader["_value"]);
            Assert.Equal(variable, reader["variable"]);
            Assert.False(reader.Read());
        }

        // The item with a null value leaves no point to read.
        using (var reader = timeSeries.QueryVariables(["null"], LValueColumn, now.AddMinutes(-1), now, null, 10))
            Assert.False(reader.Read());

        using (var reader = timeSeries.QueryVariables(["double"], FValueColumn, now.AddMinutes(-1), now, null, 10))
        {
            var rows = new List<(object?, object?)>();
            while (reader.Read())
                rows.Add((reader["_value"], reader["_time"]));
            // Rows come newest first, and _time reads back as a local time equal to the written
            // one.
            Assert.Equal([(2.5, time.AddSeconds(1)), (1.25, time)], rows);
            Assert.Equal(DateTimeKind.Local, ((DateTime)rows[0].Item2!).Kind);
        }

        using (var reader = timeSeries.QueryVariables(["double"], FValueColumn, now.AddMinutes(-1), now, null, 1))
        {
            Assert.True(reader.Read());
            Assert.Equal(2.5, reader["_value"]);
            Assert.False(reader.Read());
        }
    }

    [Fact]
    public void RefusedAndDisposedItemsAreStillWritten()
    {
        var time = Milliseconds(DateTime.Now.AddSeconds(-1));
        var timeSeries = (InfluxDBTimeSeriesOperator)stub.Create("queued");
        timeSeries.Identity.Bucket = "queued-later"; // not created yet: the server refuses the writes
        timeSeries.Insert([Item("a", 1L, time)]);
        // Gives the refused write time to be tried and fail while the bucket does not exist yet.
        Thread.Sleep(2000);

        // Creating an operator for queued-later makes the bucket, after which item a, still
        // pending in the first operator, gets written.
        using var reader = stub.Create("queued-later");
        InfluxDBStubFixture.WaitForWrite(timeSeries);
        timeSeries.Insert([Item("b", 2L, time)]);
        // Item b is inserted just before Dispose, and the query below still finds it.
        timeSeries.Dispose();

        foreach (var (variable, value) in new[] { ("a", 1L), ("b", 2L) })
        {
            using var found = reader.QueryVariables([variable], LValueColumn, time, time, null, 1);
            Assert.True(found.Read());
            Assert.Equal(value, found["_value"]);
        }
    }

    [Fact]
    public void LastInsertItemHoldsTheNewestTime()
    {
        using var timeSeries = stub.Create("last");
        var time = DateTime.Now;

        timeSeries.Insert([Item("v", 2L, time)]);
        timeSeries.Insert([Item("v", 1L, time.AddSeconds(-1))]);
        // An insert with an older time does not replace the last item.
        Assert.Equal(2L, timeSeries.GetLastInsertItem("v")!.Value);

        timeSeries.Insert([Item("v", 3L, time.AddSeconds(1), 192)]);
        var last = timeSeries.GetLastInsertItem("v")!;
        // A newer insert replaces the value, time and quality alike; an unknown variable gives
        // null.
        Assert.Equal((3L, time.AddSeconds(1), 192), (last.Value, last.Time, last.DataQuality));
        Assert.Null(timeSeries.GetLastInsertItem("other"));
    }

    [Fact]
    public void QueryRangeRules()
    {
        using var timeSeries = stub.Create("rules");
        var now = DateTime.Now;

        // A begin after the end, or a window wholly in the future, gives no query text and an
        // empty reader.
        foreach (var (begin, end) in new[] { (now, now.AddSeconds(-1)), (now.AddHours(1), now.AddHours(2)) })
        {
            using var reader = timeSeries.QueryVariables(["v"], LValueColumn, begin, end, null, 10, out var ql);
            Assert.Null(ql);
            Assert.False(reader.Read());
        }

        // second is now cut down to the whole second, minus 3 s: a now of 10:00:07.4 gives
        // 10:00:04.0, so the points lie at 04.5 and 05.0.
        var second = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)).AddSeconds(-3);
        timeSeries.Insert([Item("v", 5L, second.AddMilliseconds(500)), Item("v", 6L, second.AddSeconds(1))]);
        InfluxDBStubFixture.WaitForWrite(timeSeries);

        // With begin equal to end, the query covers that second: 5 at +500 ms is read, and 6 at +1
        // s is not.
        using var found = timeSeries.QueryVariables(["v"], LValueColumn, second, second, null, 10);
        Assert.True(found.Read());
        Assert.Equal(5L, found["_value"]);
        Assert.False(found.Read());

        // No begin time reads from the start, no take reads all, skip pages.
        using (var all = timeSeries.QueryVariables(["v"], LValueColumn, null, null, null, null))
        {
            // Both points are read newest first, so the second row holds 5.
            Assert.True(all.Read() && all.Read());
            Assert.Equal(5L, all["_value"]);
        }

        // Skip 1 and take 1 step past the newest point, 6, to 5.
        using var paged = timeSeries.QueryVariables(["v"], LValueColumn, null, now, 1, 1);
        Assert.True(paged.Read());
        Assert.Equal(5L, paged["_value"]);
        Assert.False(paged.Read());
    }

    [Fact]
    public void InitLastItemsRestoresTheLastValues()
    {
        var time = Milliseconds(DateTime.Now.AddSeconds(-3));
        using (var writer = stub.Create("init", measurement: "plant"))
        {
            writer.Insert([Item("a", 1.5, time.AddSeconds(-1), 1), Item("a", 2.5, time, 192), Item("b", 7L, time, 3)]);
            InfluxDBStubFixture.WaitForWrite(writer);
        }

        using var timeSeries = stub.Create("init", measurement: "plant");
        // Returns 2, one for each variable found in the plant measurement.
        Assert.Equal(2, timeSeries.InitLastItems(new() { ["a"] = FValueColumn, ["b"] = LValueColumn }));

        var a = timeSeries.GetLastInsertItem("a")!;
        var b = timeSeries.GetLastInsertItem("b")!;
        // For a, the point with the later time is restored (2.5 with quality 192), not 1.5.
        Assert.Equal((2.5, 192, time), (a.Value, a.DataQuality, a.Time));
        Assert.Equal((7L, 3, time), (b.Value, b.DataQuality, b.Time));
    }
}
