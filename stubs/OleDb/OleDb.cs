// Stand-in for System.Data.OleDb and the Visual FoxPro OLE DB provider, used off Windows: only the members
// that VFPHelper calls, doing the provider's work on free tables (.dbf) itself (FoxSql.cs, DbfTable.cs).
using System.Collections.Generic;
using System.IO;

namespace System.Data.OleDb
{
    /// <summary>
    /// A connection: its Data Source is the folder that relative table paths are taken from
    /// </summary>
    public class OleDbConnection : IDisposable
    {
        internal string DataSource = Directory.GetCurrentDirectory();

        /// <summary>
        /// Tables changed under the open transaction, written at Commit; null outside a transaction
        /// </summary>
        internal Dictionary<string, DbfTable> Pending;

        public OleDbConnection(string connectionString)
        {
            foreach (string part in connectionString.Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals > 0 && part.Substring(0, equals).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    DataSource = part.Substring(equals + 1).Trim();
                }
            }
        }

        public void Open()
        {
        }

        public OleDbTransaction BeginTransaction()
        {
            Pending = new Dictionary<string, DbfTable>();
            return new OleDbTransaction(this);
        }

        public void Dispose()
        {
            Pending = null;
        }
    }

    public class OleDbTransaction
    {
        private readonly OleDbConnection connection;

        internal OleDbTransaction(OleDbConnection connection)
        {
            this.connection = connection;
        }

        public void Commit()
        {
            foreach (DbfTable table in connection.Pending.Values)
            {
                table.Save();
            }
            connection.Pending = null;
        }

        public void Rollback()
        {
            connection.Pending = null;
        }
    }

    public class OleDbParameter
    {
        internal readonly object Value;

        public OleDbParameter(string name, object value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// The parameters of a command, taken by the ? marks of its SQL in order
    /// </summary>
    public class OleDbParameterCollection
    {
        internal readonly List<object> Values = new List<object>();

        public void AddRange(Array values)
        {
            foreach (OleDbParameter parameter in values)
            {
                Values.Add(parameter.Value);
            }
        }
    }

    public class OleDbCommand
    {
        public string CommandText { get; set; }

        public OleDbConnection Connection { get; set; }

        public OleDbTransaction Transaction { get; set; }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public OleDbCommand()
        {
        }

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        /// <summary>
        /// Runs the statement: outside a transaction what it changes is written at once
        /// </summary>
        internal int Run(out DataTable result)
        {
            Dictionary<string, DbfTable> tables = Connection.Pending ?? new Dictionary<string, DbfTable>();
            int rows = new FoxSql(CommandText, Connection.DataSource, tables, Parameters.Values).Execute(out result);
            if (Connection.Pending == null)
            {
                foreach (DbfTable table in tables.Values)
                {
                    table.Save();
                }
            }
            return rows;
        }

        public int ExecuteNonQuery()
        {
            return Run(out DataTable result);
        }

        public object ExecuteScalar()
        {
            Run(out DataTable result);
            return result != null && result.Rows.Count > 0 ? result.Rows[0][0] : null;
        }
    }

    public class OleDbDataAdapter
    {
        private readonly OleDbCommand selectCommand;

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            this.selectCommand = selectCommand;
        }

        public int Fill(DataTable dataTable)
        {
            selectCommand.Run(out DataTable result);
            if (result == null)
            {
                return 0;
            }
            dataTable.Merge(result);
            return result.Rows.Count;
        }
    }
}
