/*
 * Builds InfluxDB time series operators from one connection string. The constructor reads userName
 * and password from the URI query. Each Create call makes a new client with a five-minute timeout,
 * adds those credentials when either is non-empty, and waits for the operator's InitAsync before
 * returning it.
 */
using System;
using System.Web;
using TALDAREN.TimeSeries;
using InfluxDB.Client;
using Microsoft.Extensions.Logging;

namespace TALDAREN.TimeSeries.InfluxDB
{
    public class InfluxDBTimeSeriesOperatorCreator : ITimeSeriesOperatorCreator
    {
        private readonly string userName;
        private readonly string password;

        public InfluxDBTimeSeriesOperatorCreator(string connectionString, ILoggerFactory loggerFactory)
        {
            this.ConnectionString = connectionString;
            this.LoggerFactory = loggerFactory;
            // new Uri throws unless the connection string is an absolute URI, and a missing query
            // key yields null.
            var query = HttpUtility.ParseQueryString(new Uri(connectionString).Query);
            this.userName = query.Get("userName");
            this.password = query.Get("password");
        }

        private bool HasUserInfo => !string.IsNullOrEmpty(this.userName) || !string.IsNullOrEmpty(this.password);

        public string ConnectionString { get; }

        public ILoggerFactory LoggerFactory { get; }

        public ITimeSeriesOperator Create(ITimeSeriesIdentity identity)
        {
            var delayTime = TimeSpan.FromSeconds(1);
            // The cast throws InvalidCastException for any identity that is not an
            // InfluxDBIdentity.
            var influxIdentity = (InfluxDBIdentity)identity;
            var logger = LoggerFactory.CreateLogger<InfluxDBTimeSeriesOperator>();
            var option = new InfluxDBClientOptions(this.ConnectionString) { Timeout = TimeSpan.FromMinutes(5) };
            if (this.HasUserInfo)
            {
                option.Username = this.userName;
                option.Password = this.password;
            }
            var influxOperator = new InfluxDBTimeSeriesOperator(new InfluxDBClient(option), influxIdentity, logger, delayTime);

            // Create returns only an initialized operator, and any InitAsync failure is thrown
            // from this call.
            influxOperator.InitAsync(identity).GetAwaiter().GetResult();

            return influxOperator;
        }
    }
}
