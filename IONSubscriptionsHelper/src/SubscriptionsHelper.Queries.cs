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
    using System.Data.SqlClient;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// This Class Is Used Export/Import Subscriptions.
    /// </summary>
    public partial class SubscriptionsHelper
    {
        /// <summary>
        /// The Data Access Object Instance.
        /// </summary>
        private readonly EEMDatabaseAccess dataAccess;

        /// <summary>
        ///  Query String For RPT_Subscription.
        /// </summary>
        private const string SUBSCRIPTION_QUERY = "SELECT SubscriptionID,* FROM dbo.RPT_Subscription";

        /// <summary>
        ///  Query String For Jobs.
        /// </summary>
        private const string JOBS_QUERY = "select * from msdb..sysjobs";

        /// <summary>
        ///  Query String For Tasks.
        /// </summary>
        private const string TASKS_QUERY = "SELECT Schedule.ID, Schedule.SchedulerID, Schedule.RecurDateType, Schedule.RecurDateFreq, Schedule.RecurDateOffset, Schedule.RecurDateDuration, Schedule.RecurDateWeek, Schedule.RecurTimeStart, Schedule.RecurTimeEnd, Schedule.StartDate, Schedule.Enabled, Schedule.State, Schedule.Days, Schedule.Name, Task.ID AS TaskID, Task.Name AS  TaskName , Task.ProgID, Task.Type, Task.Description, Task.Command FROM         Schedule   INNER JOIN ScheduleTaskMap ON Schedule.ID = ScheduleTaskMap.ScheduleID   INNER JOIN Task ON ScheduleTaskMap.TaskID = Task.ID  INNER JOIN Scheduler ON Schedule.SchedulerID = Scheduler.ID AND Scheduler.Name = 'TaskSchedulingService'";

        /// <summary>
        /// The Delete Subscription Query.
        /// </summary>
        private const string DELETESUBSCRIPTION_QUERY = "delete from dbo.RPT_Subscription where SubscriptionID = {0};";
    }
}
