// Stand-in for the host product's ValreNex libraries: no part of the product. Only the members
// that IONSubscriptionsHelper calls, doing their work through SQL on the ION_Network connection.
namespace ValreNex.Utilities
{
    using System.Configuration;

    /// <summary>
    /// Reads the program's settings.
    /// </summary>
    public static class Configurator
    {
        /// <summary>
        /// Gets the named entry of the program's .config connectionStrings, or null.
        /// </summary>
        public static string GetConnectionString(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            return settings == null ? null : settings.ConnectionString;
        }
    }
}

namespace ValreNex.Data.Access
{
    using System;
    using System.Data.SqlClient;
    using ValreNex.Utilities;

    /// <summary>
    /// Hands out connections to one database.
    /// </summary>
    public class EEMDatabaseAccess
    {
        private readonly string connectionString;

        /// <summary>
        /// Initializes a new instance of the <see cref="EEMDatabaseAccess" /> class.
        /// </summary>
        public EEMDatabaseAccess(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Gets a connection that is not opened yet.
        /// </summary>
        public SqlConnection GetConnection()
        {
            return new SqlConnection(this.connectionString);
        }

        /// <summary>
        /// Gets an opened connection.
        /// </summary>
        public SqlConnection GetOpenConnection()
        {
            SqlConnection connection = this.GetConnection();
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Gets an opened connection with a transaction begun on it.
        /// </summary>
        public SqlConnection GetOpenConnection(out SqlTransaction transaction)
        {
            SqlConnection connection = this.GetOpenConnection();
            transaction = connection.BeginTransaction();
            return connection;
        }
    }

    /// <summary>
    /// The stand-in's SQL on the ION_Network connection, its values passed as @p0, @p1 and so on.
    /// </summary>
    internal static class StandInSql
    {
        /// <summary>
        /// Runs the statements in one transaction.
        /// </summary>
        internal static void Execute(string sql, params object[] values)
        {
            SqlTransaction transaction;
            using (SqlConnection connection = Access().GetOpenConnection(out transaction))
            using (SqlCommand command = Command(sql, connection, values))
            {
                command.Transaction = transaction;
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }

        /// <summary>
        /// Reads the first row, or gives null where there is none.
        /// </summary>
        internal static T Read<T>(string sql, Func<SqlDataReader, T> read, params object[] values) where T : class
        {
            using (SqlConnection connection = Access().GetOpenConnection())
            using (SqlCommand command = Command(sql, connection, values))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                return reader.Read() ? read(reader) : null;
            }
        }

        private static EEMDatabaseAccess Access()
        {
            return new EEMDatabaseAccess(Configurator.GetConnectionString("ION_Network"));
        }

        private static SqlCommand Command(string sql, SqlConnection connection, object[] values)
        {
            SqlCommand command = new SqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }

            return command;
        }
    }
}

namespace ValreNex.Scheduling
{
    using System;
    using ValreNex.Data.Access;

    /// <summary>
    /// When and how often a subscription runs.
    /// </summary>
    public class SubscriptionSchedule
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SubscriptionSchedule" /> class.
        /// </summary>
        public SubscriptionSchedule()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubscriptionSchedule" /> class.
        /// </summary>
        public SubscriptionSchedule(Guid scheduleId)
        {
            this.ScheduleId = scheduleId;
        }

        /// <summary>Gets or sets the schedule's id, which names its job.</summary>
        public Guid ScheduleId { get; set; }

        /// <summary>Gets or sets the frequency.</summary>
        public int Frequency { get; set; }

        /// <summary>Gets or sets the day.</summary>
        public int Day { get; set; }

        /// <summary>Gets or sets the hourly interval.</summary>
        public int Hourly { get; set; }

        /// <summary>Gets or sets the monthly relative frequency.</summary>
        public int MonthlyRelativeFrequency { get; set; }

        /// <summary>Gets or sets the start time.</summary>
        public TimeSpan StartTime { get; set; }

        /// <summary>Gets or sets the calendar days.</summary>
        public string CalendarDayString { get; set; }
    }

    /// <summary>
    /// Keeps subscription schedules.
    /// </summary>
    public interface ISubscriptionScheduler
    {
        /// <summary>
        /// Gets the schedule of this id, or null where there is none.
        /// </summary>
        SubscriptionSchedule GetSubscriptionSchedule(Guid scheduleId);
    }

    /// <summary>
    /// Gives the scheduler in use.
    /// </summary>
    public class SchedulerFactory
    {
        /// <summary>
        /// Gets the factory.
        /// </summary>
        public static SchedulerFactory GetSchedulerFactory()
        {
            return new SchedulerFactory();
        }

        /// <summary>
        /// Gets the scheduler in use: the SQL Agent.
        /// </summary>
        public ISubscriptionScheduler Scheduler { get; } = new SqlAgentScheduler();
    }

    /// <summary>
    /// Schedules subscriptions as SQL Agent jobs, each named by its schedule id, with a row in
    /// msdb..sysschedules of the same name.
    /// </summary>
    public class SqlAgentScheduler : ISubscriptionScheduler
    {
        /// <inheritdoc />
        public SubscriptionSchedule GetSubscriptionSchedule(Guid scheduleId)
        {
            return StandInSql.Read(
                "select Frequency, Day, Hourly, MonthlyRelativeFrequency, StartTime, CalendarDayString from msdb..sysschedules where name = @p0",
                reader => new SubscriptionSchedule(scheduleId)
                {
                    Frequency = Convert.ToInt32(reader[0]),
                    Day = Convert.ToInt32(reader[1]),
                    Hourly = Convert.ToInt32(reader[2]),
                    MonthlyRelativeFrequency = Convert.ToInt32(reader[3]),
                    StartTime = new TimeSpan(Convert.ToInt64(reader[4])),
                    CalendarDayString = reader.IsDBNull(5) ? null : reader.GetString(5),
                },
                scheduleId.ToString());
        }

        /// <summary>
        /// Creates the schedule's job where it is missing, and replaces its schedule row.
        /// The job step that would run the subscription is not kept.
        /// </summary>
        public void SaveSubscriptionSchedule(SubscriptionSchedule schedule, int subscriptionId)
        {
            StandInSql.Execute(
                "insert into msdb..sysjobs (job_id, name) select @p1, @p0 where not exists (select 1 from msdb..sysjobs where name = @p0); "
                + "delete from msdb..sysschedules where name = @p0; "
                + "insert into msdb..sysschedules (name, Frequency, Day, Hourly, MonthlyRelativeFrequency, StartTime, CalendarDayString) values (@p0, @p2, @p3, @p4, @p5, @p6, @p7)",
                schedule.ScheduleId.ToString(),
                Guid.NewGuid().ToString(),
                schedule.Frequency,
                schedule.Day,
                schedule.Hourly,
                schedule.MonthlyRelativeFrequency,
                schedule.StartTime.Ticks,
                schedule.CalendarDayString);
        }

        /// <summary>
        /// Deletes the schedule's job and its schedule row.
        /// </summary>
        internal void DeleteSubscriptionSchedule(Guid scheduleId)
        {
            StandInSql.Execute("delete from msdb..sysjobs where name = @p0; delete from msdb..sysschedules where name = @p0", scheduleId.ToString());
        }
    }
}

namespace ValreNex.Subscriptions
{
    using System;
    using ValreNex.Data.Access;
    using ValreNex.Scheduling;

    /// <summary>
    /// A report subscription and its schedule.
    /// </summary>
    public class Subscription
    {
        /// <summary>Gets or sets the subscription's id.</summary>
        public int SubscriptionId { get; set; }

        /// <summary>Gets or sets the schedule.</summary>
        public SubscriptionSchedule Schedule { get; set; }
    }

    /// <summary>
    /// Reads and writes subscriptions in dbo.RPT_Subscription, and their schedules through the
    /// scheduler.
    /// </summary>
    public class SubscriptionsFactory
    {
        private readonly SqlAgentScheduler scheduler = new SqlAgentScheduler();

        /// <summary>
        /// Gets the factory.
        /// </summary>
        public static SubscriptionsFactory GetSubscriptionsFactory()
        {
            return new SubscriptionsFactory();
        }

        /// <summary>
        /// Deletes a schedule's job and its schedule.
        /// </summary>
        public static void DeleteSubscriptionSchedule(Guid scheduleId)
        {
            new SqlAgentScheduler().DeleteSubscriptionSchedule(scheduleId);
        }

        /// <summary>
        /// Gets the subscription of this id with its schedule (only its id where the scheduler has
        /// none), or null where there is no such row.
        /// </summary>
        public Subscription GetSubscription(int subscriptionId)
        {
            string scheduleId = StandInSql.Read("select ScheduleID from dbo.RPT_Subscription where SubscriptionID = @p0", reader => reader.GetString(0), subscriptionId);
            if (scheduleId == null)
            {
                return null;
            }

            Guid id = new Guid(scheduleId);
            return new Subscription { SubscriptionId = subscriptionId, Schedule = this.scheduler.GetSubscriptionSchedule(id) ?? new SubscriptionSchedule(id) };
        }

        /// <summary>
        /// Adds the subscription's row, and saves its schedule.
        /// </summary>
        public void SaveSubscription(Subscription subscription)
        {
            StandInSql.Execute("insert into dbo.RPT_Subscription (SubscriptionID, ScheduleID) values (@p0, @p1)", subscription.SubscriptionId, subscription.Schedule.ScheduleId.ToString());
            this.scheduler.SaveSubscriptionSchedule(subscription.Schedule, subscription.SubscriptionId);
        }

        /// <summary>
        /// Updates the subscription's row, and saves its schedule.
        /// </summary>
        public void UpdatedSubscription(Subscription subscription)
        {
            StandInSql.Execute("update dbo.RPT_Subscription set ScheduleID = @p1 where SubscriptionID = @p0", subscription.SubscriptionId, subscription.Schedule.ScheduleId.ToString());
            this.scheduler.SaveSubscriptionSchedule(subscription.Schedule, subscription.SubscriptionId);
        }
    }
}
