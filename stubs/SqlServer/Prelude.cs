// Part of the stand-in for SQL Server: an ADO.NET provider that takes T-SQL as the library sends it,
// translates it with ScriptDom and hands the work on to PostgreSQL through Npgsql.
using Npgsql;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// SQL Server's built-ins and implicit conversions that PostgreSQL lacks, created once per database
    /// (the marker function tells whether a database has them; databases are re-created from templates,
    /// so this is checked on every Open).
    /// </summary>
    internal static class Prelude
    {
        private const string Marker = "tsql_prelude_v1";

        /// <summary>
        /// Some built-ins here differ from SQL Server's. SCOPE_IDENTITY reads lastval(), the latest
        /// sequence value taken anywhere in the session, whereas SQL Server limits it to the
        /// current scope. NEWID returns text where SQL Server returns uniqueidentifier, so
        /// comparing and sorting go by the string. The general ISNULL gets coalesce's common type,
        /// so ISNULL(a varchar(3) value, 'abcdef') can give all six characters where SQL Server
        /// truncates to the first argument's type.
        /// </summary>
        private const string Text = @"
-- ISNULL returns the type of its first argument. ISNULL(x, <integer literal>) is translated to
-- tsql_isnull_int, whose overloads also take bit (boolean) and varchar first arguments.
CREATE OR REPLACE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible
  LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE OR REPLACE FUNCTION tsql_isnull_int(anycompatible, anycompatible) RETURNS anycompatible
  LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE OR REPLACE FUNCTION tsql_isnull_int(boolean, integer) RETURNS boolean
  LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2 <> 0)';
CREATE OR REPLACE FUNCTION tsql_isnull_int(text, integer) RETURNS text
  LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2::text)';

-- GETDATE is fixed for one statement; NEWID is an upper-case GUID string.
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp
  LANGUAGE sql STABLE AS 'SELECT statement_timestamp()::timestamp';
CREATE OR REPLACE FUNCTION newid() RETURNS text
  LANGUAGE sql VOLATILE AS 'SELECT upper(gen_random_uuid()::text)';

-- LEN ignores trailing blanks; CHARINDEX ignores case (default collation), 0 when not found.
CREATE OR REPLACE FUNCTION len(text) RETURNS integer
  LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';
CREATE OR REPLACE FUNCTION charindex(text, text, integer DEFAULT 1) RETURNS integer
  LANGUAGE sql IMMUTABLE AS
  'SELECT CASE WHEN coalesce(strpos(substr(lower($2), greatest($3, 1)), lower($1)), 0) = 0 THEN 0
               ELSE strpos(substr(lower($2), greatest($3, 1)), lower($1)) + greatest($3, 1) - 1 END
     WHERE $1 IS NOT NULL AND $2 IS NOT NULL';

-- STR(n, length, decimals): rounded, right-aligned, '*' when too long.
CREATE OR REPLACE FUNCTION str(double precision, integer DEFAULT 10, integer DEFAULT 0) RETURNS text
  LANGUAGE sql IMMUTABLE AS
  'SELECT CASE WHEN length(s) > $2 THEN repeat(''*'', $2) ELSE lpad(s, $2) END
     FROM (SELECT round($1::numeric, $3)::text AS s) x';

-- STUFF(s, start, length, insert): NULL when start is outside the string.
CREATE OR REPLACE FUNCTION stuff(text, integer, integer, text) RETURNS text
  LANGUAGE sql IMMUTABLE AS
  'SELECT CASE WHEN $2 < 1 OR $2 > length($1) OR $3 < 0 THEN NULL
               ELSE substr($1, 1, $2 - 1) || coalesce($4, '''') || substr($1, $2 + $3) END';

-- OBJECT_ID('[tempdb..]#t' | '[dbo.]name' [, type]): the object's id, NULL when missing.
CREATE OR REPLACE FUNCTION object_id(text, text DEFAULT NULL) RETURNS integer
  LANGUAGE plpgsql STABLE AS $$
DECLARE
  n text := lower(regexp_replace(regexp_replace($1, '[\[\]]', '', 'g'), '^.*\.', ''));
  t text := upper(trim(coalesce($2, '')));
  id oid;
BEGIN
  IF n LIKE '#%' THEN
    SELECT c.oid INTO id FROM pg_class c
     WHERE c.relname = n AND c.relpersistence = 't' AND pg_table_is_visible(c.oid);
  ELSIF t IN ('', 'U', 'V') THEN
    SELECT c.oid INTO id FROM pg_class c
     WHERE c.relname = n AND c.relnamespace = 'public'::regnamespace
       AND c.relkind = ANY (CASE t WHEN 'U' THEN '{r,p}'::""char""[] WHEN 'V' THEN '{v}' ELSE '{r,p,v}' END);
  END IF;
  IF id IS NULL AND t NOT IN ('U', 'V') THEN
    SELECT p.oid INTO id FROM pg_proc p WHERE p.proname = n AND p.pronamespace = 'public'::regnamespace;
  END IF;
  RETURN id::bigint::integer;
END $$;

-- sysobjects, as far as the code reads it (id, name, xtype).
CREATE OR REPLACE VIEW sysobjects AS
  SELECT c.oid::bigint::integer AS id, c.relname::varchar AS name,
         (CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END)::varchar AS xtype
    FROM pg_class c WHERE c.relnamespace = 'public'::regnamespace AND c.relkind IN ('r', 'p', 'v')
  UNION ALL
  SELECT p.oid::bigint::integer, p.proname::varchar, (CASE p.prokind WHEN 'p' THEN 'P' ELSE 'FN' END)::varchar
    FROM pg_proc p WHERE p.pronamespace = 'public'::regnamespace;

-- SCOPE_IDENTITY / @@IDENTITY: the last identity value of the session, NULL when there is none.
CREATE OR REPLACE FUNCTION scope_identity() RETURNS numeric
  LANGUAGE plpgsql VOLATILE AS $$
BEGIN
  RETURN lastval();
EXCEPTION WHEN object_not_in_prerequisite_state THEN
  RETURN NULL;
END $$;

-- SUM of int is int in SQL Server (PostgreSQL widens it to bigint).
CREATE OR REPLACE FUNCTION tsql_sum(bigint) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT $1::integer';
CREATE OR REPLACE FUNCTION tsql_sum(anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT $1';

-- Operator support functions.
CREATE OR REPLACE FUNCTION tsql_concat(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1 || $2';
CREATE OR REPLACE FUNCTION tsql_add_days(timestamp, integer) RETURNS timestamp
  LANGUAGE sql IMMUTABLE AS 'SELECT $1 + $2 * interval ''1 day''';
CREATE OR REPLACE FUNCTION tsql_sub_days(timestamp, integer) RETURNS timestamp
  LANGUAGE sql IMMUTABLE AS 'SELECT $1 - $2 * interval ''1 day''';
CREATE OR REPLACE FUNCTION tsql_eq(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE OR REPLACE FUNCTION tsql_ne(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
CREATE OR REPLACE FUNCTION tsql_eq(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) = $2';
CREATE OR REPLACE FUNCTION tsql_ne(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) <> $2';
CREATE OR REPLACE FUNCTION tsql_int(text) RETURNS integer
  LANGUAGE sql IMMUTABLE AS 'SELECT CASE WHEN trim($1) = '''' THEN 0 ELSE trim($1)::integer END';
CREATE OR REPLACE FUNCTION tsql_eq(text, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT tsql_int($1) = $2';
CREATE OR REPLACE FUNCTION tsql_ne(text, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT tsql_int($1) <> $2';
CREATE OR REPLACE FUNCTION tsql_eq(integer, text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = tsql_int($2)';
CREATE OR REPLACE FUNCTION tsql_ne(integer, text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> tsql_int($2)';

DO $$
DECLARE
  s text;
BEGIN
  -- '+' joins strings; date + n adds days; bit compares with 0/1; varchar compares with int as a number.
  FOREACH s IN ARRAY ARRAY[
    'CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_concat)',
    'CREATE OPERATOR + (LEFTARG = timestamp, RIGHTARG = integer, FUNCTION = tsql_add_days)',
    'CREATE OPERATOR - (LEFTARG = timestamp, RIGHTARG = integer, FUNCTION = tsql_sub_days)',
    'CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_eq, COMMUTATOR = =, NEGATOR = <>)',
    'CREATE OPERATOR <> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_ne, COMMUTATOR = <>, NEGATOR = =)',
    'CREATE OPERATOR = (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql_eq, COMMUTATOR = =, NEGATOR = <>)',
    'CREATE OPERATOR <> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql_ne, COMMUTATOR = <>, NEGATOR = =)',
    'CREATE OPERATOR = (LEFTARG = text, RIGHTARG = integer, FUNCTION = tsql_eq, COMMUTATOR = =, NEGATOR = <>)',
    'CREATE OPERATOR <> (LEFTARG = text, RIGHTARG = integer, FUNCTION = tsql_ne, COMMUTATOR = <>, NEGATOR = =)',
    'CREATE OPERATOR = (LEFTARG = integer, RIGHTARG = text, FUNCTION = tsql_eq, COMMUTATOR = =, NEGATOR = <>)',
    'CREATE OPERATOR <> (LEFTARG = integer, RIGHTARG = text, FUNCTION = tsql_ne, COMMUTATOR = <>, NEGATOR = =)']
  LOOP
    BEGIN
      EXECUTE s;
    EXCEPTION WHEN duplicate_function OR duplicate_object THEN
      NULL;
    END;
  END LOOP;
  -- Assignment conversions SQL Server makes implicitly: 0/1 into bit, bit into int, strings into
  -- dates and numbers (INSERT ... SELECT, UPDATE ... SET).
  UPDATE pg_cast SET castcontext = 'a'
   WHERE (castsource, casttarget) IN (('integer'::regtype, 'boolean'::regtype), ('boolean'::regtype, 'integer'::regtype));
  FOREACH s IN ARRAY ARRAY['text', 'character varying', 'character'] LOOP
    DECLARE
      t text;
    BEGIN
      FOREACH t IN ARRAY ARRAY['timestamp', 'date', 'integer', 'smallint', 'bigint', 'numeric', 'boolean'] LOOP
        IF NOT EXISTS (SELECT FROM pg_cast WHERE castsource = s::regtype AND casttarget = t::regtype) THEN
          EXECUTE format('CREATE CAST (%s AS %s) WITH INOUT AS ASSIGNMENT', s, t);
        END IF;
      END LOOP;
    END;
  END LOOP;
END $$;
";

        /// <summary>Creates the prelude in the connection's database unless it is there already.</summary>
        public static void Ensure(NpgsqlConnection connection)
        {
            const string check = "SELECT EXISTS (SELECT FROM pg_proc WHERE proname = '" + Marker + "')";
            using (var cmd = new NpgsqlCommand(check, connection))
            {
                if ((bool)cmd.ExecuteScalar())
                {
                    return;
                }
            }
            using (NpgsqlTransaction tx = connection.BeginTransaction())
            {
                using (var cmd = new NpgsqlCommand("SELECT pg_advisory_xact_lock(7305150)", connection, tx))
                {
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = new NpgsqlCommand(check, connection, tx))
                {
                    if ((bool)cmd.ExecuteScalar())
                    {
                        return;
                    }
                }
                string create = Text + "CREATE FUNCTION " + Marker + "() RETURNS integer LANGUAGE sql AS 'SELECT 1';";
                using (var cmd = new NpgsqlCommand(create, connection, tx))
                {
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }
    }
}
