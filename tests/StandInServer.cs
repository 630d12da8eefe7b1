namespace Backend.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;
    using IONSubscriptionsHelper;
    using ValreNex.Scheduling;
    using ValreNex.Subscriptions;
    using Xunit;

    /// <summary>
    /// Starts the SQL Server stand-in on port 1433 over a fresh data folder, and stops it at the end.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process server;

        /// <summary>
        /// Initializes a new instance of the <see cref="StandInServer" /> class.
        /// </summary>
        public StandInServer()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Folder);
            string output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(output));
            string root = Path.GetFullPath(Path.Combine(output, "..", "..", "..", ".."));
            string dll = Path.Combine(root, "stubs", "SqlServer", "bin", configuration, "net10.0", "SqlServer.dll");
            this.server = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" 1433 \"{1}\"", dll, Path.Combine(this.Folder, "data"))) { UseShellExecute = false, RedirectStandardOutput = true });
            if (this.server.StandardOutput.ReadLine() == null)
            {
                throw new InvalidOperationException("The SQL Server stand-in did not start: " + dll);
            }
        }

        /// <summary>
        /// Gets the working folder of the programs that the tests run.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// Empties the subscription, job and schedule tables.
        /// </summary>
        public void Clear()
        {
            this.Execute("delete from dbo.RPT_Subscription; delete from msdb..sysjobs; delete from msdb..sysschedules");
        }

        /// <summary>
        /// Runs SQL on ION_Network, its values as @p0, @p1 and so on, and gives the first value it reads.
        /// </summary>
        public object Execute(string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["ION_Network"].ConnectionString))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }

                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Adds a subscription row, and its job and schedule row where ticks are given.
        /// </summary>
        public void AddSubscription(int subscriptionId, Guid scheduleId, bool row, long? ticks)
        {
            if (row)
            {
                this.Execute("insert into dbo.RPT_Subscription (SubscriptionID, ScheduleID) values (@p0, @p1)", subscriptionId, scheduleId.ToString());
            }

            if (ticks.HasValue)
            {
                this.Execute("insert into msdb..sysjobs (job_id, name) values (@p0, @p0); insert into msdb..sysschedules (name, Frequency, Day, Hourly, MonthlyRelativeFrequency, StartTime) values (@p0, 4, 2, 0, 0, @p1)", scheduleId.ToString(), ticks.Value);
            }
        }

        /// <summary>
        /// Writes an import file of subscriptions, each with a weekly schedule and its ticks.
        /// </summary>
        public string WriteImportFile(string name, params Tuple<int, Guid, long>[] subscriptions)
        {
            List<ExtendedSubscriptions> list = subscriptions.Select(s => new ExtendedSubscriptions
            {
                Subscription = new Subscription { SubscriptionId = s.Item1, Schedule = new SubscriptionSchedule(s.Item2) { Frequency = 4, Day = 2, CalendarDayString = "Mon" } },
                SubscriptionScheduleTimeSpanTicks = s.Item3,
            }).ToList();
            string path = Path.Combine(this.Folder, name);
            using (Stream stream = File.Create(path))
            {
                new XmlSerializer(typeof(List<ExtendedSubscriptions>)).Serialize(stream, list);
            }

            return path;
        }

        /// <summary>
        /// Reads an export file.
        /// </summary>
        public List<T> ReadFile<T>(string name)
        {
            using (Stream stream = File.OpenRead(Path.Combine(this.Folder, name)))
            {
                return (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Runs a built program under Mono in the working folder, with its event log in a folder, and
        /// gives its exit code.
        /// </summary>
        public int Run(string program, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program + ".exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false, WorkingDirectory = this.Folder };
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(this.Folder, "log");
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return (sbyte)process.ExitCode;
            }
        }

        /// <summary>
        /// Gets the text of every event log entry written so far.
        /// </summary>
        public string Log()
        {
            string folder = Path.Combine(this.Folder, "log");
            return Directory.Exists(folder) ? string.Concat(Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : string.Empty;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (!this.server.HasExited)
            {
                this.server.Kill();
                this.server.WaitForExit();
            }

            Directory.Delete(this.Folder, true);
        }
    }

    /// <summary>
    /// The tests that share one stand-in server, and so run one at a time.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StandInServer>
    {
    }
}
