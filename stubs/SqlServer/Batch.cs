// Part of the stand-in for SQL Server: an ADO.NET provider that takes T-SQL as the library sends it,
// translates it with ScriptDom and hands the work on to PostgreSQL through Npgsql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// One execution of a command. It parses the T-SQL, interprets control flow and variables itself
    /// (DECLARE, SET, SELECT @v =, IF, WHILE, BEGIN/END, RETURN, EXEC) and sends every other statement,
    /// translated, to PostgreSQL, one by one on the command's session and transaction.
    /// </summary>
    internal sealed class Batch
    {
        private readonly SqlServerCommand command;
        private readonly SqlServerConnection connection;
        private readonly NpgsqlTransaction transaction;
        private readonly BatchResult result = new BatchResult();
        private readonly Dictionary<string, Variable> variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        private Translator translator;
        private List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
        private int rowCount;

        public Batch(SqlServerCommand command, SqlServerConnection connection, NpgsqlTransaction transaction)
        {
            this.command = command;
            this.connection = connection;
            this.transaction = transaction;
        }

        private sealed class Variable
        {
            public string PgType;
            public object Value = DBNull.Value;
        }

        public BatchResult Run()
        {
            if (command.CommandType == CommandType.StoredProcedure)
            {
                CallStoredProcedure();
                return result;
            }
            var parser = new TSql160Parser(true);
            TSqlFragment script = parser.Parse(new StringReader(command.CommandText), out IList<ParseError> errors);
            if (errors.Count > 0)
            {
                ParseError e = errors[0];
                throw new SqlServerException($"T-SQL syntax error at line {e.Line}, column {e.Column}: {e.Message}\n{command.CommandText}");
            }
            translator = new Translator(script) { Parameter = Placeholder, VariableType = name => Lookup(name).PgType };
            // Each GO-separated batch runs in turn within this one command and shares its
            // variables, and a RETURN skips the remaining batches; SQL Server rejects GO, which
            // only client tools treat as a separator.
            foreach (TSqlBatch batch in ((TSqlScript)script).Batches)
            {
                if (!Execute(batch.Statements))
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>Runs statements in order; false when a RETURN ended the batch.</summary>
        private bool Execute(IEnumerable<TSqlStatement> statements)
        {
            foreach (TSqlStatement s in statements)
            {
                switch (s)
                {
                    case DeclareVariableStatement d:
                        foreach (DeclareVariableElement e in d.Declarations)
                        {
                            var v = new Variable { PgType = translator.PgType(e.DataType, false) };
                            variables[e.VariableName.Value.TrimStart('@')] = v;
                            if (e.Value != null)
                            {
                                v.Value = Scalar(e.Value, v.PgType);
                            }
                        }
                        break;
                    // Only a plain SET @v = expression is handled here; compound forms such as SET
                    // @v += 1 fall through to the default case and throw, while SQL Server accepts
                    // them.
                    case SetVariableStatement set when set.AssignmentKind == AssignmentKind.Equals && set.Expression != null:
                        Variable target = Lookup(set.Variable.Name);
                        target.Value = Scalar(set.Expression, target.PgType);
                        break;
                    case IfStatement i:
                        TSqlStatement branch = Test(i.Predicate) ? i.ThenStatement : i.ElseStatement;
                        if (branch != null && !Execute(new[] { branch }))
                        {
                            return false;
                        }
                        break;
                    case WhileStatement w:
                        // BREAK and CONTINUE are not among the handled statements, so a loop that
                        // uses them throws here, unlike in SQL Server.
                        while (Test(w.Predicate))
                        {
                            if (!Execute(new[] { w.Statement }))
                            {
                                return false;
                            }
                        }
                        break;
                    case BeginEndBlockStatement b:
                        if (!Execute(b.StatementList.Statements))
                        {
                            return false;
                        }
                        break;
                    case ReturnStatement r when r.Expression == null:
                        return false;
                    // Every SET option of this kind, such as NOCOUNT, XACT_ABORT or ANSI_NULLS, is
                    // accepted and has no effect here, whereas SQL Server applies it.
                    case PredicateSetStatement _: // SET NOCOUNT ON and the like
                        break;
                    case ExecuteStatement e:
                        Exec(e);
                        break;
                    case SelectStatement select:
                        Select(select);
                        break;
                    case InsertStatement _:
                    case UpdateStatement _:
                    case DeleteStatement _:
                        Count(NonQuery(s, translator.Emit(s)));
                        break;
                    case CreateTableStatement _:
                    case CreateIndexStatement _:
                    case DropTableStatement _:
                    case TruncateTableStatement _:
                    case AlterTableAddTableElementStatement _:
                        NonQuery(s, translator.Emit(s));
                        break;
                    default:
                        // Statements that SQL Server runs, such as PRINT, RAISERROR, THROW,
                        // TRY/CATCH, BEGIN TRAN or MERGE, stop the whole command with an exception
                        // here.
                        throw new SqlServerException($"T-SQL statement not supported by the PostgreSQL stand-in at line {s.StartLine}, column {s.StartColumn}: {translator.Source(s)}");
                }
            }
            return true;
        }

        private void Count(int rows)
        {
            // Only INSERT, UPDATE, DELETE and SELECT … INTO set the value that @@ROWCOUNT reads; a
            // plain SELECT, SET, DECLARE, IF or EXEC leaves it unchanged (it starts at 0). SQL
            // Server sets it after nearly every statement, for example to the number of rows a
            // SELECT returned.
            rowCount = rows;
            result.RowsAffected = Math.Max(result.RowsAffected, 0) + rows;
        }

        private Variable Lookup(string name) =>
            variables.TryGetValue(name.TrimStart('@'), out Variable v) ? v : throw new SqlServerException($"Must declare the scalar variable \"{name}\".");

        // ---- statements -----------------------------------------------------------------------------

        private void Select(SelectStatement s)
        {
            QuerySpecification first = Translator.Specifications(s.QueryExpression).FirstOrDefault();
            List<SelectSetVariable> assignments = first?.SelectElements.OfType<SelectSetVariable>().ToList() ?? new List<SelectSetVariable>();
            if (assignments.Count == 0)
            {
                if (s.Into != null)
                {
                    Count(NonQuery(s, translator.Emit(s)));
                }
                else
                {
                    result.Tables.Add(Query(s, translator.Emit(s), first?.SelectElements));
                }
                return;
            }
            // SELECT @v = x FROM ...: the last row wins, no row leaves @v as it was; SELECT @v = @v + x
            // adds the aggregate of x over all rows.
            DataTable rows = Query(s, translator.Emit(s), null);
            for (int i = 0; i < assignments.Count; i++)
            {
                Variable v = Lookup(assignments[i].Variable.Name);
                if (translator.AccumulatorPlus(assignments[i]) < 0)
                {
                    if (rows.Rows.Count > 0)
                    {
                        v.Value = rows.Rows[rows.Rows.Count - 1][i];
                    }
                    continue;
                }
                foreach (DataRow row in rows.Rows)
                {
                    // A NULL row value is skipped and @v keeps its running total, while in SQL
                    // Server @v + NULL makes @v NULL (for strings when CONCAT_NULL_YIELDS_NULL is
                    // on, its default).
                    if (row[i] != DBNull.Value && v.Value != DBNull.Value)
                    {
                        v.Value = v.Value is string text ? text + row[i] : Convert.ChangeType(Convert.ToDecimal(v.Value) + Convert.ToDecimal(row[i]), v.Value.GetType());
                    }
                }
            }
        }

        private bool Test(BooleanExpression predicate) =>
            Equals(Scalar(() => "SELECT CASE WHEN " + translator.Emit(predicate) + " THEN 1 ELSE 0 END", predicate), 1);

        private object Scalar(ScalarExpression expression, string pgType) =>
            Scalar(() => "SELECT CAST((" + translator.Emit(expression) + ") AS " + pgType + ")", expression);

        private object Scalar(Func<string> sql, TSqlFragment source)
        {
            DataTable t = Query(source, sql(), null);
            return t.Rows.Count > 0 ? t.Rows[0][0] : DBNull.Value;
        }

        private void Exec(ExecuteStatement e)
        {
            ExecuteSpecification spec = e.ExecuteSpecification;
            // EXEC @rc = proc, EXEC of a string or a variable, and calls through a linked server
            // all throw here, though SQL Server runs them.
            if (spec.Variable != null || spec.LinkedServer != null || !(spec.ExecutableEntity is ExecutableProcedureReference proc) ||
                proc.ProcedureReference?.ProcedureReference == null)
            {
                throw new SqlServerException($"EXEC form not supported by the PostgreSQL stand-in at line {e.StartLine}, column {e.StartColumn}: {translator.Source(e)}");
            }
            var outputs = new List<KeyValuePair<string, Action<object>>>();
            string arguments = string.Join(", ", proc.Parameters.Select(p =>
            {
                string value = translator.Emit(p.ParameterValue);
                if (p.Variable == null)
                {
                    return value;
                }
                string name = p.Variable.Name.TrimStart('@');
                if (p.IsOutput && p.ParameterValue is VariableReference target)
                {
                    outputs.Add(new KeyValuePair<string, Action<object>>(name, v => Lookup(target.Name).Value = v));
                }
                return Translator.Name(name) + " => " + value;
            }));
            Call(e, proc.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value, arguments, outputs);
        }

        /// <summary>A CommandType.StoredProcedure command: named arguments from the command's parameters,
        /// output parameters filled from the row the call returns.</summary>
        private void CallStoredProcedure()
        {
            string name = command.CommandText.Trim().Replace("[", "").Replace("]", "").Split('.').Last();
            var outputs = new List<KeyValuePair<string, Action<object>>>();
            var arguments = new List<string>();
            // A ReturnValue parameter is left untouched, so it never receives the procedure's
            // return code as it would from SQL Server.
            foreach (SqlServerParameter p in command.TypedParameters.Items.Where(p => p.Direction != ParameterDirection.ReturnValue))
            {
                arguments.Add(Translator.Name(p.BareName) + " => " + (p.Direction == ParameterDirection.Output ? "NULL" : Add(ToNpgsql(p, false))));
                if (p.Direction != ParameterDirection.Input)
                {
                    outputs.Add(new KeyValuePair<string, Action<object>>(p.BareName, v => p.Value = v));
                }
            }
            Call(null, name, string.Join(", ", arguments), outputs);
        }

        /// <summary>Calls a PostgreSQL PROCEDURE (CALL; INOUT values come back as one row) or FUNCTION
        /// (SELECT * FROM f(...), whose rows are a result set).</summary>
        private void Call(TSqlFragment source, string name, string arguments, List<KeyValuePair<string, Action<object>>> outputs)
        {
            string routine = Translator.Name(name);
            RoutineInfo info = connection.Routine(name.ToLowerInvariant());
            string sql = info.IsProcedure ? $"CALL {routine}({arguments})" : info.ReturnsVoid ? $"SELECT {routine}({arguments})" : $"SELECT * FROM {routine}({arguments})";
            DataTable rows = Query(source, sql, null);
            // Rows from a PostgreSQL PROCEDURE only fill output parameters and never become a
            // result set, while a SQL Server procedure can return result sets from its SELECTs.
            if (!info.IsProcedure && !info.ReturnsVoid)
            {
                result.Tables.Add(rows);
            }
            if (rows.Rows.Count > 0)
            {
                foreach (KeyValuePair<string, Action<object>> output in outputs)
                {
                    if (rows.Columns.Contains(output.Key))
                    {
                        output.Value(rows.Rows[0][output.Key]);
                    }
                }
            }
        }

        // ---- talking to PostgreSQL ------------------------------------------------------------------

        private int NonQuery(TSqlFragment source, string sql)
        {
            using (NpgsqlBatch pg = Prepare(sql))
            {
                return Run(source, sql, () =>
                {
                    pg.ExecuteNonQuery();
                    return (int)pg.BatchCommands[0].Rows; // rows written, and those of SELECT ... INTO
                });
            }
        }

        /// <summary>Runs a query and materializes its rows, naming the columns as the T-SQL select list does.</summary>
        private DataTable Query(TSqlFragment source, string sql, IList<SelectElement> elements)
        {
            using (NpgsqlBatch pg = Prepare(sql))
            {
                return Run(source, sql, () =>
                {
                    using (NpgsqlDataReader reader = pg.ExecuteReader())
                    {
                        return Load(reader, elements);
                    }
                });
            }
        }

        /// <summary>One PostgreSQL statement; the placeholders emitted while building it are its parameters.</summary>
        private NpgsqlBatch Prepare(string sql)
        {
            var statement = new NpgsqlBatchCommand(sql);
            statement.Parameters.AddRange(parameters.ToArray());
            parameters = new List<NpgsqlParameter>();
            return new NpgsqlBatch(connection.Inner, transaction) { Timeout = command.CommandTimeout, BatchCommands = { statement } };
        }

        private T Run<T>(TSqlFragment source, string sql, Func<T> run)
        {
            try
            {
                return run();
            }
            catch (NpgsqlException e)
            {
                string where = source == null
                    ? $"stored procedure {command.CommandText}"
                    : $"T-SQL line {source.StartLine}, column {source.StartColumn}: {translator.Source(source)}";
                throw new SqlServerException($"{e.Message}\n  at {where}\n  sent to PostgreSQL as: {sql}", e);
            }
        }

        private static DataTable Load(NpgsqlDataReader reader, IList<SelectElement> elements)
        {
            string[] names = ColumnNames(reader, elements);
            var table = new DataTable();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int unnamed = 0;
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Unnamed columns become Column1, Column2...; repeated names Name1, Name2... (as a DataAdapter does).
                string name = names[i];
                if (name == "")
                {
                    do
                    {
                        name = "Column" + ++unnamed;
                    }
                    while (used.Contains(name));
                }
                else if (used.Contains(name))
                {
                    int n = 1;
                    while (used.Contains(name + n))
                    {
                        n++;
                    }
                    name += n;
                }
                used.Add(name);
                table.Columns.Add(name, reader.GetFieldType(i));
            }
            var values = new object[reader.FieldCount];
            while (reader.Read())
            {
                reader.GetValues(values);
                table.Rows.Add(values);
            }
            table.AcceptChanges();
            return table;
        }

        /// <summary>T-SQL names where the select list gives them; PostgreSQL's names for the columns of '*'.</summary>
        private static string[] ColumnNames(NpgsqlDataReader reader, IList<SelectElement> elements)
        {
            var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            if (elements == null)
            {
                return names;
            }
            int star = elements.TakeWhile(e => !(e is SelectStarExpression)).Count();
            for (int i = 0; i < star && i < names.Length; i++)
            {
                names[i] = Translator.OutputName(elements[i]) ?? "";
            }
            int lastStar = elements.Count - 1 - elements.Reverse().TakeWhile(e => !(e is SelectStarExpression)).Count();
            for (int i = elements.Count - 1, j = names.Length - 1; i > lastStar && i >= star && j >= 0; i--, j--)
            {
                names[j] = Translator.OutputName(elements[i]) ?? "";
            }
            return names;
        }

        // ---- parameters -----------------------------------------------------------------------------

        private string Add(NpgsqlParameter p)
        {
            parameters.Add(p);
            return "$" + parameters.Count;
        }

        /// <summary>A placeholder for one use of a variable or command parameter.</summary>
        private string Placeholder(string name, bool asText)
        {
            if (name.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase))
            {
                return Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Integer, Value = rowCount });
            }
            if (variables.TryGetValue(name.TrimStart('@'), out Variable v))
            {
                return Add(new NpgsqlParameter { Value = v.Value ?? DBNull.Value, NpgsqlDbType = VariableDbType(v.PgType) });
            }
            SqlServerParameter p = command.TypedParameters.Lookup(name);
            return p == null ? null : Add(ToNpgsql(p, asText));
        }

        /// <summary>String parameters go untyped, so PostgreSQL infers their type from the context as SQL
        /// Server converts implicitly; other types map to their PostgreSQL counterparts.</summary>
        private static NpgsqlParameter ToNpgsql(SqlServerParameter p, bool asText)
        {
            object value = p.Value ?? DBNull.Value;
            DbType type = p.DbTypeSet ? p.DbType : Infer(value);
            var np = new NpgsqlParameter();
            void Set(NpgsqlDbType t, Func<object> convert)
            {
                np.NpgsqlDbType = t;
                np.Value = value == DBNull.Value ? value : convert();
            }
            switch (type)
            {
                case DbType.AnsiString:
                case DbType.String:
                case DbType.AnsiStringFixedLength:
                case DbType.StringFixedLength:
                case DbType.Xml:
                case DbType.Guid:
                    Set(asText ? NpgsqlDbType.Text : NpgsqlDbType.Unknown, () => value is DateTime d
                        ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
                case DbType.Boolean:
                    Set(NpgsqlDbType.Boolean, () => value is string s ? s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(value));
                    break;
                case DbType.Byte:
                case DbType.Int16:
                    Set(NpgsqlDbType.Smallint, () => Convert.ToInt16(value));
                    break;
                case DbType.SByte:
                case DbType.UInt16:
                case DbType.Int32:
                    Set(NpgsqlDbType.Integer, () => Convert.ToInt32(value));
                    break;
                case DbType.UInt32:
                case DbType.Int64:
                    Set(NpgsqlDbType.Bigint, () => Convert.ToInt64(value));
                    break;
                case DbType.UInt64:
                case DbType.Decimal:
                case DbType.Currency:
                case DbType.VarNumeric:
                    Set(NpgsqlDbType.Numeric, () => Convert.ToDecimal(value));
                    break;
                case DbType.Double:
                    Set(NpgsqlDbType.Double, () => Convert.ToDouble(value));
                    break;
                case DbType.Single:
                    Set(NpgsqlDbType.Real, () => Convert.ToSingle(value));
                    break;
                case DbType.Time when value is TimeSpan:
                    Set(NpgsqlDbType.Time, () => value);
                    break;
                case DbType.Date:
                case DbType.Time: // a DateTime sent as Time stands for a date
                case DbType.DateTime:
                case DbType.DateTime2:
                case DbType.DateTimeOffset:
                    // A DateTimeOffset keeps only its clock time and loses its offset because it
                    // is sent as a timestamp, whereas SQL Server receives it as a datetimeoffset
                    // with the offset kept.
                    Set(type == DbType.Date ? NpgsqlDbType.Date : NpgsqlDbType.Timestamp, () => DateTime.SpecifyKind(
                        value is DateTimeOffset o ? o.DateTime : value is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture) : Convert.ToDateTime(value),
                        DateTimeKind.Unspecified));
                    break;
                case DbType.Binary:
                    Set(NpgsqlDbType.Bytea, () => value);
                    break;
                default:
                    Set(NpgsqlDbType.Unknown, () => Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
            return np;
        }

        private static NpgsqlDbType VariableDbType(string pgType)
        {
            string t = pgType.Split('(')[0];
            switch (t)
            {
                case "integer": return NpgsqlDbType.Integer;
                case "bigint": return NpgsqlDbType.Bigint;
                case "smallint": return NpgsqlDbType.Smallint;
                case "boolean": return NpgsqlDbType.Boolean;
                case "numeric": return NpgsqlDbType.Numeric;
                case "double precision": return NpgsqlDbType.Double;
                case "real": return NpgsqlDbType.Real;
                case "timestamp": return NpgsqlDbType.Timestamp;
                case "date": return NpgsqlDbType.Date;
                case "time": return NpgsqlDbType.Time;
                case "bytea": return NpgsqlDbType.Bytea;
                default: return NpgsqlDbType.Text;
            }
        }

        private static DbType Infer(object value)
        {
            switch (value)
            {
                case int _: return DbType.Int32;
                case long _: return DbType.Int64;
                case short _: return DbType.Int16;
                case byte _: return DbType.Byte;
                case bool _: return DbType.Boolean;
                case decimal _: return DbType.Decimal;
                case double _: return DbType.Double;
                case float _: return DbType.Single;
                case DateTime _: return DbType.DateTime;
                case DateTimeOffset _: return DbType.DateTimeOffset;
                case TimeSpan _: return DbType.Time;
                case byte[] _: return DbType.Binary;
                default: return DbType.String;
            }
        }
    }
}
