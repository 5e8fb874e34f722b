/*
 * Shifts stored timestamps in the columns listed in the embedded Tables.xml by per-period minute
 * offsets taken from this machine's local time zone, then drops the BM4_Utc extended property, all
 * inside one transaction. Main reads that property, whose value is an offset in minutes and a
 * cutoff date split by a semicolon. GetAdjustmentRanges, with GetSpecificTransitionTime resolving
 * each daylight transition to a date, splits every year from 2000 to the current UTC year into
 * offset periods. Main turns those periods into table-variable rows and runs one batch with an
 * UPDATE per column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Data.SqlClient;

namespace Privobex.BuildMaster.SqlDateConverter
{
	public static class Program
	{
		private const string GetExtendedPropertyQuery = "SELECT [value]\r\n  FROM fn_listextendedproperty(default, default, default, default, default, default, default)\r\n WHERE [name] = 'BM4_Utc'";
		private const string DeclareTable = "DECLARE @TimeOffsets AS TABLE\r\n(\r\n\t[Start_Date] DATETIME NOT NULL,\r\n\t[End_Date] DATETIME NOT NULL,\r\n\t[Offset_Minutes] INT NOT NULL\r\n)";
		private const string UpdateQuery = "UPDATE T\r\n   SET T.[{1}] = DATEADD(mi, R.[Offset_Minutes], T.[{1}])\r\n  FROM [{0}] T\r\n       INNER JOIN @TimeOffsets R ON T.[{1}] >= R.[Start_Date] AND T.[{1}] < R.[End_Date]\r\n WHERE T.[{1}] < @CutoffDate";

		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("Usage: {0} [Connection String]", typeof(Program).Assembly.GetName().Name);
				Console.WriteLine(@"Example: {0} ""Data Source=localhost; Initial Catalog=BuildMaster; Integrated Security=True;""", typeof(Program).Assembly.GetName().Name);
				return 1;
			}

			using (var conn = new SqlConnection(args[0]))
			using (var tables = typeof(Program).Assembly.GetManifestResourceStream(typeof(Program).Namespace + ".Tables.xml"))
			{
				conn.Open();
				// Every command below joins this transaction, so any exception rolls back the
				// updates and leaves the property in place.
				var transaction = conn.BeginTransaction();

				try
				{
					string timeZoneInfoBefore;
					using (var cmd = new SqlCommand(GetExtendedPropertyQuery, conn))
					{
						cmd.Transaction = transaction;
						// A missing property gives no row, so ExecuteScalar returns null, which
						// becomes an empty string here.
						timeZoneInfoBefore = (cmd.ExecuteScalar() ?? string.Empty).ToString();
					}

					if (string.IsNullOrEmpty(timeZoneInfoBefore))
					{
						Console.WriteLine("This database has already been adjusted.");
						return 0;
					}

					// The limit of two keeps any further semicolons inside the cutoff part; with
					// no semicolon, reading index 1 throws and the catch returns -1.
					var timeZoneSplit = timeZoneInfoBefore.Split(new[] { ';' }, 2);
					var offsetBefore = int.Parse(timeZoneSplit[0]);

					var updateQueryBuilder = new StringBuilder(DeclareTable);
					updateQueryBuilder.AppendLine();
					updateQueryBuilder.AppendLine();

					foreach (var timeRange in GetAdjustmentRanges(2000, DateTime.UtcNow.Year))
					{
						// Example: stored offset 300 with a range offset of -300 sums to 0 and
						// adds no row; a daylight range at -240 sums to 60 and adds a row of -60,
						// moving those values back an hour.
						if ((int)timeRange.Offset.TotalMinutes + offsetBefore != 0)
						{
							// The culture-independent literal with a 'T' separator is read the
							// same way whatever the server's language or date format setting.
							updateQueryBuilder.AppendFormat("INSERT INTO @TimeOffsets VALUES ('{0:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff}', '{1:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff}', {2})", timeRange.Start, timeRange.End, -((int)timeRange.Offset.TotalMinutes + offsetBefore));
							updateQueryBuilder.AppendLine();
						}
					}

					// Each column element becomes one pair of its parent table's name attribute
					// and its own text, and each pair adds one UPDATE statement.
					var columns = from t in XDocument.Load(tables).Element("tables").Elements("table")
								  from c in t.Elements("column")
								  select new
								  {
									  TableName = (string)c.Parent.Attribute("name"),
									  ColumnName = (string)c
								  };

					var cutoffDate = timeZoneSplit[1];

					foreach (var column in columns)
					{
						updateQueryBuilder.AppendLine();
						updateQueryBuilder.AppendFormat(UpdateQuery, column.TableName, column.ColumnName);
						updateQueryBuilder.AppendLine();
					}

					Console.WriteLine("Adjusting timestamps. This may take a while...");

					using (var cmd = new SqlCommand(updateQueryBuilder.ToString(), conn))
					{
						cmd.Transaction = transaction;
						// The batch may touch many rows, so the timeout is 1000 seconds.
						cmd.CommandTimeout = 1000;
						cmd.Parameters.AddWithValue("@CutoffDate", cutoffDate);
						var rowsAffected = cmd.ExecuteNonQuery();
						Console.WriteLine("{0} rows affected.", rowsAffected);
					}

					// Because the drop shares the transaction, the property only disappears once
					// the updates commit, and later runs then stop at the empty check.
					using (var cmd = new SqlCommand("sp_dropextendedproperty", conn))
					{
						cmd.Transaction = transaction;
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue("@name", "BM4_Utc");

						cmd.ExecuteNonQuery();
					}

					transaction.Commit();
					Console.WriteLine("Adjustment complete.");
					return 0;
				}
				catch (Exception ex)
				{
					transaction.Rollback();
					Console.Error.WriteLine(ex.Message);
					return -1;
				}
			}
		}

		/// <summary>
		/// Ranges are local wall-clock times that run back to back through each year: one
		/// base-offset range when no rule overlaps the year, otherwise three.
		/// </summary>
		private static IEnumerable<AdjustmentRange> GetAdjustmentRanges(int fromYear, int toYear)
		{
			var local = TimeZoneInfo.Local;
			var rules = local.GetAdjustmentRules();

			for (int year = fromYear; year <= toYear; year++)
			{
				var yearStart = new DateTime(year, 1, 1, 0, 0, 0);
				var yearRules = rules.Where(r => r.DateStart < yearStart.AddYears(1) && r.DateEnd > yearStart);
				var rule = yearRules.FirstOrDefault();
				if (rule == null)
				{
					yield return new AdjustmentRange
					{
						Start = yearStart,
						End = yearStart.AddYears(1),
						Offset = local.BaseUtcOffset
					};
				}
				else
				{
					// When two rules overlap a year, the start comes from the last and the end
					// from the first.
					var dstStart = GetSpecificTransitionTime(yearRules.Last().DaylightTransitionStart, year);
					var dstEnd = GetSpecificTransitionTime(rule.DaylightTransitionEnd, year);
					var daylight = rule.DaylightDelta;
					var standard = TimeSpan.Zero;
					// Southern example: a daylight start in October and end in April swap, so
					// January to April and October onward get the daylight delta.
					if (dstStart > dstEnd) // daylight time over the new year
						(dstStart, dstEnd, daylight, standard) = (dstEnd, dstStart, standard, daylight);

					yield return new AdjustmentRange
					{
						Start = yearStart,
						End = dstStart,
						Offset = local.BaseUtcOffset + standard
					};

					yield return new AdjustmentRange
					{
						Start = dstStart,
						End = dstEnd,
						Offset = local.BaseUtcOffset + daylight
					};

					yield return new AdjustmentRange
					{
						Start = dstEnd,
						End = yearStart.AddYears(1),
						Offset = local.BaseUtcOffset + standard
					};
				}
			}
		}

		private static DateTime GetSpecificTransitionTime(TimeZoneInfo.TransitionTime time, int year)
		{
			if (time.IsFixedDateRule)
				return new DateTime(year, time.Month, time.Day, time.TimeOfDay.Hour, time.TimeOfDay.Minute, time.TimeOfDay.Second);

			var cal = System.Globalization.CultureInfo.CurrentCulture.Calendar;

			// Week 1 starts on day 1 and week 2 on day 8; for a Sunday in week 2 of a March
			// beginning on Friday (5), day = 8 + (7 - 5 + 0) = 10.
			int weekOffset = time.Week * 7 - 6;
			int firstDayOfWeekInMonth = (int)cal.GetDayOfWeek(new DateTime(year, time.Month, 1));
			int requestedDayOfWeek = (int)time.DayOfWeek;

			int day;

			if (firstDayOfWeekInMonth <= requestedDayOfWeek)
				day = weekOffset + (requestedDayOfWeek - firstDayOfWeekInMonth);
			else
				day = weekOffset + (7 - firstDayOfWeekInMonth + requestedDayOfWeek);

			// Week 5 means the last such weekday: October 2024 starts Tuesday, giving 34, so this
			// steps back to 27.
			if (day > cal.GetDaysInMonth(year, time.Month))
				day -= 7;

			return new DateTime(year, time.Month, day, time.TimeOfDay.Hour, time.TimeOfDay.Minute, time.TimeOfDay.Second);
		}

		/// <summary>
		/// Start is inclusive and End exclusive, matching the join in UpdateQuery.
		/// </summary>
		private struct AdjustmentRange
		{
			public DateTime Start;
			public DateTime End;
			public TimeSpan Offset;
		}
	}
}
