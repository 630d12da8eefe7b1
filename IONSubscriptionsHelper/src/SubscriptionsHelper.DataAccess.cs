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
    using System.Xml.Serialization;

    /// <summary>
    /// This Class Is Used Export/Import Subscriptions.
    /// </summary>
    public partial class SubscriptionsHelper
    {
        /// <summary>
        /// This Method Will Get Data Set Based On WhereClause
        /// </summary>
        /// <param name="query">the queryString.</param>
        /// <returns>DataTable.</returns>
        private DataTable GetDataTable(string query)
        {
            DataSet dataSet;
            // The connection is disposed after Fill, and the returned table stays usable without
            // it.
            using (SqlConnection connection = this.dataAccess.GetOpenConnection())
            {
                    SqlDataAdapter adapter = new SqlDataAdapter(query, connection);
                    dataSet = new DataSet();
                    adapter.Fill(dataSet);
            }

            // Only the first result set is returned. A query that returns no result set makes
            // Tables[0] throw.
            return dataSet.Tables[0];
        }

        /// <summary>
        /// This Method Will Delete Subscription Job from schedule.
        /// </summary>
        /// <param name="subscriptionId">Subscription id.</param>
        private void DeleteSubscription(int subscriptionId)
        {
            SqlTransaction transaction;
            using (SqlConnection connection = this.dataAccess.GetOpenConnection(out transaction))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    try
                    {
                        // The ID is formatted into the SQL text. Because it is an int, only digits
                        // and a sign can appear.
                        command.CommandText = string.Format(DELETESUBSCRIPTION_QUERY, subscriptionId);
                        command.Connection = connection;
                        command.Transaction = transaction;

                        command.ExecuteNonQuery();
                        // The commit only makes the delete permanent. Any failure rolls back, then
                        // rethrows the original exception.
                        command.Transaction.Commit();
                    }
                    catch (Exception)
                    {
                        command.Transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// This Method Will Deseriliaze Data.
        /// </summary>
        /// <param name="inputFileName">Input Data File Name.</param>
        /// <returns>Deserialize List of Extended Subscription Data.</returns>
        private static IEnumerable<ExtendedSubscriptions> DeserializeSubscriptions(string inputFileName)
        {
            IEnumerable<ExtendedSubscriptions> subscriptionGroup;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<ExtendedSubscriptions>));
                using (StreamReader streamReader = new StreamReader(inputFileName))
                {
                    subscriptionGroup = (List<ExtendedSubscriptions>)serializer.Deserialize(streamReader);
                }
            }
            catch (Exception)
            {
                // Every failure, including a missing file, is reported with this one message, and
                // the cause is discarded.
                throw new Exception("Unable to De-serialize Subscriptions Data.");
            }

            return subscriptionGroup;
        }
        /// <summary>
        /// This Method Will Return Start Time from  Data Tables.
        /// </summary>
        /// <param name="dtTasks">Tasks Data Table.</param>
        /// <param name="dtJobs">Job Data Table.</param>
        /// <param name="scheduler">Subscription Scheduler.</param>
        /// <param name="fieldName">ScheduleId.</param>
        /// <returns>TimeSpan.</returns>
        private TimeSpan GetTimeSpan(DataTable dtTasks, DataTable dtJobs, ISubscriptionScheduler scheduler, string fieldName)
        {
            string columnname;

            // Always returns a zero TimeSpan. The chosen column name is never read.
            TimeSpan ts = new TimeSpan();
            switch (scheduler.GetType().Name)
            {
                case "SubscriptionScheduler":
                    columnname = "StartDate";
                    break;

                case "SQLAgentScheduler":
                    columnname = "date_created";
                    break;
                default:
                    break;
            }

            return ts;
        }
    }
}
