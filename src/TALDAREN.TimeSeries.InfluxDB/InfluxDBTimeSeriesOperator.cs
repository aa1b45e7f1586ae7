/*
 * Buffers variable samples in memory and writes them to InfluxDB in batches from a background
 * loop, and runs Flux queries whose results come back as FluxTableDataReader. Insert adds copies
 * of each item to a bag and updates a latest-value cache per variable. The loop started in the
 * constructor swaps the bag atomically for a fresh one every delayTime and writes the swapped
 * batch. InitAsync creates the bucket if it is missing, and InitLastItems fills the cache from the
 * newest stored points. Dispose writes whatever is buffered, waiting synchronously, before
 * disposing the client.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using InfluxDB.Client;
using InfluxDB.Client.Api.Domain;
using InfluxDB.Client.Core.Exceptions;
using InfluxDB.Client.Core.Flux;
using InfluxDB.Client.Core.Flux.Domain;
using InfluxDB.Client.Writes;
using Microsoft.Extensions.Logging;

namespace TALDAREN.TimeSeries.InfluxDB;

public class InfluxDBTimeSeriesOperator : ITimeSeriesOperator
{
    /// <summary>
    /// Tag and field names shared by writes and queries. A value lands in one of the five value
    /// fields, named by the item's ColumnName.
    /// </summary>
    public const string VariableColumn = "variable";
    public const string DataQualityColumn = "dataquality";
    public const string LValueColumn = "lval";
    public const string UValueColumn = "uval";
    public const string TValueColumn = "tval";
    public const string SValueColumn = "sval";
    public const string FValueColumn = "fval";

    public InfluxDBClient Client { get; }

    public InfluxDBIdentity Identity { get; }

    readonly ILogger<InfluxDBTimeSeriesOperator> logger;

    /// <summary>
    /// Set in local time after each successful batch write.
    /// </summary>
    private DateTime lastWriteTime;

    public DateTime LastWriteTime => lastWriteTime;

    private ulong writeCount;

    public ulong WriteCount => writeCount;

    public int ItemsCount => items.Count;

    /// <summary>
    /// Pending points. The bag is replaced through Interlocked.Exchange rather than cleared, and
    /// writers add to whichever bag is current.
    /// </summary>
    private ConcurrentBag<VariableInsertItem> items = new();

    /// <summary>
    /// Newest item per variable name, updated by Insert and rebuilt by InitLastItems.
    /// </summary>
    private ConcurrentDictionary<string, VariableInsertItem> lastItems = new();

    private Task task;

    private TimeSpan delayTime;

    public InfluxDBTimeSeriesOperator(
        InfluxDBClient client,
        InfluxDBIdentity identity,
        ILogger<InfluxDBTimeSeriesOperator> logger,
        TimeSpan delayTime)
    {
        this.Client = client;
        this.Identity = identity;
        this.logger = logger;
        this.delayTime = delayTime;

        // LongRunning gives the loop its own thread. Unwrap makes task stand for the whole async
        // loop, not just its first synchronous part.
        this.task = Task.Factory
            .StartNew(LoopSends, this, TaskCreationOptions.LongRunning)
            .Unwrap();
    }

    private async Task LoopSends(object? state)
    {
        while (true)
        {
            try
            {
                // Items added while this batch is being written go into the new bag and are sent
                // in the next round.
                var swap = Interlocked.Exchange(ref this.items, new());
                try
                {
                    if (swap.IsEmpty)
                    {
                        // continue still passes through the finally, so an empty round also waits
                        // delayTime before checking again.
                        continue;
                    }

                    var sw = System.Diagnostics.Stopwatch.GetTimestamp();
                    logger.LogInformation("Begin send to influx {sw},{count}", sw, swap.Count);
                    await InsertCore(swap);
                    logger.LogInformation("End send to influx {sw}", System.Diagnostics.Stopwatch.GetElapsedTime(sw));

                    this.lastWriteTime = DateTime.Now;
                    writeCount++;
                }
                catch (Exception e)
                {
                    // Errors other than InfluxException are logged and the swapped batch is not
                    // queued again.
                    logger.LogError(e.ToString());
                    // The server refused the batch or was not reached: send it again.
                    if (e is InfluxException)
                        foreach (var item in swap)
                            items.Add(item);
                }
            }
            finally
            {
                // Runs after every round, success or failure, so it paces both sends and resends.
                await Task.Delay(delayTime);
            }
        }
    }

    /// <summary>
    /// Reads only the in-memory cache; null if the variable was never inserted or loaded.
    /// </summary>
    public VariableInsertItem? GetLastInsertItem(string variable)
    {
        if (lastItems.TryGetValue(variable, out VariableInsertItem? item))
        {
            return item;
        }

        return null;
    }

    public void Dispose()
    {
        // Blocks until the remaining buffered items are written.
        InsertCore(Interlocked.Exchange(ref this.items, new())).GetAwaiter().GetResult();
        Client.Dispose();
    }

    public int EnsureTableCreated(IEnumerable<string> variables)
    {
        // Creates nothing and returns the number of names passed, for example 3 for 3 names.
        return variables.Count();
    }

    public async Task InitAsync(ITimeSeriesIdentity identity)
    {
        // The cast throws for any other identity type. This method uses the passed identity, while
        // writes and queries use the Identity property.
        var influxIdentity = (InfluxDBIdentity)identity;
        var bucketApi = Client.GetBucketsApi();
        var orgApi = Client.GetOrganizationsApi();
        if (await bucketApi.FindBucketByNameAsync(influxIdentity.Bucket) == null)
        {
            var orgs = await orgApi.FindOrganizationsAsync(org: influxIdentity.Org);
            // The bucket goes to the first organisation matching the name.
            await bucketApi.CreateBucketAsync(influxIdentity.Bucket, orgs[0]);
        }
    }

    /// <summary>
    /// varColumnName maps each variable to the field that holds its value. Limit applies per Flux
    /// table, so the query returns the newest point of each field, and the value and dataquality
    /// points are then picked out by _field.
    /// </summary>
    public int InitLastItems(Dictionary<string, string> varColumnName)
    {
        // Replacing the dictionary drops entries that earlier Insert calls added.
        lastItems = new ConcurrentDictionary<string, VariableInsertItem>();
        QueryApiSync api = Client.GetQueryApiSync();
        foreach (var item in varColumnName)
        {
            var records = api.QuerySync($"""

                                        from(bucket: "{EscapeFlux(Identity.Bucket)}")
                                          |> range(start: 0, stop: now())
                                          |> filter(fn: (r) => r["_measurement"] == "{EscapeFlux(Identity.Measurement)}" and r["variable"] == "{EscapeFlux(item.Key)}")
                                          |> sort(columns: ["_time"], desc: true)
                                          |> limit(n: 1)

                                        """);
            var valueRecord = records.SelectMany(x => x.Records).FirstOrDefault(x => x.GetField() == item.Value);
            var qualityRecord = records.SelectMany(x => x.Records).FirstOrDefault(x => x.GetField() == DataQualityColumn);
            // Variables with no stored point in the given field stay out of the cache. A missing
            // quality reads as 0 and a missing time as now.
            if (valueRecord != null)
            {
                lastItems[item.Key] = new VariableInsertItem
                {
                    Value = valueRecord.GetValue(),
                    DataQuality = int.Parse(qualityRecord?.GetValue()?.ToString() ?? "0"),
                    Variable = item.Key,
                    Time = valueRecord.GetTimeInDateTime()?.ToLocalTime() ?? DateTime.Now
                };
            }
        }

        return lastItems.Count;
    }

    /// <summary>
    /// For example, 5UL maps to uval and 2.5 to fval; any other type, such as int or bool, maps to
    /// lval.
    /// </summary>
    public static string GetColumn(object value)
    {
        if (value is ulong)
            return UValueColumn;

        if (value is DateTime)
            return TValueColumn;

        if (value is string)
            return SValueColumn;

        if (value is float || value is double || value is decimal)
            return FValueColumn;

        return LValueColumn;
    }

    private async Task<int> InsertCore(IEnumerable<VariableInsertItem> items)
    {
        List<PointData> points = [];
        foreach (var item in items)
        {
            // Null values are skipped, so no point and no quality field is written for them.
            if (item.Value is null)
            {
                continue;
            }

            PointData pointData = PointData.Measurement(Identity.Measurement);
            pointData = pointData.Tag(VariableColumn, item.Variable)
                .Field(DataQualityColumn, item.DataQuality);

            if (item.ColumnName == SValueColumn)
            {
                pointData = pointData.Field(item.ColumnName, item.Value);
            }
            else if (item.ColumnName == TValueColumn)
            {
                // DateTime values are stored as text to the second, with no time zone.
                pointData = pointData.Field(item.ColumnName, Convert.ToDateTime(item.Value).ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else if (item.ColumnName == UValueColumn)
            {
                pointData = pointData.Field(item.ColumnName, Convert.ToUInt64(item.Value));
            }
            else if (item.ColumnName == FValueColumn)
            {
                // Goes through decimal, so a double outside decimal's range throws here.
                pointData = pointData.Field(item.ColumnName, (double)Convert.ToDecimal(item.Value));
            }
            else if (item.ColumnName == LValueColumn)
            {
                pointData = pointData.Field(item.ColumnName, Convert.ToInt64(item.Value));
            }

            // A ColumnName that matches none of the branches still yields a point, with only
            // dataquality. Times go to UTC with millisecond precision.
            points.Add(pointData.Timestamp(item.Time.ToUniversalTime(), WritePrecision.Ms));
        }

        // All points go in a single write call. The returned count leaves out skipped null items.
        await Client.GetWriteApiAsync().WritePointsAsync(points, Identity.Bucket, Identity.Org);
        return points.Count;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    static string ToString(object? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        if (value is string)
        {
            return $"\"" + value + "\"";
        }

        if (value is DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        return value.ToString();
    }

    private static string? EscapeFlux(string? value)
    {
        // Backslashes are escaped first so that the backslashes added for quotes and ${ are not
        // doubled. The result can sit inside a Flux string literal.
        return value?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("${", "\\${");
    }

    public int Insert(List<VariableInsertItem> insertDatas)
    {
        int cnt = 0;
        foreach (var item in insertDatas)
        {
            // The queue and the cache each store their own Copy() result, not the caller's object.
            items.Add(item.Copy());
            // A cached entry is overwritten only by a strictly newer Time. A null Variable is
            // cached under the empty string.
            lastItems.AddOrUpdate(item.Variable ?? string.Empty, item.Copy(), (_, v) =>
            {
                if (v.Time < item.Time)
                {
                    v.Time = item.Time;
                    v.Value = item.Value;
                    v.DataQuality = item.DataQuality;
                }

                return v;
            });

            cnt++;
        }

        return cnt;
    }

    public Task<int> InsertAsync(List<VariableInsertItem> insertDatas, CancellationToken token = default)
    {
        // Completes at once, because Insert only buffers.
        return Task.FromResult(Insert(insertDatas));
    }

    public DbDataReader QueryVariables(
        IEnumerable<string> variables,
        string field,
        DateTime? beginTime,
        DateTime? endTime,
        int? skip,
        int? take,
        out string ql)
    {
        string range = null;
        List<string> conds = new();
        bool replacedEndTime = false;
        if (beginTime.HasValue && endTime.HasValue)
        {
            // Both early returns give an empty reader with ql null: beginTime after endTime, or
            // beginTime in the future.
            if (beginTime > endTime)
            {
                ql = default;
                return new FluxTableDataReader(Array.Empty<FluxRecord>());
            }

            if (beginTime == endTime)
            {
                // Equal bounds widen to a one-second window, for example 10:00:00 to 10:00:01.
                endTime = endTime.Value.AddSeconds(1);
                replacedEndTime = true;
            }
        }

        if (beginTime.HasValue && beginTime > DateTime.Now)
        {
            ql = default;
            return new FluxTableDataReader(Array.Empty<FluxRecord>());
        }

        // Bounds are sent in UTC to whole seconds. Without beginTime the range starts at epoch 0.
        conds.Add(beginTime.HasValue ? $"start: {beginTime.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}" : "start: 0");

        if (endTime.HasValue)
            conds.Add($"stop: {endTime.Value.AddSeconds(replacedEndTime ? 0 : 1).ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}");

        if (conds.Any())
            range = "|> range(" + string.Join(",", conds) + ")";

        // Variables are joined with "or" inside one filter. Sorting newest first before limit
        // makes skip and take page backwards in time within each table.
        ql = $"""

              from(bucket: "{EscapeFlux(Identity.Bucket)}")
                {range}
                |> filter(fn: (r) => r["_measurement"] == "{EscapeFlux(Identity.Measurement)}" and r["_field"] == "{EscapeFlux(field)}" and ({string.Join(" or ", variables.Select(x => "r[\"variable\"] == \"" + EscapeFlux(x) + "\""))}))
                |> sort(columns: ["_time"], desc: true)
                |> limit(n: {take ?? int.MaxValue}, offset: {skip ?? 0})
              
              """;

        return new FluxTableDataReader(Client.GetQueryApiSync().QuerySync(ql));
    }

    public DbDataReader QueryVariables(
        IEnumerable<string> variables,
        string field,
        DateTime? beginTime,
        DateTime? endTime,
        int? skip,
        int? take)
    {
        // Runs the same query and discards the generated Flux text.
        return QueryVariables(variables, field, beginTime, endTime, skip, take, out _);
    }
}
