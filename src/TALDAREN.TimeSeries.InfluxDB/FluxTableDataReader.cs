/*
 * Presents InfluxDB Flux query results as a forward-only ADO.NET data reader over a flat list of
 * FluxRecord rows. Read moves an index through Records and sets the current record. Every indexer
 * and typed getter reads from that record, so Read must return true before any value is fetched.
 * When the reader is built from tables, a record-to-table map gives each row its column labels.
 * Those labels drive null handling through an isnull column and optional renaming of variable
 * values through ReplaceMap. NodaTime Instant values come back as local DateTime.
 */
using System.Collections;
using System.Data.Common;
using InfluxDB.Client.Core.Flux.Domain;
using NodaTime;

namespace TALDAREN.TimeSeries.InfluxDB;

public class FluxTableDataReader : DbDataReader
{
    /// <summary>
    /// Position in Records. It starts at -1 so the first Read lands on 0, and it keeps rising on
    /// each Read past the end.
    /// </summary>
    private int index;
    /// <summary>
    /// Record picked by the last successful Read; null before the first one.
    /// </summary>
    private FluxRecord? current;
    /// <summary>
    /// Set only by the table-list constructor. When it is null, the ordinal indexer skips both the
    /// isnull check and variable renaming.
    /// </summary>
    private readonly Dictionary<FluxRecord, FluxTable>? tableMapping;

    /// <summary>
    /// Column labels exempt from the isnull flag. A value in any other column reads as null when
    /// its row's isnull is "1".
    /// </summary>
    private static readonly HashSet<string> ignoreColumns = new()
    {
        "_measurement", "_field", "_value", "_start", "_stop", "_time", "isnull", "variable"
    };

    /// <summary>
    /// Flattens every table's records, in order, into one list for the other constructor, then maps
    /// each record back to its table so that column labels can be found per row.
    /// </summary>
    public FluxTableDataReader(List<FluxTable> tables) : this(tables.SelectMany(x => x.Records).ToList())
    {
        tableMapping = new Dictionary<FluxRecord, FluxTable>();
        foreach (var table in tables)
        {
            foreach (var record in table.Records)
            {
                tableMapping[record] = table;
            }
        }
    }

    public FluxTableDataReader(IList<FluxRecord> records)
    {
        Records = records;
        index = -1;
    }

    public IList<FluxRecord> Records { get; }

    private FluxTable? CurrentTable
    {
        get => tableMapping?.GetValueOrDefault(current!);
    }

    public override object? this[int ordinal]
    {
        get
        {
            // int.MaxValue is what GetOrdinal returns for an unknown name, so such lookups read as
            // null instead of indexing out of range.
            if (ordinal == int.MaxValue)
                return null;

            FluxTable? currentTable = CurrentTable;
            // The same ordinal indexes both the table's Columns and the record's values.
            if (currentTable != null && !ignoreColumns.Contains(currentTable.Columns[ordinal].Label))
            {
                if (current!.Values.TryGetValue("isnull", out object? isNull))
                {
                    // Only a value whose text is "1" counts as null: an integer 1 matches, "true"
                    // does not.
                    if (isNull?.ToString() == "1")
                        return null;
                }
            }

            object value = current.GetValueByIndex(ordinal);
            // Renaming here needs the table mapping, because the column is found by its label. A
            // value with no entry in ReplaceMap is returned unchanged.
            if (replaceVariable && currentTable != null && currentTable.Columns[ordinal].Label == "variable" &&
                replaceMap != null && replaceMap.TryGetValue(value.ToString(), out string? replacedVariable))
            {
                value = replacedVariable;
            }

            if (value is Instant instant)
                return instant.ToDateTimeUtc().ToLocalTime();

            return value;
        }
    }

    public override object? this[string name]
    {
        get
        {
            // Lookups by name skip the isnull check and need no table mapping.
            var value = current.GetValueByKey(name);
            if (replaceVariable && name == "variable" && replaceMap != null &&
                replaceMap.TryGetValue(value.ToString(), out string? replacedVariable))
            {
                value = replacedVariable;
            }

            if (value is Instant instant)
                return instant.ToDateTimeUtc().ToLocalTime();

            return value;
        }
    }

    public override int Depth => index;
    /// <summary>
    /// Counts the current row's values; 0 before the first Read.
    /// </summary>
    public override int FieldCount => current?.Row.Count ?? 0;
    /// <summary>
    /// True whenever any records exist, however far Read has advanced.
    /// </summary>
    public override bool HasRows => Records.Count > 0;
    public override bool IsClosed => false;
    public override int RecordsAffected => 0;

    private bool replaceVariable = false;

    /// <summary>
    /// Variable values are renamed only while this is true and ReplaceMap is set.
    /// </summary>
    public bool ReplaceVariable
    {
        get => replaceVariable;
        set => replaceVariable = value;
    }

    private IDictionary<string, string>? replaceMap = null;

    public IDictionary<string, string>? ReplaceMap
    {
        get => replaceMap;
        set => replaceMap = value;
    }

    public override bool GetBoolean(int ordinal) => Convert.ToBoolean(this[ordinal]);

    public override byte GetByte(int ordinal) => Convert.ToByte(this[ordinal]);

    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) =>
        throw new NotImplementedException();

    public override char GetChar(int ordinal) => Convert.ToChar(this[ordinal]);

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) =>
        throw new NotImplementedException();

    /// <summary>
    /// Taken from the current value, so a null value gives a null name.
    /// </summary>
    public override string GetDataTypeName(int ordinal) => this[ordinal]?.GetType().FullName!;

    public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(this[ordinal]);

    public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(this[ordinal]);

    public override double GetDouble(int ordinal) => Convert.ToDouble(this[ordinal]);

    public override IEnumerator GetEnumerator() => current?.Values.GetEnumerator()!;

    public override Type GetFieldType(int ordinal) => this[ordinal]?.GetType()!;

    public override float GetFloat(int ordinal) => Convert.ToSingle(this[ordinal]);

    public override Guid GetGuid(int ordinal) => Guid.Parse(this[ordinal]?.ToString()!);

    public override short GetInt16(int ordinal) => Convert.ToInt16(this[ordinal]);

    public override int GetInt32(int ordinal) => Convert.ToInt32(this[ordinal]);

    /// <summary>
    /// A failed conversion, such as non-numeric text, returns 0 instead of throwing.
    /// </summary>
    public override long GetInt64(int ordinal)
    {
        try
        {
            return Convert.ToInt64(this[ordinal]);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Names and ordinals follow the order of the record's Values, not the table's columns.
    /// </summary>
    public override string GetName(int ordinal) => current?.Values.ElementAt(ordinal).Key!;

    /// <summary>
    /// Returns int.MaxValue for an unknown name or before the first Read.
    /// </summary>
    public override int GetOrdinal(string name) => current?.Values.Select((x, i) => new { x.Key, Index = i })
        .Where(x => x.Key == name)
        .FirstOrDefault()?.Index ?? int.MaxValue;

    public override string GetString(int ordinal) => Convert.ToString(this[ordinal])!;

    public override object? GetValue(int ordinal) => this[ordinal];

    /// <summary>
    /// Copies raw Row values without the null, rename or time handling of the indexer. At most
    /// values.Length are copied: for example, 3 slots and a 5-value row copy 3 and return 3.
    /// </summary>
    public override int GetValues(object[] values)
    {
        int len = Math.Min(values.Length, current!.Row.Count);
        current.Row.CopyTo(0, values, 0, len);
        return len;
    }

    /// <summary>
    /// Checks the raw Row entry, so a value made null only through isnull is not reported here.
    /// </summary>
    public override bool IsDBNull(int ordinal) => current!.Row[ordinal] == null;

    public override bool NextResult() => false;

    /// <summary>
    /// An empty list returns false without moving the index. Past the end, every call returns false
    /// while current keeps the last record.
    /// </summary>
    public override bool Read()
    {
        if (Records.Count == 0)
            return false;

        index++;
        if (index >= Records.Count)
            return false;

        current = Records[index];
        return true;
    }
}
