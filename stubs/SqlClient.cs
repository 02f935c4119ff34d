// Stand-in for SQL Server and its Windows sign-in, neither of which can be had here: the
// System.Data.SqlClient classes that the parts call, with only the members that they call, handing
// their SQL to SQLite. The database <name> is the file <name>.db in the folder named by MARS_DATA
// (data/ under the current folder by default), made from <name>.sql there when it is missing. Also
// SqlProcedureAttribute, which the served Microsoft.SqlServer.Server package lacks: EXEC runs such a
// procedure on the calling session, as SQL Server's SQL CLR does.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.Server;

namespace Microsoft.SqlServer.Server
{
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class SqlProcedureAttribute : System.Attribute { }
}

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        // The session of the SQL CLR procedure that runs on this thread: context connection=true opens on it.
        [ThreadStatic] internal static SqlConnection Context;
        internal SqliteConnection Database;
        internal SqlConnection Session;
        internal bool Mars;
        internal int TranCount, OpenReaders;
        internal readonly Dictionary<string, string> Options = new Dictionary<string, string>();

        public SqlConnection() { }
        public SqlConnection(string connectionString) { ConnectionString = connectionString; }

        public string ConnectionString { get; set; }

        public void Open()
        {
            var settings = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            Mars = settings.TryGetValue("multipleactiveresultsets", out object mars) && bool.Parse((string)mars);
            if (settings.TryGetValue("context connection", out object context) && bool.Parse((string)context))
            {
                Session = Context ?? throw new InvalidOperationException("context connection=true opens only inside a procedure.");
                return;
            }
            if (!settings.TryGetValue("database", out object name)) settings.TryGetValue("initial catalog", out name);
            string folder = Environment.GetEnvironmentVariable("MARS_DATA") ?? "data";
            string file = Path.Combine(folder, name + ".db");
            string script = File.Exists(file) ? null : File.ReadAllText(Path.Combine(folder, name + ".sql"));
            // Not pooled: closing this connection closes SQLite's, which rolls back a transaction left open.
            Database = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            Database.Open();
            Session = this;
            if (script == null) return;
            SqliteCommand create = Database.CreateCommand();
            create.CommandText = script;
            create.ExecuteNonQuery();
        }

        public void Close()
        {
            if (Session == this) Database.Dispose();
            Session = null;
        }

        public void Dispose() => Close();

        public SqlTransaction BeginTransaction()
        {
            Execute("begin tran");
            return new SqlTransaction(this);
        }

        internal void Execute(string sql) => new SqlCommand(sql, this).ExecuteNonQuery();
    }

    public class SqlTransaction
    {
        readonly SqlConnection connection;

        internal SqlTransaction(SqlConnection connection) { this.connection = connection; }

        public void Commit() => connection.Execute("commit");

        public void Rollback()
        {
            connection.Session.TranCount = 0;
            connection.Execute("rollback");
        }
    }

    public class SqlParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public class SqlParameterCollection
    {
        internal readonly List<SqlParameter> List = new List<SqlParameter>();

        public SqlParameter this[int index] => List[index];
        /// <summary>
        /// A name that no parameter has gives null here, unlike SqlClient, which throws
        /// IndexOutOfRangeException for it.
        /// </summary>
        public SqlParameter this[string parameterName] => List.Find(p => p.ParameterName == parameterName);

        /// <summary>
        /// The sqlDbType argument is ignored in this stub, so the value reaches SQLite with only
        /// its own .NET type; SqlClient sets the parameter's SqlDbType from it.
        /// </summary>
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            var parameter = new SqlParameter { ParameterName = parameterName };
            List.Add(parameter);
            return parameter;
        }
    }

    public class SqlCommand : IDisposable
    {
        const RegexOptions Words = RegexOptions.IgnoreCase;

        public SqlCommand() { }
        public SqlCommand(string cmdText, SqlConnection connection) { CommandText = cmdText; Connection = connection; }

        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        /// <summary>
        /// This stub never checks Transaction. SqlClient throws InvalidOperationException when a
        /// command runs on a connection with a pending local transaction and does not carry that
        /// transaction. Here every statement runs on the session's one SQLite connection and joins
        /// its transaction either way.
        /// </summary>
        public SqlTransaction Transaction { get; set; }
        public CommandType CommandType { get; set; }
        /// <summary>
        /// The timeout is stored but never applied, and it defaults to 0 here. SqlClient defaults
        /// it to 30 seconds and stops a command that runs longer.
        /// </summary>
        public int CommandTimeout { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlDataReader ExecuteReader() => new SqlDataReader(this, true);

        public int ExecuteNonQuery()
        {
            var reader = new SqlDataReader(this, false);
            reader.Close();
            return reader.RecordsAffected;
        }

        public object ExecuteScalar()
        {
            var reader = new SqlDataReader(this, false);
            object value = reader.Read() ? reader[0] : null;
            reader.Close();
            return value;
        }

        // Runs the batch at once; the IAsyncResult it returns is already completed.
        public IAsyncResult BeginExecuteNonQuery()
        {
            var task = new Task<int>(ExecuteNonQuery);
            task.RunSynchronously();
            return task;
        }

        public int EndExecuteNonQuery(IAsyncResult asyncResult) => ((Task<int>)asyncResult).GetAwaiter().GetResult();

        public void Dispose() { }

        // Runs one statement of the batch on the session: the T-SQL that SQLite does not take is done
        // here or rewritten, the rest goes to SQLite. Returns null where no result comes of it.
        internal DbDataReader Run(string statement)
        {
            SqlConnection session = Connection.Session;
            Match match;
            if (Regex.IsMatch(statement, @"^begin tran(saction)?$", Words))
            {
                if (session.TranCount++ > 0) return null;
                statement = "begin";
            }
            else if (Regex.IsMatch(statement, @"^commit( tran(saction)?)?$", Words))
            {
                if (--session.TranCount > 0) return null;
                session.TranCount = 0;
            }
            else if ((match = Regex.Match(statement, @"^set (lock_timeout|transaction (isolation level)) (.+)$", Words)).Success)
            {
                session.Options[match.Groups[2].Success ? match.Groups[2].Value : match.Groups[1].Value] = match.Groups[3].Value;
                return null;
            }
            else if (Regex.IsMatch(statement, @"^dbcc useroptions$", Words))
            {
                var options = new DataTable();
                options.Columns.Add("Set Option");
                options.Columns.Add("Value");
                foreach (KeyValuePair<string, string> option in session.Options) options.Rows.Add(option.Key, option.Value);
                return options.CreateDataReader();
            }
            else if ((match = Regex.Match(statement, @"^exec(ute)? (\w+)$", Words)).Success && Procedure(match.Groups[2].Value) is MethodInfo procedure)
            {
                SqlConnection caller = SqlConnection.Context;
                SqlConnection.Context = session;
                try { procedure.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                finally { SqlConnection.Context = caller; }
                return null;
            }
            else if ((match = Regex.Match(statement, @"^(update .+?)\s+output\s+(.+?)\s+(where\s.+)$", Words)).Success)
                statement = $"{match.Groups[1]} {match.Groups[3]} returning {Regex.Replace(match.Groups[2].Value, @"\binserted\.", "", Words)}";
            statement = Regex.Replace(statement, @"^insert\s+(?!into\b)", "insert into ", Words);
            statement = Regex.Replace(statement, @"^(insert into \S+)\s+exec(ute)?\s+", "$1 select * from ", Words);
            statement = Regex.Replace(statement, @"\b([a-z_]\w*)\.([a-z_]\w*)\b", "\"$1.$2\"", Words);
            statement = Regex.Replace(statement, "@@trancount", session.TranCount.ToString(), Words);

            SqliteCommand command = session.Database.CreateCommand();
            command.CommandText = statement;
            foreach (SqlParameter parameter in Parameters.List) command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value);
            return command.ExecuteReader();
        }

        // A public static [SqlProcedure] method of that name in the program's loaded assemblies.
        static MethodInfo Procedure(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => a.GetExportedTypes())
                .Select(t => t.GetMethod(name, BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes))
                .FirstOrDefault(m => m != null && m.IsDefined(typeof(SqlProcedureAttribute)));
    }

    // A batch running: its statements, split at ';', run up to the first that returns rows; Read and
    // NextResult go on from there, and Close runs the rest.
    public class SqlDataReader : IDisposable
    {
        readonly SqlCommand command;
        readonly Queue<string> statements;
        DbDataReader current;
        bool open;
        internal int RecordsAffected;

        internal SqlDataReader(SqlCommand command, bool open)
        {
            if (!command.Connection.Mars && command.Connection.Session.OpenReaders > 0)
                throw new InvalidOperationException("A reader is still open on this connection, and multipleactiveresultsets is off.");
            this.command = command;
            statements = new Queue<string>(command.CommandType == CommandType.StoredProcedure
                ? new[] { "exec " + command.CommandText }
                : command.CommandText.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0));
            NextResult();
            if (this.open = open) command.Connection.Session.OpenReaders++;
        }

        internal int FieldCount => current.FieldCount;

        public object this[int i] => Value(current.GetValue(i));
        public object this[string name] => Value(current[name]);

        // Whole numbers come back as Int32, as SqlClient gives them for an int column.
        static object Value(object value) => value is long whole ? Convert.ToInt32(whole) : value;

        /// <summary>
        /// After Close this returns false, because Close leaves current null. SqlClient instead
        /// throws InvalidOperationException when Read is called on a closed reader.
        /// </summary>
        public bool Read() => current != null && current.Read();

        public bool NextResult()
        {
            current?.Dispose();
            current = null;
            while (statements.Count > 0)
            {
                DbDataReader result = command.Run(statements.Dequeue());
                if (result == null) continue;
                if (result.FieldCount > 0)
                {
                    current = result;
                    return true;
                }
                RecordsAffected += Math.Max(0, result.RecordsAffected);
                result.Dispose();
            }
            return false;
        }

        public void Close()
        {
            while (NextResult()) { }
            if (open) command.Connection.Session.OpenReaders--;
            open = false;
        }

        public void Dispose() => Close();
    }

    public class SqlBulkCopy : IDisposable
    {
        readonly SqlConnection connection;

        public SqlBulkCopy(SqlConnection connection) { this.connection = connection; }

        public string DestinationTableName { get; set; }

        public void Dispose() { }

        // Inserts each remaining row of the reader, by column position.
        public void WriteToServer(SqlDataReader reader)
        {
            while (reader.Read())
            {
                var insert = new SqlCommand(null, connection);
                for (int i = 0; i < reader.FieldCount; i++) insert.Parameters.Add("@p" + i, default).Value = reader[i];
                insert.CommandText = $"insert into {DestinationTableName} values ({string.Join(", ", insert.Parameters.List.Select(p => p.ParameterName))})";
                insert.ExecuteNonQuery();
            }
        }
    }
}
