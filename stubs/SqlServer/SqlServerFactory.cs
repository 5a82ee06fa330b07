// Part of the stand-in for SQL Server: an ADO.NET provider that takes T-SQL as the library sends it,
// translates it with ScriptDom and hands the work on to PostgreSQL through Npgsql.
using System.Data.Common;

namespace SqlServerOnPostgres
{
    /// <summary>Creates the provider's objects, as SqlClientFactory does for SQL Server.</summary>
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        private SqlServerFactory()
        {
        }

        public override DbConnection CreateConnection() => new SqlServerConnection();

        public override DbCommand CreateCommand() => new SqlServerCommand();

        public override DbParameter CreateParameter() => new SqlServerParameter();

        public override DbDataAdapter CreateDataAdapter() => new SqlServerDataAdapter();
    }
}
