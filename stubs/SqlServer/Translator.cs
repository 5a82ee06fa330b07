// Part of the stand-in for SQL Server: an ADO.NET provider that takes T-SQL as the library sends it,
// translates it with ScriptDom and hands the work on to PostgreSQL through Npgsql.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// Writes PostgreSQL text for fragments of one parsed T-SQL script. It copies the script's tokens and
    /// substitutes rewritten text for the fragments PostgreSQL does not accept as written. Rewrites are
    /// registered once by visiting the script; variables and parameters are resolved while emitting,
    /// through <see cref="Parameter"/>, so every use becomes a PostgreSQL parameter.
    /// </summary>
    internal sealed class Translator : TSqlFragmentVisitor
    {
        // PostgreSQL's reserved and type/function-name keywords (catcode R and T of pg_get_keywords()):
        // names spelled like these are written quoted.
        private static readonly HashSet<string> Reserved = new HashSet<string>((
            "all analyse analyze and any array as asc asymmetric authorization binary both case cast check collate " +
            "collation column concurrently constraint create cross current_catalog current_date current_role " +
            "current_schema current_time current_timestamp current_user default deferrable desc distinct do else end " +
            "except false fetch for foreign freeze from full grant group having ilike in initially inner intersect " +
            "into is isnull join lateral leading left like limit localtime localtimestamp natural not notnull null " +
            "offset on only or order outer overlaps placing primary references returning right select session_user " +
            "similar some symmetric table tablesample then to trailing true union unique user using variadic verbose " +
            "when where window with").Split(' '));

        private static readonly Dictionary<int, string> DateStyles = new Dictionary<int, string>
        {
            [20] = "YYYY-MM-DD HH24:MI:SS", [120] = "YYYY-MM-DD HH24:MI:SS",
            [21] = "YYYY-MM-DD HH24:MI:SS.MS", [121] = "YYYY-MM-DD HH24:MI:SS.MS",
            [23] = "YYYY-MM-DD", [112] = "YYYYMMDD", [111] = "YYYY/MM/DD", [102] = "YYYY.MM.DD",
            [8] = "HH24:MI:SS", [108] = "HH24:MI:SS", [126] = "YYYY-MM-DD\"T\"HH24:MI:SS.MS",
        };

        private readonly IList<TSqlParserToken> tokens;
        private readonly Dictionary<int, List<Rewrite>> byStart = new Dictionary<int, List<Rewrite>>();
        private readonly Dictionary<TSqlFragment, Rewrite> byFragment = new Dictionary<TSqlFragment, Rewrite>();
        private readonly HashSet<Rewrite> active = new HashSet<Rewrite>();
        private readonly HashSet<VariableReference> textVariables = new HashSet<VariableReference>();
        private int order;

        public Translator(TSqlFragment script)
        {
            tokens = script.ScriptTokenStream;
            script.Accept(this);
        }

        /// <summary>Turns a variable or parameter name (with '@') into a PostgreSQL placeholder (null when
        /// there is none); the flag asks for a text placeholder where PostgreSQL could not infer a type.</summary>
        public Func<string, bool, string> Parameter { get; set; }

        /// <summary>The PostgreSQL type of a declared variable (name with '@').</summary>
        public Func<string, string> VariableType { get; set; }

        private sealed class Rewrite
        {
            public int First, Last, Order;
            public Func<string> Render;
        }

        // ---- emitting -------------------------------------------------------------------------------

        public string Emit(TSqlFragment f)
        {
            if (f == null)
            {
                return "";
            }
            return byFragment.TryGetValue(f, out Rewrite r) && !active.Contains(r) ? Render(r) : EmitRange(f.FirstTokenIndex, f.LastTokenIndex);
        }

        public string EmitRange(int first, int last)
        {
            var sb = new StringBuilder();
            for (int i = first; i <= last;)
            {
                Rewrite r = null;
                if (byStart.TryGetValue(i, out List<Rewrite> list))
                {
                    foreach (Rewrite c in list)
                    {
                        if (c.Last <= last && !active.Contains(c) && (r == null || c.Last > r.Last || (c.Last == r.Last && c.Order < r.Order)))
                        {
                            r = c;
                        }
                    }
                }
                if (r != null)
                {
                    Append(sb, Render(r));
                    i = r.Last + 1;
                }
                else
                {
                    Append(sb, TokenText(tokens[i]));
                    i++;
                }
            }
            return sb.ToString();
        }

        private string Render(Rewrite r)
        {
            active.Add(r);
            try
            {
                return r.Render();
            }
            finally
            {
                active.Remove(r);
            }
        }

        /// <summary>Appends a piece, keeping a blank between two words that would otherwise run together.</summary>
        private static void Append(StringBuilder sb, string piece)
        {
            if (piece.Length > 0 && sb.Length > 0 && (Both(sb[sb.Length - 1], piece[0], IsWordChar) || Both(sb[sb.Length - 1], piece[0], IsOperatorChar)))
            {
                sb.Append(' ');
            }
            sb.Append(piece);
        }

        private static bool Both(char a, char b, Func<char, bool> test) => test(a) && test(b);

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '"' || c == '#' || c == '@';

        // Signs side by side ('- -1', '+ +x') would read as one PostgreSQL operator or as a comment.
        private static bool IsOperatorChar(char c) => c == '+' || c == '-';

        private static string Join(params string[] pieces) => string.Join(" ", pieces.Where(p => p.Length > 0));

        /// <summary>The index of the nearest token of a type at or before an index (a clause's keyword).</summary>
        private int Keyword(int index, TSqlTokenType type)
        {
            while (tokens[index].TokenType != type)
            {
                index--;
            }
            return index;
        }

        private static string TokenText(TSqlParserToken t)
        {
            if (Regex.IsMatch(t.Text, "^(NON)?CLUSTERED$", RegexOptions.IgnoreCase))
            {
                return ""; // PRIMARY KEY CLUSTERED and the like: PostgreSQL has no clustered indexes
            }
            switch (t.TokenType)
            {
                case TSqlTokenType.SingleLineComment:
                case TSqlTokenType.MultilineComment:
                    return " ";
                case TSqlTokenType.Semicolon:
                case TSqlTokenType.EndOfFile:
                    return "";
                case TSqlTokenType.Like:
                    return "ILIKE"; // SQL Server's default collation ignores case
                case TSqlTokenType.UnicodeStringLiteral:
                    return t.Text.Substring(1);
                case TSqlTokenType.QuotedIdentifier:
                    return Name(t.Text.Substring(1, t.Text.Length - 2).Replace("]]", "]"));
                default:
                    return t.Text;
            }
        }

        /// <summary>A T-SQL name as PostgreSQL knows it: lower case, quoted when it can't stand bare.</summary>
        public static string Name(string name)
        {
            string s = name.ToLowerInvariant();
            return Regex.IsMatch(s, "^[a-z_][a-z0-9_$]*$") && !Reserved.Contains(s) ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        // Only INFORMATION_SCHEMA keeps its schema: PostgreSQL has the same standard views.
        public static string TableName(SchemaObjectName name) =>
            (string.Equals(name.SchemaIdentifier?.Value, "INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) ? "information_schema." : "")
            + Name(name.BaseIdentifier.Value);

        /// <summary>The T-SQL text of a fragment, for error messages.</summary>
        public string Source(TSqlFragment f) =>
            string.Concat(Enumerable.Range(f.FirstTokenIndex, f.LastTokenIndex - f.FirstTokenIndex + 1).Select(i => tokens[i].Text)).Trim();

        private Exception Fail(TSqlFragment f, string what) =>
            new SqlServerException($"Cannot translate T-SQL for PostgreSQL ({what}) at line {f.StartLine}, column {f.StartColumn}: {Source(f)}");

        // ---- registering rewrites -------------------------------------------------------------------

        private void On(TSqlFragment f, Func<string> render) => On(f, f.FirstTokenIndex, f.LastTokenIndex, render);

        private void On(TSqlFragment f, int first, int last, Func<string> render)
        {
            var r = new Rewrite { First = first, Last = last, Order = order++, Render = render };
            if (!byStart.TryGetValue(first, out List<Rewrite> list))
            {
                byStart[first] = list = new List<Rewrite>();
            }
            list.Add(r);
            if (f != null && !byFragment.ContainsKey(f))
            {
                byFragment[f] = r;
            }
        }

        public override void Visit(Identifier node) => On(node, () => Name(node.Value));

        public override void Visit(SchemaObjectName node) => On(node, () => TableName(node));

        public override void Visit(VariableReference node) =>
            On(node, () => Parameter(node.Name, textVariables.Contains(node)) ?? throw Fail(node, $"undeclared variable {node.Name}"));

        public override void Visit(GlobalVariableExpression node)
        {
            string name = node.Name.ToUpperInvariant();
            if (name != "@@IDENTITY" && name != "@@ROWCOUNT")
            {
                throw Fail(node, node.Name);
            }
            On(node, () => name == "@@IDENTITY" ? "scope_identity()" : Parameter(name, false));
        }

        public override void Visit(SqlDataTypeReference node) => On(node, () => PgType(node, false));

        public override void Visit(NamedTableReference node)
        {
            if (node.TableSampleClause != null || node.TemporalClause != null)
            {
                throw Fail(node, "table option");
            }
            // Table hints (NOLOCK ...) are dropped; dbo. and database parts too.
            On(node, () => node.Alias == null ? TableName(node.SchemaObject) : TableName(node.SchemaObject) + " " + Name(node.Alias.Value));
        }

        public override void Visit(SelectScalarExpression node)
        {
            if (node.ColumnName != null)
            {
                // 'x AS alias', 'x alias', 'alias = x' all become 'x AS alias'.
                On(node, () => Join(Emit(node.Expression), "AS", Name(node.ColumnName.Value)));
            }
        }

        public override void Visit(TopRowFilter node)
        {
            if (node.Percent || node.WithTies)
            {
                throw Fail(node, "TOP PERCENT / WITH TIES");
            }
            On(node, () => "");
        }

        public override void Visit(QuerySpecification node)
        {
            if (node.TopRowFilter != null)
            {
                On(node, () => RenderSpecification(node, node.SelectElements.Select(Emit)));
            }
            if (node.ForClause != null && !(node.ForClause is XmlForClause))
            {
                throw Fail(node.ForClause, "FOR clause");
            }
        }

        public override void Visit(ScalarSubquery node)
        {
            if (node.QueryExpression is QuerySpecification q && q.ForClause is XmlForClause x)
            {
                On(node, () => RenderXmlPath(q, x));
            }
        }

        public override void Visit(BooleanIsNullExpression node)
        {
            if (Unwrap(node.Expression) is VariableReference v)
            {
                textVariables.Add(v); // '@p IS NULL' gives PostgreSQL no type for @p
            }
        }

        private static ScalarExpression Unwrap(ScalarExpression x) => x is ParenthesisExpression p ? Unwrap(p.Expression) : x;

        public override void Visit(UnaryExpression node)
        {
            if (node.UnaryExpressionType == UnaryExpressionType.Positive)
            {
                On(node, () => Emit(node.Expression)); // unary + (also before strings) is a no-op
            }
        }

        public override void Visit(ExistsPredicate node)
        {
            // ScriptDom starts the fragment at the subquery; the rewrite covers the EXISTS keyword too.
            On(node, Keyword(node.FirstTokenIndex, TSqlTokenType.Exists), node.LastTokenIndex, () => "EXISTS " + Emit(node.Subquery));
        }

        public override void Visit(IdentityFunctionCall node)
        {
            On(node, () => throw Fail(node, "IDENTITY() outside SELECT ... INTO"));
        }

        public override void Visit(StringLiteral node)
        {
            if (node.IsNational)
            {
                On(node, () => "'" + node.Value.Replace("'", "''") + "'");
            }
        }

        public override void Visit(CastCall node) =>
            On(node, () => Join("CAST(", Emit(node.Parameter), "AS", PgType(node.DataType, true), ")"));

        public override void Visit(ConvertCall node) => On(node, () => RenderConvert(node));

        public override void Visit(FunctionCall node) => On(node, () => RenderFunction(node));

        public override void Visit(WithCtesAndXmlNamespaces node)
        {
            if (node.CommonTableExpressions.Any(SelfReferencing))
            {
                On(node, () => "WITH RECURSIVE " + EmitRange(node.FirstTokenIndex + 1, node.LastTokenIndex));
            }
        }

        public override void Visit(SelectStatement node)
        {
            // A parameter that is a whole column of a result (or of a SELECT INTO) has no type context
            // in PostgreSQL: it is sent as text.
            foreach (QuerySpecification q in Specifications(node.QueryExpression))
            {
                foreach (SelectScalarExpression e in q.SelectElements.OfType<SelectScalarExpression>())
                {
                    if (Unwrap(e.Expression) is VariableReference v)
                    {
                        textVariables.Add(v);
                    }
                }
                foreach (SelectSetVariable s in q.SelectElements.OfType<SelectSetVariable>())
                {
                    On(s, () => RenderAssignment(s));
                }
            }
            if (node.Into != null)
            {
                On(null, Keyword(node.Into.FirstTokenIndex, TSqlTokenType.Into), node.Into.LastTokenIndex, () => "");
                On(node, () => RenderSelectInto(node));
            }
        }

        public override void Visit(InsertStatement node)
        {
            InsertSpecification s = node.InsertSpecification;
            if (s.OutputClause != null || s.OutputIntoClause != null || s.InsertSource is ExecuteInsertSource)
            {
                throw Fail(node, "INSERT ... OUTPUT / EXEC");
            }
            // INSERT t(...) and INSERT INTO[t](...) both become INSERT INTO t (...).
            On(node, () => Join(Emit(node.WithCtesAndXmlNamespaces), "INSERT INTO", Emit(s.Target),
                EmitRange(s.Target.LastTokenIndex + 1, node.LastTokenIndex)));
        }

        public override void Visit(UpdateStatement node)
        {
            UpdateSpecification s = node.UpdateSpecification;
            if (s.OutputClause != null || s.OutputIntoClause != null || s.TopRowFilter != null || node.WithCtesAndXmlNamespaces != null)
            {
                throw Fail(node, "UPDATE with OUTPUT / TOP / WITH");
            }
            On(node, () => RenderUpdate(s));
        }

        public override void Visit(DeleteStatement node)
        {
            DeleteSpecification s = node.DeleteSpecification;
            if (s.OutputClause != null || s.OutputIntoClause != null || s.TopRowFilter != null || node.WithCtesAndXmlNamespaces != null)
            {
                throw Fail(node, "DELETE with OUTPUT / TOP / WITH");
            }
            On(node, () => RenderDelete(s));
        }

        public override void Visit(CreateTableStatement node)
        {
            bool temp = node.SchemaObjectName.BaseIdentifier.Value.StartsWith("#");
            On(node, () => Join(temp ? "CREATE TEMP TABLE" : "CREATE TABLE", EmitRange(node.SchemaObjectName.FirstTokenIndex, node.LastTokenIndex)));
        }

        /// <summary>
        /// Seed and increment are dropped, so IDENTITY(100, 5) counts 1, 2, 3 here. BY DEFAULT also
        /// accepts explicit values in INSERT, which SQL Server refuses unless IDENTITY_INSERT is
        /// on.
        /// </summary>
        public override void Visit(IdentityOptions node) => On(node, () => "GENERATED BY DEFAULT AS IDENTITY");

        /// <summary>
        /// Only the key columns are written. INCLUDE columns, a filtered index's WHERE and other
        /// index options that SQL Server honours are left out.
        /// </summary>
        public override void Visit(CreateIndexStatement node)
        {
            // Index names are per schema in PostgreSQL and the code reuses them: the index goes unnamed.
            On(node, () => Join("CREATE", node.Unique ? "UNIQUE INDEX ON" : "INDEX ON", TableName(node.OnName),
                "(" + string.Join(", ", node.Columns.Select(Emit)) + ")"));
        }

        // ---- renderings -----------------------------------------------------------------------------

        /// <summary>SELECT [DISTINCT] elements FROM ... with TOP n turned into LIMIT n.</summary>
        private string RenderSpecification(QuerySpecification q, IEnumerable<string> elements)
        {
            string text = Join("SELECT", q.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT" : "", string.Join(", ", elements),
                EmitRange(q.SelectElements.Last().LastTokenIndex + 1, q.LastTokenIndex));
            return q.TopRowFilter == null ? text : Join(text, "LIMIT", Emit(q.TopRowFilter.Expression));
        }

        private string RenderSelectInto(SelectStatement s)
        {
            string target = Join(s.Into.BaseIdentifier.Value.StartsWith("#") ? "CREATE TEMP TABLE" : "CREATE TABLE", TableName(s.Into), "AS");
            var q = s.QueryExpression as QuerySpecification;
            if (q == null || !q.SelectElements.Any(IsIdentity))
            {
                return Join(target, Emit(s.WithCtesAndXmlNamespaces), Emit(s.QueryExpression));
            }
            // IDENTITY(INT,1,1) becomes a row number in the same column position, counted after DISTINCT.
            // With a '*' the other columns are taken as __i.*, so the row number must come first or last.
            bool star = q.SelectElements.Any(e => e is SelectStarExpression);
            var outer = new List<string>();
            var inner = new List<string>();
            foreach (SelectElement e in q.SelectElements)
            {
                if (IsIdentity(e))
                {
                    if (star && inner.Count > 0 && e != q.SelectElements.Last())
                    {
                        throw Fail(e, "IDENTITY() between columns of a SELECT * INTO");
                    }
                    string name = ((SelectScalarExpression)e).ColumnName?.Value ?? throw Fail(e, "IDENTITY() without a column name");
                    // The new column is a plain integer. In SQL Server, SELECT ... INTO with
                    // IDENTITY() makes an identity column, but here later inserts into the table
                    // get no generated value.
                    outer.Add("CAST(row_number() OVER () AS integer) AS " + Name(name));
                    continue;
                }
                if (!star || inner.Count == 0)
                {
                    outer.Add(star ? "__i.*" : "__i." + Name(OutputName(e) ?? throw Fail(e, "unnamed column in SELECT INTO")));
                }
                inner.Add(Emit(e));
            }
            return Join(target, Emit(s.WithCtesAndXmlNamespaces), "SELECT", string.Join(", ", outer), "FROM (",
                RenderSpecification(q, inner), ") AS __i");
        }

        private static bool IsIdentity(SelectElement e) =>
            e is SelectScalarExpression s && s.Expression is IdentityFunctionCall;

        /// <summary>The name T-SQL gives a select-list column: its alias, or the last part of a column reference.</summary>
        public static string OutputName(SelectElement e)
        {
            if (e is SelectScalarExpression s)
            {
                if (s.ColumnName != null)
                {
                    return s.ColumnName.Value;
                }
                if (s.Expression is ColumnReferenceExpression c && c.MultiPartIdentifier != null)
                {
                    return c.MultiPartIdentifier.Identifiers.Last().Value;
                }
            }
            return null;
        }

        /// <summary>The query specifications whose select lists make a statement's result columns.</summary>
        public static IEnumerable<QuerySpecification> Specifications(QueryExpression q)
        {
            switch (q)
            {
                case QuerySpecification s:
                    return new[] { s };
                case BinaryQueryExpression b:
                    return Specifications(b.FirstQueryExpression).Concat(Specifications(b.SecondQueryExpression));
                case QueryParenthesisExpression p:
                    return Specifications(p.QueryExpression);
                default:
                    return Enumerable.Empty<QuerySpecification>();
            }
        }

        /// <summary>(SELECT x FROM ... FOR XML PATH('')) concatenates x over the rows: string_agg.</summary>
        private string RenderXmlPath(QuerySpecification q, XmlForClause x)
        {
            if (x.Options.Count != 1 || x.Options[0].OptionKind != XmlForClauseOptions.Path ||
                !(x.Options[0].Value is StringLiteral path) || path.Value != "" ||
                q.SelectElements.Count != 1 || !(q.SelectElements[0] is SelectScalarExpression e) || e.ColumnName != null)
            {
                throw Fail(q, "FOR XML other than one unnamed column with PATH('')");
            }
            int end = q.OrderByClause?.FirstTokenIndex - 1 ?? Keyword(x.FirstTokenIndex, TSqlTokenType.For) - 1;
            // The value is cast to text and joined as it is. SQL Server's FOR XML PATH('') escapes
            // characters such as & and < as &amp; and &lt;, so strings holding them come out
            // differently.
            string value = Join("CAST((", Emit(e.Expression), ") AS text)");
            string rest = EmitRange(e.LastTokenIndex + 1, end);
            if (q.UniqueRowFilter == UniqueRowFilter.Distinct)
            {
                return Join("(SELECT string_agg(__x.v, '' ORDER BY __x.v) FROM (SELECT DISTINCT", value, "AS v", rest, ") AS __x)");
            }
            return Join("(SELECT string_agg(", value, ", ''", Emit(q.OrderByClause), ")", rest, ")");
        }

        private string RenderConvert(ConvertCall c)
        {
            string type = PgType(c.DataType, true);
            if (c.Style == null)
            {
                return Join("CAST(", Emit(c.Parameter), "AS", type, ")");
            }
            if (!(c.Style is IntegerLiteral style) || !DateStyles.TryGetValue(int.Parse(style.Value), out string format))
            {
                throw Fail(c, "CONVERT style");
            }
            // For a target that is not a character type the style is dropped and PostgreSQL parses
            // the value by its own rules, unlike SQL Server, which reads the input string in the
            // given style.
            if (!Regex.IsMatch(type, "^(varchar|char|text|character)"))
            {
                return Join("CAST(", Emit(c.Parameter), "AS", type, ")");
            }
            return Join("CAST(to_char(CAST(", Emit(c.Parameter), "AS timestamp), '" + format + "') AS", type, ")");
        }

        private string RenderFunction(FunctionCall f)
        {
            if (f.WithinGroupClause != null)
            {
                throw Fail(f, "WITHIN GROUP");
            }
            string name = f.FunctionName.Value.ToLowerInvariant();
            string call = Join(Name(name) + "(" + (f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") +
                string.Join(", ", f.Parameters.Select(Emit)) + ")", Emit(f.OverClause));
            switch (name)
            {
                case "count":
                    return "CAST(" + call + " AS integer)"; // COUNT is int in SQL Server
                case "sum":
                    return "tsql_sum(" + call + ")"; // SUM of int stays int
                case "isnull" when f.Parameters.Count == 2 && IsIntegerLiteral(f.Parameters[1]):
                    return "tsql_isnull_int" + call.Substring(Name(name).Length); // ISNULL(bit or varchar, 0)
                default:
                    return call;
            }
        }

        private static bool IsIntegerLiteral(ScalarExpression e) =>
            e is IntegerLiteral || (e is UnaryExpression u && IsIntegerLiteral(u.Expression)) || (e is ParenthesisExpression p && IsIntegerLiteral(p.Expression));

        /// <summary>SELECT @v = expr: the value expression cast to the variable's type; SELECT @v = @v + x
        /// (accumulating over rows) becomes an aggregate the interpreter adds to the current value.</summary>
        private string RenderAssignment(SelectSetVariable s)
        {
            if (s.AssignmentKind != AssignmentKind.Equals)
            {
                throw Fail(s, "compound assignment");
            }
            string type = VariableType(s.Variable.Name);
            int plus = AccumulatorPlus(s);
            if (plus < 0)
            {
                return Join("CAST(", Emit(s.Expression), "AS", type, ")");
            }
            // The aggregate skips NULL terms. In SQL Server one NULL term in @v = @v + x makes the
            // running value NULL, for strings under the default CONCAT_NULL_YIELDS_NULL setting.
            string rest = EmitRange(plus + 1, s.Expression.LastTokenIndex);
            return Regex.IsMatch(type, "^(varchar|char|text|character)")
                ? Join("string_agg(CAST((", rest, ") AS text), '')")
                : Join("sum(", rest, ")");
        }

        /// <summary>For @v = @v + ..., the index of the '+' token after the leading @v; otherwise -1.</summary>
        public int AccumulatorPlus(SelectSetVariable s)
        {
            ScalarExpression x = s.Expression;
            while (x is BinaryExpression b && b.BinaryExpressionType == BinaryExpressionType.Add)
            {
                x = b.FirstExpression;
            }
            if (!(x is VariableReference v) || !string.Equals(v.Name, s.Variable.Name, StringComparison.OrdinalIgnoreCase) || x == s.Expression)
            {
                return -1;
            }
            int i = v.LastTokenIndex + 1;
            while (tokens[i].TokenType != TSqlTokenType.Plus)
            {
                i++;
            }
            return i;
        }

        private string RenderUpdate(UpdateSpecification u)
        {
            var sets = u.SetClauses.Select(c => c as AssignmentSetClause ?? throw Fail(c, "SET clause")).ToList();
            if (sets.Any(c => c.Variable != null || c.Column == null || c.AssignmentKind != AssignmentKind.Equals))
            {
                throw Fail(u, "SET @variable / compound assignment in UPDATE");
            }
            // SET column names lose their alias qualifier.
            Func<AssignmentSetClause, string> column = c => Name(c.Column.MultiPartIdentifier.Identifiers.Last().Value);
            NamedTableReference target = TargetInFrom(u.Target, u.FromClause);
            if (target == null)
            {
                return Join("UPDATE", Emit(u.Target), "SET", string.Join(", ", sets.Select(c => column(c) + " = " + Emit(c.NewValue))),
                    Emit(u.FromClause), Emit(u.WhereClause));
            }
            // UPDATE a SET ... FROM t a JOIN ...: only the joined rows of t change, each once.
            string reference = Name(target.Alias?.Value ?? target.SchemaObject.BaseIdentifier.Value);
            string values = string.Concat(sets.Select((c, i) => ", (" + Emit(c.NewValue) + ") AS __v" + i));
            return Join("UPDATE", TableName(target.SchemaObject), "AS __u SET",
                string.Join(", ", sets.Select((c, i) => column(c) + " = __s.__v" + i)),
                "FROM (SELECT", reference + ".ctid AS __ctid" + values, Emit(u.FromClause), Emit(u.WhereClause),
                ") AS __s WHERE __u.ctid = __s.__ctid");
        }

        private string RenderDelete(DeleteSpecification d)
        {
            if (d.FromClause == null)
            {
                return Join("DELETE FROM", Emit(d.Target), Emit(d.WhereClause));
            }
            NamedTableReference target = TargetInFrom(d.Target, d.FromClause);
            if (target == null)
            {
                return Join("DELETE FROM", Emit(d.Target), "USING", EmitRange(d.FromClause.FirstTokenIndex + 1, d.FromClause.LastTokenIndex), Emit(d.WhereClause));
            }
            string reference = Name(target.Alias?.Value ?? target.SchemaObject.BaseIdentifier.Value);
            return Join("DELETE FROM", TableName(target.SchemaObject), "WHERE ctid IN (SELECT", reference + ".ctid",
                Emit(d.FromClause), Emit(d.WhereClause), ")");
        }

        /// <summary>The FROM-clause table an UPDATE/DELETE target names: by alias first, then by table name.</summary>
        private NamedTableReference TargetInFrom(TableReference target, FromClause from)
        {
            if (from == null)
            {
                return null;
            }
            if (!(target is NamedTableReference t) || t.Alias != null)
            {
                throw Fail(target, "UPDATE/DELETE target");
            }
            string name = t.SchemaObject.BaseIdentifier.Value;
            var tables = new List<NamedTableReference>();
            from.Accept(new TableCollector(tables));
            return tables.FirstOrDefault(n => n.Alias != null && string.Equals(n.Alias.Value, name, StringComparison.OrdinalIgnoreCase))
                ?? tables.FirstOrDefault(n => n.Alias == null && string.Equals(n.SchemaObject.BaseIdentifier.Value, name, StringComparison.OrdinalIgnoreCase))
                ?? tables.FirstOrDefault(n => string.Equals(n.SchemaObject.BaseIdentifier.Value, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool SelfReferencing(CommonTableExpression cte)
        {
            var tables = new List<NamedTableReference>();
            cte.QueryExpression.Accept(new TableCollector(tables));
            return tables.Any(n => n.SchemaObject.SchemaIdentifier == null &&
                string.Equals(n.SchemaObject.BaseIdentifier.Value, cte.ExpressionName.Value, StringComparison.OrdinalIgnoreCase));
        }

        private sealed class TableCollector : TSqlFragmentVisitor
        {
            private readonly List<NamedTableReference> tables;

            public TableCollector(List<NamedTableReference> tables) => this.tables = tables;

            public override void Visit(NamedTableReference node) => tables.Add(node);
        }

        /// <summary>The PostgreSQL type for a T-SQL type. In CAST/CONVERT varchar without a length is
        /// varchar(30), as in SQL Server; elsewhere it is left unbounded.</summary>
        public string PgType(DataTypeReference type, bool inCast)
        {
            if (!(type is SqlDataTypeReference t))
            {
                throw Fail(type, "data type");
            }
            string[] p = t.Parameters.Select(l => l is MaxLiteral ? "max" : l.Value).ToArray();
            string length = p.Length == 0 ? (inCast ? "(30)" : "") : p[0] == "max" ? null : "(" + p[0] + ")";
            switch (t.SqlDataTypeOption)
            {
                case SqlDataTypeOption.Int: return "integer";
                case SqlDataTypeOption.BigInt: return "bigint";
                case SqlDataTypeOption.SmallInt:
                // tinyint becomes smallint, so values below 0 or above 255 are stored, where SQL
                // Server rejects them with an overflow error.
                case SqlDataTypeOption.TinyInt: return "smallint";
                case SqlDataTypeOption.Bit: return "boolean";
                case SqlDataTypeOption.Decimal:
                case SqlDataTypeOption.Numeric: return p.Length == 0 ? "numeric(18,0)" : "numeric(" + string.Join(",", p) + ")";
                case SqlDataTypeOption.Money: return "numeric(19,4)";
                case SqlDataTypeOption.SmallMoney: return "numeric(10,4)";
                // float always maps to double precision. A length such as float(24), which SQL
                // Server stores as real, is ignored.
                case SqlDataTypeOption.Float: return "double precision";
                case SqlDataTypeOption.Real: return "real";
                case SqlDataTypeOption.DateTime:
                case SqlDataTypeOption.DateTime2:
                // All three become a timestamp with microseconds. SQL Server rounds datetime to
                // steps of 1/300 second and smalldatetime to the minute. A datetime2 precision is
                // ignored.
                case SqlDataTypeOption.SmallDateTime: return "timestamp";
                case SqlDataTypeOption.Date: return "date";
                case SqlDataTypeOption.Time: return "time";
                case SqlDataTypeOption.VarChar:
                // Outside CAST/CONVERT, varchar or nvarchar with no length is unbounded here,
                // while SQL Server gives it length 1 in declarations and column definitions.
                case SqlDataTypeOption.NVarChar: return length == null ? "text" : "varchar" + length;
                case SqlDataTypeOption.Char:
                case SqlDataTypeOption.NChar: return length == null ? "text" : "char" + (p.Length == 0 && !inCast ? "(1)" : length);
                case SqlDataTypeOption.Text:
                case SqlDataTypeOption.NText:
                case SqlDataTypeOption.Sql_Variant: return "text";
                case SqlDataTypeOption.UniqueIdentifier: return "varchar(36)";
                case SqlDataTypeOption.VarBinary:
                case SqlDataTypeOption.Binary:
                case SqlDataTypeOption.Image: return "bytea";
                default: throw Fail(type, "data type");
            }
        }
    }
}
