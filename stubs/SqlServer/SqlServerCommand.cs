// Part of the stand-in for SQL Server: an ADO.NET provider that takes T-SQL as the library sends it,
// translates it with ScriptDom and hands the work on to PostgreSQL through Npgsql.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// A T-SQL batch (or a stored procedure name). Each execution runs the batch's statements in order
    /// on the connection's PostgreSQL session and the command's transaction, and keeps the result sets
    /// in order.
    /// </summary>
    public sealed class SqlServerCommand : DbCommand
    {
        private readonly SqlServerParameterCollection parameters = new SqlServerParameterCollection();
        private SqlServerConnection connection;
        private SqlServerTransaction transaction;

        public override string CommandText { get; set; } = "";

        public override int CommandTimeout { get; set; } = 30;

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get => connection;
            set => connection = (SqlServerConnection)value;
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set => transaction = (SqlServerTransaction)value;
        }

        protected override DbParameterCollection DbParameterCollection => parameters;

        internal SqlServerParameterCollection TypedParameters => parameters;

        /// <summary>
        /// Cancel does nothing in this stub, unlike SqlClient, which asks the server to stop the
        /// running command.
        /// </summary>
        public override void Cancel()
        {
        }

        /// <summary>
        /// Prepare does nothing in this stub, unlike SqlClient, which prepares the statement on the
        /// server.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter() => new SqlServerParameter();

        public override int ExecuteNonQuery() => Execute().RowsAffected;

        public override object ExecuteScalar()
        {
            DataTable first = Execute().Tables.FirstOrDefault();
            return first != null && first.Rows.Count > 0 && first.Columns.Count > 0 ? first.Rows[0][0] : null;
        }

        /// <summary>
        /// The reader is filled from fully buffered tables. With CloseConnection the connection is
        /// closed before the reader is returned, whereas SqlClient closes it when the reader is
        /// closed. Other behaviour flags, such as SingleRow or SchemaOnly, are ignored, while
        /// SqlClient honours them.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            List<DataTable> tables = Execute().Tables;
            if (behavior.HasFlag(CommandBehavior.CloseConnection))
            {
                connection.Close(); // the rows are already read
            }
            return new DataTableReader(tables.Count > 0 ? tables.ToArray() : new[] { new DataTable() });
        }

        /// <summary>Runs the command and returns its result sets (with T-SQL column names) and row count.</summary>
        internal BatchResult Execute()
        {
            if (connection == null)
            {
                throw new InvalidOperationException("The command has no connection.");
            }
            if (connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("The command's connection is not open.");
            }
            SqlServerTransaction tx = transaction != null && !transaction.Completed ? transaction : connection.CurrentTransaction;
            return new Batch(this, connection, tx?.Inner).Run();
        }
    }

    internal sealed class BatchResult
    {
        public List<DataTable> Tables { get; } = new List<DataTable>();
        public int RowsAffected { get; set; } = -1;
    }

    /// <summary>A command parameter; its name may be given with or without the leading '@'.</summary>
    public sealed class SqlServerParameter : DbParameter
    {
        private DbType dbType = DbType.String;
        private object value;

        /// <summary>True once DbType was set; until then the type follows the value, as in SqlClient.</summary>
        internal bool DbTypeSet { get; private set; }

        public override DbType DbType
        {
            get => dbType;
            set
            {
                dbType = value;
                DbTypeSet = true;
            }
        }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; } = "";

        public override int Size { get; set; }

        public override string SourceColumn { get; set; } = "";

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value
        {
            get => value;
            set => this.value = value;
        }

        public override void ResetDbType()
        {
            dbType = DbType.String;
            DbTypeSet = false;
        }

        /// <summary>The name without '@', as the T-SQL text and the PostgreSQL routines know it.</summary>
        internal string BareName => ParameterName.TrimStart('@');
    }

    /// <summary>The command's parameters; look-ups by name ignore case and a leading '@'.</summary>
    public sealed class SqlServerParameterCollection : DbParameterCollection
    {
        private readonly List<SqlServerParameter> items = new List<SqlServerParameter>();

        public override int Count => items.Count;

        public override object SyncRoot => items;

        public override bool IsFixedSize => false;

        public override bool IsReadOnly => false;

        public override bool IsSynchronized => false;

        internal IEnumerable<SqlServerParameter> Items => items;

        public override int Add(object value)
        {
            items.Add((SqlServerParameter)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object v in values)
            {
                Add(v);
            }
        }

        public override void Clear() => items.Clear();

        public override bool Contains(object value) => items.Contains(value as SqlServerParameter);

        public override bool Contains(string value) => IndexOf(value) >= 0;

        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);

        public override IEnumerator GetEnumerator() => items.GetEnumerator();

        public override int IndexOf(object value) => items.IndexOf(value as SqlServerParameter);

        public override int IndexOf(string parameterName)
        {
            string bare = (parameterName ?? "").TrimStart('@');
            return items.FindIndex(p => string.Equals(p.BareName, bare, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) => items.Insert(index, (SqlServerParameter)value);

        public override void Remove(object value) => items.Remove(value as SqlServerParameter);

        public override void RemoveAt(int index) => items.RemoveAt(index);

        public override void RemoveAt(string parameterName) => items.RemoveAt(Find(parameterName));

        protected override DbParameter GetParameter(int index) => items[index];

        protected override DbParameter GetParameter(string parameterName) => items[Find(parameterName)];

        protected override void SetParameter(int index, DbParameter value) => items[index] = (SqlServerParameter)value;

        protected override void SetParameter(string parameterName, DbParameter value) => items[Find(parameterName)] = (SqlServerParameter)value;

        internal SqlServerParameter Lookup(string name)
        {
            int i = IndexOf(name);
            return i >= 0 ? items[i] : null;
        }

        private int Find(string parameterName)
        {
            int i = IndexOf(parameterName);
            if (i < 0)
            {
                throw new IndexOutOfRangeException("No parameter named '" + parameterName + "'.");
            }
            return i;
        }
    }

    /// <summary>Fills a DataSet with the batch's result sets as tables Table, Table1, ...</summary>
    [DesignerCategory("")]
    public sealed class SqlServerDataAdapter : DbDataAdapter
    {
        /// <summary>
        /// Fill needs an open connection and throws otherwise, unlike DbDataAdapter, which opens a
        /// closed connection and closes it again. Table mappings are not applied. If the DataSet
        /// already holds a table named Table, Tables.Add throws instead of merging the rows.
        /// </summary>
        public override int Fill(DataSet dataSet)
        {
            var command = (SqlServerCommand)SelectCommand;
            int rows = 0;
            List<DataTable> tables = command.Execute().Tables;
            for (int i = 0; i < tables.Count; i++)
            {
                tables[i].TableName = i == 0 ? "Table" : "Table" + i;
                dataSet.Tables.Add(tables[i]);
                rows += tables[i].Rows.Count;
            }
            return rows;
        }
    }
}
