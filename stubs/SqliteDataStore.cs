// Stand-in for the host's data manager plugin (the agent's data store): not the real one.
// It keeps the tables in one SQLite file; every value goes as a parameter and is stored as text.
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Torritix.Client.Framework.Common.PluginConditions;

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager
{
    public sealed class SqliteDataStore : IDataStore, IFrameworkPluginConditionNotification
    {
        private readonly SqliteConnection _connection;
        private readonly object _gate = new object();
        private PluginCondition _condition = new PluginRunningCondition();

        public SqliteDataStore(string path)
        {
            // No pooling, so that Connect() opens the file as it is then, a new one included.
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            _connection.Open();
        }

        public event EventHandler PluginConditionChangeHandler;

        public Task<PluginCondition> CurrentConditionAsync() => Task.FromResult(_condition);

        /// <summary>Closes the connection and reports an error condition.</summary>
        public void Disconnect()
        {
            lock (_gate) _connection.Close();
            ChangeCondition(new PluginErrorCondition());
        }

        /// <summary>Opens the connection again and reports a running condition.</summary>
        public void Connect()
        {
            lock (_gate) _connection.Open();
            ChangeCondition(new PluginRunningCondition());
        }

        // The version and disposition are not used: tables are made only where missing, and rows kept.
        public Task<RegisteredObject> CreateTableReferenceAsync(string name, VersionInfo version, ColumnInfo[] columns,
            CreationDisposition disposition, CancellationToken ct)
        {
            // Strings, Guids and DateTimeOffsets, the only column types, are all stored as text.
            var definitions = columns.Select(c => $"\"{c.Name}\" TEXT {(c.Constraint == ColumnConstraint.NotNull ? "NOT NULL" : "NULL")}");
            Execute($"CREATE TABLE IF NOT EXISTS \"{name}\" ({string.Join(", ", definitions)})", [], command => command.ExecuteNonQuery(), ct);
            return Task.FromResult(new RegisteredObject(name));
        }

        /// <summary>A parameter for the column, its value as text whatever the DbType: null as DBNull, a time in UTC (so text order is time order).</summary>
        public Task<IDbDataParameter> CreateParameterAsync(string column, object value, DbType type, CancellationToken ct)
        {
            var text = value switch
            {
                null => DBNull.Value,
                DateTimeOffset time => time.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                _ => (object)Convert.ToString(value, CultureInfo.InvariantCulture),
            };
            return Task.FromResult<IDbDataParameter>(new SqliteParameter("@" + column, text) { SourceColumn = column });
        }

        public Task<int> CreateRecordByReferenceAsync(RegisteredObject table, IDbDataParameter[] values, CancellationToken ct)
        {
            var columns = string.Join(", ", values.Select(v => $"\"{v.SourceColumn}\""));
            var sql = $"INSERT INTO \"{table.Name}\" ({columns}) VALUES ({string.Join(", ", values.Select(v => v.ParameterName))})";
            return Task.FromResult(Execute(sql, values, command => command.ExecuteNonQuery(), ct));
        }

        // The columns (src passes null) are not used: every column is read.
        public Task<DataSet> ReadRecordByReferenceAsync(RegisteredObject table,
            (IDbDataParameter Parameter, string Operator)[] conditions, string[] columns, CancellationToken ct)
        {
            // No conditions read every row.
            var where = conditions.Length == 0 ? "" : $" WHERE {string.Join(" AND ", conditions.Select(c => Condition(c.Parameter, c.Operator)))}";
            var sql = $"SELECT * FROM \"{table.Name}\"{where}";
            return Task.FromResult(Execute(sql, conditions.Select(c => c.Parameter), command =>
            {
                using var reader = command.ExecuteReader();
                var rows = new DataTable(table.Name);
                rows.Load(reader);
                var set = new DataSet();
                set.Tables.Add(rows);
                return set;
            }, ct));
        }

        // The second condition and its join (src passes them null) are not used.
        public Task<int> DeleteRecordByReferenceAsync(RegisteredObject table, IDbDataParameter parameter, string @operator,
            IDbDataParameter secondParameter, string secondOperator, string joinOperator, CancellationToken ct)
        {
            var sql = $"DELETE FROM \"{table.Name}\" WHERE {Condition(parameter, @operator)}";
            return Task.FromResult(Execute(sql, [parameter], command => command.ExecuteNonQuery(), ct));
        }

        public Task<DateTimeOffset> ParseDateTimeDbFormatAsync(string value, CancellationToken ct) =>
            Task.FromResult(DateTimeOffset.Parse(value, CultureInfo.InvariantCulture));

        private static string Condition(IDbDataParameter parameter, string @operator) =>
            $"\"{parameter.SourceColumn}\" {@operator} {parameter.ParameterName}";

        private T Execute<T>(string sql, IEnumerable<IDbDataParameter> parameters, Func<SqliteCommand, T> run, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            lock (_gate)
            {
                using var command = _connection.CreateCommand();
                command.CommandText = sql;
                foreach (var parameter in parameters) command.Parameters.Add(parameter);
                return run(command);
            }
        }

        private void ChangeCondition(PluginCondition condition)
        {
            _condition = condition;
            PluginConditionChangeHandler?.Invoke(this, EventArgs.Empty);
        }
    }
}
