/*
 * Builds an operator for the store that an identity names.
 */
namespace TALDAREN.TimeSeries;

public interface ITimeSeriesOperatorCreator
{
    ITimeSeriesOperator Create(ITimeSeriesIdentity identity);
}
