// Part of the stand-in for SQL Server: an ADO.NET provider that takes T-SQL as the library sends it,
// translates it with ScriptDom and hands the work on to PostgreSQL through Npgsql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// A connection to the PostgreSQL database named by an Npgsql connection string. Opening it makes
    /// sure the database holds the prelude (SQL Server's built-ins PostgreSQL lacks). Temp tables live
    /// as long as the physical session: Npgsql resets it when the connection goes back to the pool.
    /// </summary>
    public sealed class SqlServerConnection : DbConnection
    {
        private readonly NpgsqlConnection inner = new NpgsqlConnection();
        private readonly Dictionary<string, RoutineInfo> routines = new Dictionary<string, RoutineInfo>(StringComparer.OrdinalIgnoreCase);

        public SqlServerConnection()
        {
        }

        public SqlServerConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal NpgsqlConnection Inner => inner;

        internal SqlServerTransaction CurrentTransaction { get; set; }

        public override string ConnectionString
        {
            get => inner.ConnectionString;
            set => inner.ConnectionString = value;
        }

        public override string Database => inner.Database;

        public override string DataSource => inner.DataSource;

        public override string ServerVersion => inner.ServerVersion;

        public override ConnectionState State => inner.FullState.HasFlag(ConnectionState.Open) ? ConnectionState.Open : ConnectionState.Closed;

        protected override DbProviderFactory DbProviderFactory => SqlServerFactory.Instance;

        public override void Open()
        {
            inner.Open();
            routines.Clear();
            Prelude.Ensure(inner);
        }

        public override void Close()
        {
            CurrentTransaction = null;
            inner.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            inner.ChangeDatabase(databaseName);
            routines.Clear();
            Prelude.Ensure(inner);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (isolationLevel == IsolationLevel.Unspecified)
            {
                isolationLevel = IsolationLevel.ReadCommitted;
            }
            CurrentTransaction = new SqlServerTransaction(this, inner.BeginTransaction(isolationLevel));
            return CurrentTransaction;
        }

        protected override DbCommand CreateDbCommand() => new SqlServerCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>What PostgreSQL holds under a procedure name the T-SQL calls (cached per session).</summary>
        internal RoutineInfo Routine(string name)
        {
            if (!routines.TryGetValue(name, out RoutineInfo info))
            {
                using (var cmd = new NpgsqlCommand(
                    "SELECT p.prokind::text, p.proretset, p.prorettype = 'void'::regtype FROM pg_proc p " +
                    "WHERE p.proname = $1 AND p.pronamespace = 'public'::regnamespace LIMIT 1", inner))
                {
                    cmd.Parameters.Add(new NpgsqlParameter { Value = name });
                    using (NpgsqlDataReader r = cmd.ExecuteReader())
                    {
                        info = r.Read() ? new RoutineInfo(r.GetString(0) == "p", r.GetBoolean(1), r.GetBoolean(2)) : null;
                    }
                }
                if (info == null)
                {
                    throw new SqlServerException("Could not find stored procedure '" + name + "' (no PostgreSQL procedure or function of that name in schema public).");
                }
                routines[name] = info;
            }
            return info;
        }
    }

    internal sealed class RoutineInfo
    {
        public RoutineInfo(bool isProcedure, bool returnsSet, bool returnsVoid)
        {
            IsProcedure = isProcedure;
            ReturnsSet = returnsSet;
            ReturnsVoid = returnsVoid;
        }

        public bool IsProcedure { get; }
        public bool ReturnsSet { get; }
        public bool ReturnsVoid { get; }
    }

    /// <summary>A transaction on the PostgreSQL session; it is no longer usable once committed or rolled back.</summary>
    public sealed class SqlServerTransaction : DbTransaction
    {
        private SqlServerConnection connection;

        internal SqlServerTransaction(SqlServerConnection connection, NpgsqlTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
            IsolationLevel = inner.IsolationLevel;
        }

        internal NpgsqlTransaction Inner { get; }

        internal bool Completed => connection == null;

        public override IsolationLevel IsolationLevel { get; }

        protected override DbConnection DbConnection => connection;

        public override void Commit()
        {
            Inner.Commit();
            Finish();
        }

        public override void Rollback()
        {
            Inner.Rollback();
            Finish();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
                Finish();
            }
            base.Dispose(disposing);
        }

        private void Finish()
        {
            if (connection != null && connection.CurrentTransaction == this)
            {
                connection.CurrentTransaction = null;
            }
            connection = null;
        }
    }

    /// <summary>An error reported for a T-SQL command: what failed, where in the T-SQL, and why.</summary>
    public sealed class SqlServerException : DbException
    {
        public SqlServerException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}
