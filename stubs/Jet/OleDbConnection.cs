// Stand-in for the Jet OLE DB provider (System.Data.OleDb), written for this project, over SQLite
// (Mono.Data.Sqlite). The connection string's "Data Source" is the SQLite file; the other keys
// (Provider, Jet OLEDB:..., User ID, ...) are ignored.
#pragma warning disable CS0436
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : DbConnection
    {
        private string _connectionString;
        private SqliteConnection _inner;

        public OleDbConnection() { }
        public OleDbConnection(string connectionString) { _connectionString = connectionString; }

        public override string ConnectionString
        {
            get { return _connectionString ?? string.Empty; }
            set
            {
                if (_inner != null) throw new InvalidOperationException("The connection is open.");
                _connectionString = value;
            }
        }

        /// <summary>The SQLite file named by "Data Source", with a Windows path made a local one.</summary>
        public override string DataSource
        {
            get
            {
                var b = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
                object v;
                string path = b.TryGetValue("Data Source", out v) ? Convert.ToString(v).Trim() : string.Empty;
                if (Path.DirectorySeparatorChar == '/' && path.Length > 0)
                {
                    // the native SQLite library does not see MONO_IOMAP: map "C:\a\b.dat" to "/a/b.dat"
                    path = path.Replace('\\', '/');
                    if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0])) path = path.Substring(2);
                }
                return path;
            }
        }

        public override string Database { get { return string.Empty; } }
        /// <summary>
        /// A fixed string, returned even while the connection is closed. The OleDb class asks the
        /// provider for this value and throws InvalidOperationException when the connection is
        /// closed.
        /// </summary>
        public override string ServerVersion { get { return "04.00.0000"; } }
        public override ConnectionState State { get { return _inner == null ? ConnectionState.Closed : ConnectionState.Open; } }
        internal SqliteConnection Inner
        {
            get { if (_inner == null) throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed."); return _inner; }
        }

        public override void Open()
        {
            if (_inner != null) throw new InvalidOperationException("The connection is already open.");
            string file = DataSource;
            if (file.Length == 0) throw new ArgumentException("The connection string has no Data Source.");
            var b = new DbConnectionStringBuilder();
            b["Data Source"] = file;
            var c = new SqliteConnection(b.ConnectionString);
            c.Open();
            _inner = c;
        }

        public override void Close()
        {
            if (_inner == null) return;
            _inner.Dispose();
            _inner = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        public new OleDbCommand CreateCommand() { return new OleDbCommand(null, this); }
        protected override DbCommand CreateDbCommand() { return CreateCommand(); }

        /// <summary>
        /// This always throws, so BeginTransaction fails. The OleDb class starts a real transaction
        /// on an open Jet connection.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel level) { throw new NotSupportedException("The callers use no transactions."); }

        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException("Jet has no databases to change to."); }
    }
}
