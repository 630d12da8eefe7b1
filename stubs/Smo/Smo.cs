// Stand-in for SQL Server Management Objects (SMO): no part of the product. Only the members that
// IONSubscriptionsHelper calls, answering from msdb..sysjobs on the connection that it is given.
namespace Microsoft.SqlServer.Management.Common
{
    using System.Data.SqlClient;

    /// <summary>
    /// A connection to a server, over an ADO.NET connection.
    /// </summary>
    public class ServerConnection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerConnection" /> class.
        /// </summary>
        public ServerConnection(SqlConnection sqlConnection)
        {
            this.SqlConnectionObject = sqlConnection;
        }

        /// <summary>
        /// Gets the ADO.NET connection; it is opened when a look-up needs it.
        /// </summary>
        public SqlConnection SqlConnectionObject { get; }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Smo.Agent;

    /// <summary>
    /// A SQL Server instance.
    /// </summary>
    public class Server
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Server" /> class.
        /// </summary>
        public Server(ServerConnection serverConnection)
        {
            this.JobServer = new JobServer(serverConnection);
        }

        /// <summary>
        /// Gets the SQL Agent of this instance.
        /// </summary>
        public JobServer JobServer { get; }
    }
}

namespace Microsoft.SqlServer.Management.Smo.Agent
{
    using System.Data;
    using System.Data.SqlClient;
    using Microsoft.SqlServer.Management.Common;

    /// <summary>
    /// The SQL Agent of a server.
    /// </summary>
    public class JobServer
    {
        internal JobServer(ServerConnection serverConnection)
        {
            this.Jobs = new JobCollection(serverConnection);
        }

        /// <summary>
        /// Gets the Agent's jobs.
        /// </summary>
        public JobCollection Jobs { get; }
    }

    /// <summary>
    /// The jobs of a SQL Agent, looked up by name in msdb..sysjobs.
    /// </summary>
    public class JobCollection
    {
        private readonly ServerConnection serverConnection;

        internal JobCollection(ServerConnection serverConnection)
        {
            this.serverConnection = serverConnection;
        }

        /// <summary>
        /// Tells whether a job of this name exists.
        /// </summary>
        public bool Contains(string name)
        {
            SqlConnection connection = this.serverConnection.SqlConnectionObject;
            bool opened = connection.State == ConnectionState.Closed;
            if (opened)
            {
                connection.Open();
            }

            try
            {
                using (SqlCommand command = new SqlCommand("select count(*) from msdb..sysjobs where name = @name", connection))
                {
                    command.Parameters.AddWithValue("@name", name);
                    return System.Convert.ToInt64(command.ExecuteScalar()) > 0;
                }
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }
        }
    }
}
