// Stand-in for the Finisar.SQLite library, which no package registry serves: only the members
// this project calls, handing the work on to Mono.Data.Sqlite.
using System;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
    public class SQLiteException : Exception
    {
        public SQLiteException(string message, Exception inner) : base(message, inner) { }
    }

    public class SQLiteConnection : IDisposable
    {
        internal SqliteConnection connection;

        /// <summary>
        /// Takes "Data Source=...;Version=3;New=True;Compress=True". Only the path is handed on,
        /// with its backslashes turned into '/', since the native library does not see MONO_IOMAP.
        /// </summary>
        public SQLiteConnection(string connectionString)
        {
            string path = Regex.Match(connectionString, "Data Source=([^;]*)").Groups[1].Value;
            connection = new SqliteConnection("Data Source=" + path.Replace('\\', '/') + ";Version=3");
        }

        public void Open()
        {
            try { connection.Open(); }
            catch (SqliteException e) { throw new SQLiteException(e.Message, e); }
        }

        public void Close() { connection.Close(); }

        public void Dispose() { connection.Dispose(); }
    }

    public class SQLiteCommand : IDisposable
    {
        private SqliteCommand command;

        public SQLiteConnection Connection { get; set; }

        public SQLiteCommand(string query, SQLiteConnection connection)
        {
            Connection = connection;
            command = new SqliteCommand(query);
        }

        /// <summary>
        /// Several statements give the sum of the rows they changed.
        /// </summary>
        public int ExecuteNonQuery()
        {
            try
            {
                command.Connection = Connection.connection;
                return command.ExecuteNonQuery();
            }
            catch (SqliteException e) { throw new SQLiteException(e.Message, e); }
        }

        public SQLiteDataReader ExecuteReader()
        {
            try
            {
                command.Connection = Connection.connection;
                return new SQLiteDataReader(command.ExecuteReader());
            }
            catch (SqliteException e) { throw new SQLiteException(e.Message, e); }
        }

        public void Dispose() { command.Dispose(); }
    }

    public class SQLiteDataReader
    {
        private SqliteDataReader reader;

        internal SQLiteDataReader(SqliteDataReader reader) { this.reader = reader; }

        public bool Read()
        {
            try { return reader.Read(); }
            catch (SqliteException e) { throw new SQLiteException(e.Message, e); }
        }

        public void Close() { reader.Close(); }

        /// <summary>
        /// Values as Mono.Data.Sqlite gives them: DateTime for DateTime columns, DBNull for NULL.
        /// </summary>
        public object this[string column] { get { return reader[column]; } }
    }
}
