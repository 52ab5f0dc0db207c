// Stand-in for the Jet OLE DB provider (System.Data.OleDb), written for this project, over SQLite
// (Mono.Data.Sqlite): the data adapter, for Fill into a DataSet or DataTable through the select command.
#pragma warning disable CS0436
using System.Data.Common;

namespace System.Data.OleDb
{
    public sealed class OleDbDataAdapter : DbDataAdapter
    {
        public OleDbDataAdapter() { }
        public OleDbDataAdapter(OleDbCommand selectCommand) { SelectCommand = selectCommand; }
        public OleDbDataAdapter(string selectCommandText, OleDbConnection connection) : this(new OleDbCommand(selectCommandText, connection)) { }
        public OleDbDataAdapter(string selectCommandText, string connectionString)
            : this(new OleDbCommand(selectCommandText, new OleDbConnection(connectionString))) { }

        public new OleDbCommand SelectCommand { get { return (OleDbCommand)base.SelectCommand; } set { base.SelectCommand = value; } }
    }
}
