// Stands in for Enterprise Library Data's SqlDatabase (not served on NuGet): a Database whose commands go
// to the SQL Server replacement in stubs/SqlServer, which hands them on to PostgreSQL.
using SqlServerOnPostgres;

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase : Database
    {
        public SqlDatabase(string connectionString)
            : base(connectionString, SqlServerFactory.Instance)
        {
        }
    }
}
