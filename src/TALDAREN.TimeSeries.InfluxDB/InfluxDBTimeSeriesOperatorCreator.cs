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
            var q = HttpUtility.ParseQueryString(new Uri(connectionString).Query);
            this.userName = q.Get("userName");
            this.password = q.Get("password");
        }

        private bool HasUserInfo => !string.IsNullOrEmpty(this.userName) || !string.IsNullOrEmpty(this.password);

        public string ConnectionString { get; }

        public ILoggerFactory LoggerFactory { get; }

        public ITimeSeriesOperator Create(ITimeSeriesIdentity identity)
        {
            var timeout = TimeSpan.FromSeconds(1);
            var influxIdentity = (InfluxDBIdentity)identity;
            var l = LoggerFactory.CreateLogger<InfluxDBTimeSeriesOperator>();
            var option = new InfluxDBClientOptions(this.ConnectionString) { Timeout = TimeSpan.FromMinutes(5) };
            if (this.HasUserInfo)
            {
                option.Username = this.userName;
                option.Password = this.password;
            }
            var operater = new InfluxDBTimeSeriesOperator(new InfluxDBClient(option), influxIdentity, l, timeout);

            operater.InitAsync(identity).GetAwaiter().GetResult();

            return operater;
        }
    }
}
