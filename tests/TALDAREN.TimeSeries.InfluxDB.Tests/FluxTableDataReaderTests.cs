/*
 * Unit tests of FluxTableDataReader over hand-built FluxTable objects. They check that the rows of
 * every table are read one after another and that Instant values come back as local DateTime. They
 * also check how cells read as null and how variables are renamed through a replace map.
 */
using InfluxDB.Client.Core.Flux.Domain;
using NodaTime;
using Xunit;

namespace TALDAREN.TimeSeries.InfluxDB.Tests;

public class FluxTableDataReaderTests
{
    /// <summary>
    /// Column indexes follow the order of the labels, and each record holds its cells both by label
    /// and by position, so the reader can be read by name and by ordinal.
    /// </summary>
    static FluxTable Table(string[] labels, params object?[][] rows)
    {
        var table = new FluxTable();
        for (int i = 0; i < labels.Length; i++)
            table.Columns.Add(new FluxColumn { Index = i, Label = labels[i] });

        foreach (var row in rows)
        {
            var record = new FluxRecord(0);
            for (int i = 0; i < labels.Length; i++)
            {
                record.Values[labels[i]] = row[i]!;
                record.Row.Add(row[i]!);
            }

            table.Records.Add(record);
        }

        return table;
    }

    [Fact]
    public void ReadsTheRowsOfAllTablesInOrderWithLocalTimes()
    {
        var time = Instant.FromUtc(2024, 5, 6, 7, 8, 9);
        string[] labels = ["_time", "_value", "variable"];
        using var reader = new FluxTableDataReader([
            Table(labels, [time, 1.5, "a"], [time, 2.5, "a"]),
            Table(labels, [time, 3L, "b"])
        ]);

        var read = new List<(object?, object?)>();
        while (reader.Read())
            read.Add((reader[1], reader["variable"]));

        // Rows of the second table follow those of the first, and values keep their types, so 3L
        // stays a long.
        Assert.Equal([(1.5, "a"), (2.5, "a"), (3L, "b")], read);
        var local = time.ToDateTimeUtc().ToLocalTime();
        Assert.Equal(DateTimeKind.Local, ((DateTime)reader.GetValue(0)!).Kind);
        Assert.Equal(local, reader.GetDateTime(0));
        Assert.Equal(local, reader["_time"]);
    }

    [Fact]
    public void NullRules()
    {
        using var reader = new FluxTableDataReader([
            Table(["_value", "unit", "isnull"], ["12", "kg", "1"], ["text", "kg", "0"])
        ]);

        Assert.True(reader.Read());
        // On the row whose isnull cell is "1", the unit cell reads as null while _value keeps its
        // text "12".
        Assert.Null(reader[1]);
        Assert.Equal("12", reader[0]);
        // An unknown column name still yields an ordinal, and that ordinal reads as null.
        Assert.Null(reader[reader.GetOrdinal("missing")]);

        Assert.True(reader.Read());
        Assert.Equal("kg", reader[1]);
        // GetInt64 gives 0 for the non-numeric "text" rather than throwing.
        Assert.Equal(0, reader.GetInt64(0));
        Assert.False(reader.Read());
    }

    [Fact]
    public void ReplaceVariableRenamesTheVariable()
    {
        using var reader = new FluxTableDataReader([Table(["_value", "variable"], [1L, "a"], [2L, "b"])])
        {
            ReplaceVariable = true,
            ReplaceMap = new Dictionary<string, string> { ["a"] = "renamed" }
        };

        Assert.True(reader.Read());
        // Only variables listed in ReplaceMap are renamed, by ordinal and by name alike; b is left
        // as it is.
        Assert.Equal("renamed", reader[reader.GetOrdinal("variable")]);
        Assert.Equal("renamed", reader["variable"]);
        Assert.True(reader.Read());
        Assert.Equal("b", reader["variable"]);
    }
}
