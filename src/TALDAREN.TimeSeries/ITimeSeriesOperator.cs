/*
 * Contract for writing and reading a time series: items are inserted per variable, either blocking
 * or async, and the newest inserted item of each variable is kept and can be restored from the
 * store. Stored values come back through a DbDataReader for a time window, with skip and take.
 */
using System.Data.Common;

namespace TALDAREN.TimeSeries;

public interface ITimeSeriesOperator : IDisposable
{
    DateTime LastWriteTime { get; }

    ulong WriteCount { get; }

    int ItemsCount { get; }

    VariableInsertItem? GetLastInsertItem(string variable);

    int EnsureTableCreated(IEnumerable<string> variables);

    Task InitAsync(ITimeSeriesIdentity identity);

    int InitLastItems(Dictionary<string, string> varColumnName);

    int Insert(List<VariableInsertItem> insertDatas);

    Task<int> InsertAsync(List<VariableInsertItem> insertDatas, CancellationToken token = default);

    DbDataReader QueryVariables(
        IEnumerable<string> variables,
        string field,
        DateTime? beginTime,
        DateTime? endTime,
        int? skip,
        int? take,
        out string ql);

    DbDataReader QueryVariables(
        IEnumerable<string> variables,
        string field,
        DateTime? beginTime,
        DateTime? endTime,
        int? skip,
        int? take);
}
