/*
 * xUnit class fixture that runs the stub InfluxDB server in-process for the operator tests. It
 * builds operators against that server, with token or user-name and password auth carried in the
 * connection string.
 */
using InfluxDB.Stub;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace TALDAREN.TimeSeries.InfluxDB.Tests;

// Starts the InfluxDB stand-in of stubs/InfluxDB in-process on a free loopback port.
public class InfluxDBStubFixture : IDisposable
{
    readonly WebApplication server = StubServer.Start([
        "--urls", "http://127.0.0.1:0", "--Org", "org", "--UserName", "admin", "--Password", "secret", "--Token", "token",
        "--Logging:LogLevel:Default", "Warning"
    ]);

    /// <summary>
    /// The address is known only after Start, because port 0 lets the system choose the port.
    /// </summary>
    public string Url => server.Urls.First();

    public ITimeSeriesOperator Create(string bucket, string auth = "token=token", string measurement = InfluxDBIdentity.DefaultMeasurement) =>
        new InfluxDBTimeSeriesOperatorCreator($"{Url}?org=org&{auth}", NullLoggerFactory.Instance)
            .Create(new InfluxDBIdentity { Org = "org", Bucket = bucket, Measurement = measurement });

    public static void WaitForWrite(ITimeSeriesOperator timeSeries)
    {
        // Polls every 100 ms for up to about 10 seconds, then fails the test if nothing was
        // written.
        for (int i = 0; i < 100 && timeSeries.WriteCount == 0; i++)
            Thread.Sleep(100);
        Assert.NotEqual(0UL, timeSeries.WriteCount);
    }

    public void Dispose() => server.StopAsync().GetAwaiter().GetResult();
}
