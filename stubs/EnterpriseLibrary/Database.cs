// Stands in for Microsoft Enterprise Library Data's Database (not served on NuGet): only the members
// the code calls, written from its callers. Commands run on their own connection and transaction when
// the caller set them; a command without one runs on the newest open connection a Database created on
// this thread (the caller's, whose temp tables it reads), and only when there is none on a connection
// opened for the call.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public abstract class Database
    {
        private readonly DbProviderFactory factory;
        [ThreadStatic]
        private static List<DbConnection> connections;

        protected Database(string connectionString, DbProviderFactory factory)
        {
            ConnectionString = connectionString;
            this.factory = factory;
        }

        public string ConnectionString { get; }

        /// <summary>
        /// Enterprise Library's CreateConnection only creates the connection; recording it in this
        /// thread's list, after dropping connections that are no longer open, is done only by the
        /// stub.
        /// </summary>
        public DbConnection CreateConnection()
        {
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = ConnectionString;
            connections = connections ?? new List<DbConnection>();
            connections.RemoveAll(c => c.State != ConnectionState.Open);
            connections.Add(conn);
            return conn;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            DbCommand cmd = factory.CreateCommand();
            cmd.CommandText = query;
            cmd.CommandType = CommandType.Text;
            return cmd;
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            DbCommand cmd = GetSqlStringCommand(storedProcedureName);
            cmd.CommandType = CommandType.StoredProcedure;
            return cmd;
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            AddParameter(command, name, dbType, 0, ParameterDirection.Input, value);
        }

        public void AddOutParameter(DbCommand command, string name, DbType dbType, int size)
        {
            AddParameter(command, name, dbType, size, ParameterDirection.Output, DBNull.Value);
        }

        public object GetParameterValue(DbCommand command, string name)
        {
            return command.Parameters[ParameterName(name)].Value;
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return ExecuteDataSet(command, null);
        }

        public DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            return Run(command, transaction, () =>
            {
                DbDataAdapter adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = command;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            });
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return ExecuteNonQuery(command, null);
        }

        public int ExecuteNonQuery(DbCommand command, DbTransaction transaction)
        {
            return Run(command, transaction, command.ExecuteNonQuery);
        }

        public object ExecuteScalar(DbCommand command)
        {
            return Run(command, null, command.ExecuteScalar);
        }

        private T Run<T>(DbCommand command, DbTransaction transaction, Func<T> execute)
        {
            if (transaction != null)
            {
                command.Connection = transaction.Connection;
                command.Transaction = transaction;
            }
            if (command.Connection == null)
            {
                command.Connection = connections == null ? null : connections.FindLast(c => c.State == ConnectionState.Open);
            }
            // Enterprise Library opens a connection of its own and assigns it to the command,
            // replacing any connection the caller set; here a command that already has an open
            // connection runs on it as it is.
            if (command.Connection != null && command.Connection.State == ConnectionState.Open)
            {
                return execute();
            }
            DbConnection own = command.Connection ?? CreateConnection();
            command.Connection = own;
            own.Open();
            try
            {
                return execute();
            }
            finally
            {
                own.Close();
                connections?.Remove(own);
            }
        }

        private void AddParameter(DbCommand command, string name, DbType dbType, int size, ParameterDirection direction, object value)
        {
            DbParameter p = command.CreateParameter();
            p.ParameterName = ParameterName(name);
            p.DbType = dbType;
            p.Size = size;
            p.Direction = direction;
            p.Value = value ?? DBNull.Value;
            command.Parameters.Add(p);
        }

        private static string ParameterName(string name)
        {
            return name.StartsWith("@") ? name : "@" + name;
        }
    }
}
