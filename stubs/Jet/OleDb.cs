// Stand-in for the Jet OLE DB provider (System.Data.OleDb), which Mono does not implement: the classes
// and members that src/Common.cs calls, doing the work with Mono.Data.Sqlite on the file that the
// connection string's Data Source names (UserInfo.mdb and update.mdb are SQLite files here).
// src/DBUpd.csproj compiles it into DBUpd off Windows only.
using System;
using System.Collections.Generic;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : DbConnection
    {
        string connectionString;
        internal SqliteConnection Sqlite;

        public OleDbConnection() { }

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value;
                var builder = new DbConnectionStringBuilder { ConnectionString = value };
                Sqlite = new SqliteConnection("Data Source=" + builder["Data Source"]);
            }
        }

        public override ConnectionState State => Sqlite?.State ?? ConnectionState.Closed;
        public override string Database => Sqlite.Database;
        public override string DataSource => Sqlite.DataSource;
        public override string ServerVersion => Sqlite.ServerVersion;
        public override void Open() => Sqlite.Open();
        public override void Close() => Sqlite?.Close();
        public override void ChangeDatabase(string databaseName) => Sqlite.ChangeDatabase(databaseName);
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Sqlite.BeginTransaction(isolationLevel);
        protected override DbCommand CreateDbCommand() => Sqlite.CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }

    public class OleDbCommand : IDisposable
    {
        public string CommandText { get; set; }
        public OleDbConnection Connection { get; set; }
        public CommandType CommandType { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public OleDbCommand() { }

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        // OLE DB binds ? placeholders by position, so the values go to SQLite without their names.
        // A stored procedure is an Access saved query, which is a SQLite view of that name here.
        internal SqliteCommand Sqlite()
        {
            var text = CommandType == CommandType.StoredProcedure ? "select * from [" + CommandText + "]" : CommandText;
            var command = new SqliteCommand(text, Connection.Sqlite);
            foreach (var parameter in Parameters)
                command.Parameters.Add(new SqliteParameter { Value = parameter.Value });
            return command;
        }

        public int ExecuteNonQuery()
        {
            using (var command = Sqlite())
                return command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            using (var command = Sqlite())
                return command.ExecuteScalar();
        }

        public OleDbDataReader ExecuteReader(CommandBehavior behavior)
        {
            var command = Sqlite();
            return new OleDbDataReader(command, command.ExecuteReader(behavior));
        }

        public void Dispose() { }
    }

    public class OleDbParameter
    {
        public object Value { get; set; }

        // The name is not kept: values are bound by position.
        public OleDbParameter(string name, object value)
        {
            Value = value;
        }
    }

    public class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            var parameter = new OleDbParameter(parameterName, value);
            Add(parameter);
            return parameter;
        }
    }

    public class OleDbDataAdapter : IDisposable
    {
        public OleDbCommand SelectCommand { get; set; }

        public OleDbDataAdapter(string selectCommandText, string selectConnectionString)
        {
            SelectCommand = new OleDbCommand(selectCommandText, new OleDbConnection(selectConnectionString));
        }

        // Like OLE DB's adapter, it opens a closed connection for the fill and closes it again.
        public int Fill(DataTable dataTable)
        {
            var connection = SelectCommand.Connection;
            bool closed = connection.State == ConnectionState.Closed;
            if (closed)
                connection.Open();
            try
            {
                using (var command = SelectCommand.Sqlite())
                using (var reader = command.ExecuteReader())
                    dataTable.Load(reader);
            }
            finally
            {
                if (closed)
                    connection.Close();
            }
            return dataTable.Rows.Count;
        }

        public void Dispose() => SelectCommand.Connection.Dispose();
    }

    // SQLite keeps a closed connection's file open until its commands are disposed, so the reader
    // disposes the command that it came from.
    public class OleDbDataReader : IDisposable
    {
        readonly SqliteCommand command;
        readonly SqliteDataReader reader;

        internal OleDbDataReader(SqliteCommand command, SqliteDataReader reader)
        {
            this.command = command;
            this.reader = reader;
        }

        public bool Read() => reader.Read();
        public object this[string name] => reader[name];

        public void Dispose()
        {
            reader.Dispose();
            command.Dispose();
        }
    }
}
