/*
 * Tests Program.Main against a database server started by the class fixture, so all
 * ConversionTests share one server and one connection string. Each test first rebuilds the tables
 * and the BM4_Utc property through Prepare, which also sets the process time zone. It then runs
 * Main and reads results back with ExecuteScalar to check the exit code and the stored dates.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Privobex.BuildMaster.SqlDateConverter
{
	public sealed class SqlServerStandIn : IDisposable
	{
		private readonly string file = Path.GetTempFileName();
		private readonly Process server;

		public SqlServerStandIn()
		{
			var script = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/sqlserver.py");
			// Starts python3 on the script with "0" and the temp file path, redirecting stdout so
			// the next line can read from it.
			this.server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, "0", this.file }, RedirectStandardOutput = true });
			// Blocks until the script prints its first line, which is used as the port after the
			// comma in Data Source.
			this.ConnectionString = "Data Source=127.0.0.1," + this.server.StandardOutput.ReadLine() + ";User ID=sa;Password=any;Pooling=false";
		}

		public string ConnectionString { get; }

		public void Dispose()
		{
			// Kills the process before deleting the temp file it was given.
			this.server.Kill();
			File.Delete(this.file);
		}
	}

	public class UsageTests
	{
		[Fact]
		public void WrongArgumentCountPrintsUsage()
		{
			Assert.Equal(1, Program.Main(new string[0]));
		}
	}

	public class ConversionTests : IClassFixture<SqlServerStandIn>
	{
		private const string BuildDates = "SELECT group_concat(Build_Date) FROM Builds";
		private const string Before = "2012-12-10T10:00:00.000,2012-07-01T10:00:00.000,2013-07-01T10:00:00.000";
		private readonly string connectionString;

		public ConversionTests(SqlServerStandIn server)
		{
			this.connectionString = server.ConnectionString;
		}

		[Theory]
		[InlineData("America/New_York", "2012-12-10T15:00:00.000,2012-07-01T14:00:00.000")]
		[InlineData("Australia/Sydney", "2012-12-09T23:00:00.000,2012-07-01T00:00:00.000")]
		public void ShiftsEveryColumnByTheLocalOffsetOnce(string zone, string after)
		{
			// Under New_York, 2012-12-10 10:00 shifts by +5h to 15:00 and 2012-07-01 shifts by +4h
			// to 14:00, while the 2013-07-01 row after the stored date stays unchanged.
			this.Prepare("0;2013-06-01T00:00:00", zone);

			Assert.Equal(0, Program.Main(new[] { this.connectionString }));
			Assert.Equal(after + ",2013-07-01T10:00:00.000", this.Execute(BuildDates));
			Assert.Equal(after, this.Execute("SELECT Start_Date || ',' || End_Date FROM Executions"));
			Assert.Null(this.Execute("SELECT value FROM ExtendedProperties"));

			// A second run must leave the dates unchanged.
			Assert.Equal(0, Program.Main(new[] { this.connectionString }));
			Assert.Equal(after + ",2013-07-01T10:00:00.000", this.Execute(BuildDates));
		}

		[Fact]
		public void SkipsRangesWhoseOffsetTheDatabaseAlreadyHas()
		{
			this.Prepare("300;2013-06-01T00:00:00");

			Assert.Equal(0, Program.Main(new[] { this.connectionString }));
			// Property offset 300 already matches December, so only the July row moves, by -60
			// minutes to 09:00.
			Assert.Equal("2012-12-10T10:00:00.000,2012-07-01T09:00:00.000,2013-07-01T10:00:00.000", this.Execute(BuildDates));
		}

		[Fact]
		public void RollsBackWhenATableIsMissing()
		{
			this.Prepare("0;2013-06-01T00:00:00");
			this.Execute("DROP TABLE Executions");

			Assert.Equal(-1, Program.Main(new[] { this.connectionString }));
			Assert.Equal(Before, this.Execute(BuildDates));
			Assert.Equal("0;2013-06-01T00:00:00", this.Execute("SELECT value FROM ExtendedProperties"));
		}

		private void Prepare(string utc, string zone = "America/New_York")
		{
			Environment.SetEnvironmentVariable("TZ", zone);
			// Without clearing the cache, TimeZoneInfo.Local could keep the zone from an earlier
			// test.
			TimeZoneInfo.ClearCachedData();
			this.Execute("DROP TABLE IF EXISTS Builds\nDROP TABLE IF EXISTS Executions\nDELETE FROM ExtendedProperties\nCREATE TABLE Builds (Build_Date)\nCREATE TABLE Executions (Start_Date, End_Date)\nINSERT INTO Builds VALUES ('" + Before.Replace(",", "'), ('") + "')\nINSERT INTO Executions VALUES ('2012-12-10T10:00:00.000', '2012-07-01T10:00:00.000')\nINSERT INTO ExtendedProperties VALUES ('BM4_Utc', '" + utc + "')");
		}

		private object Execute(string sql)
		{
			using (var conn = new SqlConnection(this.connectionString))
			using (var cmd = new SqlCommand(sql, conn))
			{
				conn.Open();
				return cmd.ExecuteScalar();
			}
		}
	}
}
