/*
 * Command-line example that inserts name=value pairs into an InfluxDB bucket and waits until the
 * operator reports a write. It then queries each variable back over the last minute and prints the
 * query text and the rows. Finally a second operator restores the last value of each variable from
 * the database.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TALDAREN.TimeSeries;
using TALDAREN.TimeSeries.InfluxDB;

if (args.Length < 4)
{
    Console.WriteLine("usage: TALDAREN.TimeSeries.InfluxDB.Example \"CONNECTION STRING\" ORG BUCKET name=value [name=value ...]");
    return 1;
}

using var loggerFactory = LoggerFactory.Create(x => x.AddConsole());
var creator = new InfluxDBTimeSeriesOperatorCreator(args[0], loggerFactory);
var identity = new InfluxDBIdentity { Org = args[1], Bucket = args[2] };
var now = DateTime.Now;
var items = args.Skip(3).Select(x => x.Split('=', 2)).Select(x =>
{
    // Each value is tried as a long, then as a double, and is otherwise kept as text, so "5" gives
    // 5L, "1.5" gives 1.5 and "on" stays a string; GetColumn then picks the column for that type.
    object value = long.TryParse(x[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
        : double.TryParse(x[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : x[1];
    return new VariableInsertItem { Variable = x[0], Value = value, ColumnName = InfluxDBTimeSeriesOperator.GetColumn(value), Time = now };
}).ToList();

using (ITimeSeriesOperator timeSeries = creator.Create(identity))
{
    timeSeries.Insert(items);
    // Polls every 100 ms, up to 100 times (about 10 seconds), until the operator has counted a
    // write.
    for (int i = 0; i < 100 && timeSeries.WriteCount == 0; i++)
        Thread.Sleep(100);
    if (timeSeries.WriteCount == 0)
    {
        Console.WriteLine("Nothing was written in 10 seconds.");
        return 1;
    }

    foreach (var item in items)
    {
        using var reader = timeSeries.QueryVariables([item.Variable!], item.ColumnName!, now.AddMinutes(-1), now, null, 10, out var ql);
        Console.WriteLine(ql);
        while (reader.Read())
            Console.WriteLine($"{reader["variable"]} {reader["_time"]:yyyy-MM-dd HH:mm:ss.fff} {reader["_value"]}");
    }
}

// A second operator, as after a restart, restores the last values from the database.
using (ITimeSeriesOperator timeSeries = creator.Create(identity))
{
    timeSeries.InitLastItems(items.ToDictionary(x => x.Variable!, x => x.ColumnName!));
    foreach (var item in items)
    {
        var last = timeSeries.GetLastInsertItem(item.Variable!);
        Console.WriteLine($"{item.Variable}: value {last?.Value}, data quality {last?.DataQuality}, time {last?.Time:yyyy-MM-dd HH:mm:ss.fff}");
    }
}

return 0;
