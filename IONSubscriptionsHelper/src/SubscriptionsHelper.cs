/*
 * Exports report subscriptions from the RPT_Subscription table to an XML file and imports them
 * back. The constructor builds the data access object from the ION_Network connection string, and
 * every query runs through it. The export methods take each row's SubscriptionID, load the full
 * subscription through the subscriptions factory and, in the extended forms, pair it with its
 * schedule start time as ticks, then serialize the list to FileName. The import deserializes that
 * list and restores each start time. It then loads the current subscriptions and either the
 * scheduler task table or the SQL Agent job table, and ManageSubscriptions decides for each
 * subscription whether to save, replace or update it. CreateSubscriptionJob separately registers
 * SQL Agent schedules for subscriptions that have no job yet.
 */
namespace IONSubscriptionsHelper
{
    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Smo;
    using Microsoft.SqlServer.Management.Smo.Agent;
    using ValreNex.Data.Access;
    using ValreNex.Scheduling;
    using ValreNex.Subscriptions;
    using ValreNex.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Serialization;

    /// <summary>
    /// This Class Is Used Export/Import Subscriptions.
    /// </summary>
    public partial class SubscriptionsHelper
    {
        /// <summary>
        /// The Name Of xml File Into Which Subscriptions Data To Be Serialized.
        /// </summary>
        private string _fileName = Path.Combine(Environment.CurrentDirectory, "IONSubscriptionData.xml");

        /// <summary>
        /// Initializes a new instance of the <see cref="SubscriptionsHelper" /> class.
        /// </summary>
        /// <exception cref="Exception"> Error Message For Missing Connection String.</exception>
        public SubscriptionsHelper()
        {
            // Construction fails when the connection string is missing or empty, so no instance
            // exists without a working dataAccess.
            string connectionString = Configurator.GetConnectionString("ION_Network");
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new Exception("Failed to retrieve the ION_Network connection string");
            }

            this.dataAccess = new EEMDatabaseAccess(connectionString);
        }


        /// <summary>
        /// Each row's ScheduleID text is parsed into a Guid, so a value that is not Guid text makes
        /// the Guid constructor throw a FormatException before anything is written.
        /// </summary>
        public void ExportExtendedSubscriptions()
        {
            SubscriptionsFactory subscriptionFactory = SubscriptionsFactory.GetSubscriptionsFactory();

            var subscriptionData = from rows in this.GetDataTable(SUBSCRIPTION_QUERY).Rows.Cast<DataRow>()
                                   let scheduleId = new Guid(rows["ScheduleID"].ToString())
                                   select new
                                   {
                                       row = rows,
                                       scheduleid = scheduleId
                                   };

            var data = from entry in subscriptionData
                       select new ExtendedSubscriptions()
                       {
                           // The start time is stored as raw ticks, not as a TimeSpan: 08:30
                           // becomes 30,600 seconds × 10,000,000 = 306,000,000,000 ticks.
                           Subscription = subscriptionFactory.GetSubscription(Convert.ToInt32(entry.row["SubscriptionID"])),
                           SubscriptionScheduleTimeSpanTicks = SchedulerFactory.GetSchedulerFactory().Scheduler.GetSubscriptionSchedule(entry.scheduleid).StartTime.Ticks
                       };

            // The query is lazy, so ToList is where every database and scheduler lookup runs, and
            // this happens before the output file is opened.
            var subscriptionsList = data.ToList();

            XmlSerializer serializer = new XmlSerializer(typeof(List<ExtendedSubscriptions>));

            // FileMode.Create truncates or creates the file, so a failure during loading leaves a
            // previous export untouched.
            using (Stream stream = new FileStream(this.FileName, FileMode.Create))
            {
                serializer.Serialize(stream, subscriptionsList);
            }
        }

        /// <summary>
        /// This Method Will Serialize Extended Subscription Exclusively.
        /// </summary>
        /// <returns>Return 0 If Successful, -1 If Scheduler Does Not Exists , If No Subscription Exists Return -2.</returns>
        /// <exception cref="Exception">Error Message.</exception>
        public int ExportExtendedSubscriptionsEx()
        {
            // The status codes are checked in order: the first row with an empty schedule id
            // returns -1 at once, even if earlier rows were collected, and no file is written.
            try
            {
                SubscriptionsFactory subscriptionFactory = SubscriptionsFactory.GetSubscriptionsFactory();
                List<ExtendedSubscriptions> extendedsubscriptionGroup = new List<ExtendedSubscriptions>();

                foreach (DataRow rows in this.GetDataTable(SUBSCRIPTION_QUERY).Rows)
                {
                    Guid schedulerId = new Guid(rows["ScheduleID"].ToString());

                    if (schedulerId == Guid.Empty)
                    {
                        return -1;
                    }

                    ExtendedSubscriptions s = new ExtendedSubscriptions();
                    s.Subscription = subscriptionFactory.GetSubscription(Convert.ToInt32(rows["SubscriptionID"]));
                    // When the scheduler has no schedule for the id, the ticks stay 0, and an
                    // import then gives that subscription a start time of midnight.
                    if (SchedulerFactory.GetSchedulerFactory().Scheduler.GetSubscriptionSchedule(schedulerId) != null)
                    {
                        s.SubscriptionScheduleTimeSpanTicks = SchedulerFactory.GetSchedulerFactory().Scheduler.GetSubscriptionSchedule(schedulerId).StartTime.Ticks;
                    }

                    extendedsubscriptionGroup.Add(s);
                }

                // When the table has no rows, the method returns -2 and leaves any existing file
                // as it is.
                if (extendedsubscriptionGroup.Count > 0)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<ExtendedSubscriptions>));

                    using (Stream stream = new FileStream(this.FileName, FileMode.Create))
                    {
                        serializer.Serialize(stream, extendedsubscriptionGroup);
                    }
                }
                else
                {
                    return -2;
                }
            }
            catch (Exception ex)
            {
                // Only the message is carried into the new exception; the original type and stack
                // trace are not kept.
                throw new Exception(ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// This Method Will Serialize Subscriptions.
        /// </summary>
        public void ExportSubscriptions()
        {
            // Writes bare subscriptions with no start ticks. The root element of the resulting XML
            // differs from that of a List<ExtendedSubscriptions>, so the import methods cannot
            // read this file.
            SubscriptionsFactory subscriptionFactory = SubscriptionsFactory.GetSubscriptionsFactory();

            var data = from rows in this.GetDataTable(SUBSCRIPTION_QUERY).Rows.Cast<DataRow>()
                       select subscriptionFactory.GetSubscription(Convert.ToInt32(rows["SubscriptionID"]));

            var subscriptionsList = data.ToList();

            XmlSerializer serializer = new XmlSerializer(typeof(List<Subscription>));

            using (Stream stream = new FileStream(this.FileName, FileMode.Create))
            {
                serializer.Serialize(stream, subscriptionsList);
            }
        }


        /// <summary>
        /// The import reads and applies the whole file first, and only then picks the comparison
        /// table and changes the database.
        /// </summary>
        public void ImportExtendedSubscriptions(string inputFileName)
        {
            IEnumerable<ExtendedSubscriptions> subscriptionGroup = DeserializeSubscriptions(inputFileName);

            List<Subscription> newSubscriptionList = new List<Subscription>();
            foreach (var item in subscriptionGroup)
            {
                // The saved ticks replace whatever start time was serialized inside the schedule
                // itself.
                item.Subscription.Schedule.StartTime = new TimeSpan(item.SubscriptionScheduleTimeSpanTicks);
                newSubscriptionList.Add(item.Subscription);
            }

            ISubscriptionScheduler subscriptionScheduler = SchedulerFactory.GetSchedulerFactory().Scheduler;

            DataTable dtTasks = null;

            // The scheduler is chosen by runtime type name, so renaming those classes makes the
            // import stop as unsupported.
            switch (subscriptionScheduler.GetType().Name)
            {
                case "SubscriptionScheduler":
                    dtTasks = this.GetDataTable(TASKS_QUERY);
                    break;
                case "SqlAgentScheduler":
                    dtTasks = this.GetDataTable(JOBS_QUERY);
                    break;
                // Any other scheduler has no known task table, so the import stops before any
                // change is made.
                default:
                    throw new NotSupportedException(string.Format("Unsupported Scheduler [{0}].", subscriptionScheduler.GetType().Name));
            }

            // The current subscriptions are read after the task table, right before the matching,
            // so both snapshots reflect the state at import time.
            DataTable dtSubscriptions = this.GetDataTable(SUBSCRIPTION_QUERY);
            this.ManageSubscriptions(newSubscriptionList, dtSubscriptions, dtTasks);
        }

        /// <summary>
        /// This Method Will Check For Existence Of Job Into The SQLServer.
        /// </summary>
        /// <param name="scheduleId">scheduleId Of The Subscription.</param>
        /// <returns>Returns True If Subscription Job Exists, Otherwise False.</returns>
        public bool IsJobExisting(string scheduleId)
        {
            // SMO's JobCollection.Contains looks the job up by name, and jobs are named after the
            // schedule id.
            return this.GetSQLJobServer().Jobs.Contains(scheduleId);
        }

        /// <summary>
        /// This Method Provides A JobServer Instance/Object.
        /// </summary>
        /// <returns>JobServer Object.</returns>
        private JobServer GetSQLJobServer()
        {
            // A new SMO Server is built on each call, so the job list reflects the server's
            // current state.
            Server server = new Server(new ServerConnection(this.dataAccess.GetConnection()));
            return server.JobServer;
        }

        /// <summary>
        /// This Method Will Create Jobs If Not Exists.
        /// </summary>
        /// <param name="inputFileName">Input File Name.</param>
        public void CreateSubscriptionJob(string inputFileName)
        {
            // The file is read again on its own, so this can run apart from the import. The start
            // time again comes from the stored ticks rather than from the serialized schedule.
            JobServer jobServer = this.GetSQLJobServer();
            SqlAgentScheduler scheduler = new SqlAgentScheduler();

            IEnumerable<ExtendedSubscriptions> subscriptionGroup = DeserializeSubscriptions(inputFileName);

            foreach (var item in subscriptionGroup)
            {
                ////createing subscription in schedule schema
                SubscriptionSchedule subscriptionSchedule = new SubscriptionSchedule(item.Subscription.Schedule.ScheduleId)
                {
                    ScheduleId = item.Subscription.Schedule.ScheduleId,
                    Frequency = item.Subscription.Schedule.Frequency,
                    Day = item.Subscription.Schedule.Day,
                    StartTime = new TimeSpan(item.SubscriptionScheduleTimeSpanTicks),
                    CalendarDayString = item.Subscription.Schedule.CalendarDayString,
                    Hourly = item.Subscription.Schedule.Hourly,
                    MonthlyRelativeFrequency = item.Subscription.Schedule.MonthlyRelativeFrequency,
                };

                // The schedule is saved only when no job with that name exists, so running this
                // again creates no duplicates.
                if (!jobServer.Jobs.Contains(subscriptionSchedule.ScheduleId.ToString()))
                {
                    scheduler.SaveSubscriptionSchedule(subscriptionSchedule, item.Subscription.SubscriptionId);
                }
            }
        }


        /// <summary>
        /// Matching uses the schedule id on both sides: a subscription row has it in ScheduleID,
        /// and a task or job carries it as its name. With a subscription row but no task, the
        /// subscription is deleted by its id and saved again. With a task but no subscription, the
        /// orphan schedule is deleted before saving. With neither, the subscription is only saved.
        /// With both, it is updated.
        /// </summary>
        private void ManageSubscriptions(IEnumerable<Subscription> newSubscriptionList, DataTable dtSubscriptions, DataTable dtTasksOrJobs)
        {
            SubscriptionsFactory subscriptionsFactory = SubscriptionsFactory.GetSubscriptionsFactory();

            foreach (Subscription item in newSubscriptionList)
            {
                // The Guid is quoted inside the DataTable.Select filter, so it is compared as text
                // against the column.
                DataRow[] subscriptionRows = dtSubscriptions.Select(string.Format("ScheduleID='{0}'", item.Schedule.ScheduleId));
                DataRow[] taskRows = dtTasksOrJobs.Select(string.Format("name='{0}'", item.Schedule.ScheduleId));

                if (subscriptionRows.Length != 0 && taskRows.Length == 0)
                {
                    //Delete
                    this.DeleteSubscription(item.SubscriptionId);
                    //Jut Add
                    subscriptionsFactory.SaveSubscription(item);
                }
                else if (subscriptionRows.Length == 0 && taskRows.Length != 0)
                {
                    SubscriptionsFactory.DeleteSubscriptionSchedule(item.Schedule.ScheduleId);
                    subscriptionsFactory.SaveSubscription(item);
                }
                else if (subscriptionRows.Length == 0 && taskRows.Length == 0)
                {
                    subscriptionsFactory.SaveSubscription(item);
                }
                else if (subscriptionRows.Length != 0 && taskRows.Length != 0)
                {
                    subscriptionsFactory.UpdatedSubscription(item);
                }
            }
        }


        /// <summary>
        /// Gets Or Sets Export Subscriptions File Name.
        /// </summary>
        public string FileName
        {
            // The default is IONSubscriptionData.xml in the current directory at the time of
            // construction.
            get
            {
                return this._fileName;
            }

            // No check is made here; IsFileNameValid is a separate call.
            set
            {
                this._fileName = value;
            }
        }


        /// <summary>
        /// This Method Check If File Name Is Valid Or Not.
        /// </summary>
        /// <param name="fileName">File Name.</param>
        /// <returns>True If Valid, Otherwise False.</returns>
        public bool IsFileNameValid(string fileName)
        {
            // Accepts only rooted paths that start with a drive letter and colon or with a
            // backslash. For example, "C:\Data\subs.xml" and "C:\" match, while "subs.xml" and a
            // bare "C:" do not. Each segment after a backslash must not start with another
            // backslash and may not contain / : * ? < > " or |.
            Regex reg = new Regex(@"^(([a-zA-Z]\:)|(\\))(\\{1}|((\\{1})[^\\]([^/:*?<>""|]*))+)$");
            return reg.IsMatch(fileName);
        }
    }
}
