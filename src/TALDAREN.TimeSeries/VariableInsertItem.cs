/*
 * One value of a variable at a time, with a quality code and its storage column; Copy is shallow.
 */
namespace TALDAREN.TimeSeries;

public class VariableInsertItem
{
    public string? Variable { get; set; }

    public object? Value { get; set; }

    public int DataQuality { get; set; }

    public DateTime Time { get; set; }

    public string? ColumnName { get; set; }

    public VariableInsertItem Copy()
    {
        return (VariableInsertItem)MemberwiseClone();
    }
}
