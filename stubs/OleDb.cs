// Stand-in for the Jet 4.0 OLE DB provider (Mono's System.Data.OleDb is an empty shell). It holds
// only the members that Access calls and hands the work on to SQLite through Mono.Data.Sqlite:
// the Data Source names an SQLite file, ? placeholders are bound by position, a Jet #date# literal
// is read in the invariant (US, month first) form whatever the culture, and dates are stored as
// sortable text.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public enum OleDbType { Date = 7 }

    public class OleDbConnection
    {
        internal readonly SqliteConnection sqlite;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder jet = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string file = ((string)jet["Data Source"]).Replace('\\', Path.DirectorySeparatorChar);
            sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, FailIfMissing = true }.ToString());
        }

        public void Open() { sqlite.Open(); }

        public void Close() { sqlite.Close(); }
    }

    public class OleDbParameter
    {
        public object Value { get; set; }
    }

    public class OleDbParameterCollection
    {
        internal readonly List<OleDbParameter> list = new List<OleDbParameter>();

        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            return Add(new OleDbParameter { Value = value });
        }

        public OleDbParameter Add(string parameterName, OleDbType oleDbType)
        {
            return Add(new OleDbParameter());
        }

        private OleDbParameter Add(OleDbParameter parameter)
        {
            list.Add(parameter);
            return parameter;
        }
    }

    public class OleDbCommand
    {
        private readonly string commandText;
        private readonly OleDbConnection connection;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            commandText = cmdText;
            this.connection = connection;
            Parameters = new OleDbParameterCollection();
        }

        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = ToSqlite())
            {
                return command.ExecuteNonQuery();
            }
        }

        internal SqliteCommand ToSqlite()
        {
            SqliteCommand command = connection.sqlite.CreateCommand();
            int next = 0;
            command.CommandText = Regex.Replace(commandText, @"\?|#([^#]*)#", match =>
            {
                object value = match.Value == "?" ? Parameters.list[next++].Value : DateTime.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                command.Parameters.Add(new SqliteParameter { Value = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) : value });
                return "?";
            });
            return command;
        }
    }

    public class OleDbDataAdapter
    {
        public OleDbCommand SelectCommand { get; set; }

        public int Fill(DataTable dataTable)
        {
            using (SqliteCommand command = SelectCommand.ToSqlite())
            {
                return new SqliteDataAdapter(command).Fill(dataTable);
            }
        }
    }
}
