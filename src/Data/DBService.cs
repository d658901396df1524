/*
 * Runs SQL on one ADO.NET connection in sync and async forms, returning affected-row counts,
 * mapped entities, caller-selected values, or loaded DataTable and DataSet objects. Every public
 * method funnels into three layers of private helpers. Run and RunAsync open the connection if
 * needed and build a command that is disposed after use. Read and ReadAsync add a reader that is
 * disposed before they return. ReadRows and ReadRowsAsync loop over rows up to a cap. Lists and
 * tables are filled while the reader is still open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ALVOVIA.Data
{
    /// <summary>
    /// Runs the queries and commands on one ADO.NET connection of any provider. The connection is
    /// opened on first use and disposed with the service.
    /// </summary>
    public class DBService : IDBService
    {
        /// <summary>
        /// The only state: every call on this instance shares this connection, and Dispose disposes
        /// it, so the service owns the connection it is given.
        /// </summary>
        DbConnection _connection = null;
        public DBService(DbConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// The row-reading overloads differ only in selector and cap. int.MaxValue reads every row,
        /// while the single-row forms pass 1 and take FirstOrDefault, which is default(T) (null for
        /// classes) when no row comes back.
        /// </summary>
        public Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, Task<T>> selectorAsync, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            return ReadRowsAsync(query, parameters, selectorAsync, commandBehavior, commandTimeout, int.MaxValue);
        }
        public Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            // A sync selector is wrapped in Task.FromResult so one async row loop serves both
            // selector kinds.
            return ReadRowsAsync(query, parameters, reader => Task.FromResult(selector(reader)), commandBehavior, commandTimeout, int.MaxValue);
        }
        public Task GetMultipleDataListAsync(string query, List<DBParameter> parameters, Action<IDataReader> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            // The selector gets the reader before any row is read and must call Read and
            // NextResult itself; true is a throwaway result because ReadAsync needs one.
            return ReadAsync(query, parameters, commandBehavior, commandTimeout, reader => { selector(reader); return Task.FromResult(true); });
        }
        public void GetMultipleDataList(string query, List<DBParameter> parameters, Action<IDataReader> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            Read(query, parameters, commandBehavior, commandTimeout, reader => { selector(reader); return true; });
        }
        public Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
        {
            return ReadRowsAsync(query, parameters, reader => Task.FromResult(Map<T>(reader)), commandBehavior, commandTimeout, int.MaxValue);
        }
        public async Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, Task<T>> selectorAsync, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            return (await ReadRowsAsync(query, parameters, selectorAsync, commandBehavior, commandTimeout, 1)).FirstOrDefault();
        }
        public async Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            return (await ReadRowsAsync(query, parameters, reader => Task.FromResult(selector(reader)), commandBehavior, commandTimeout, 1)).FirstOrDefault();
        }
        public async Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
        {
            return (await ReadRowsAsync(query, parameters, reader => Task.FromResult(Map<T>(reader)), commandBehavior, commandTimeout, 1)).FirstOrDefault();
        }
        public Task<int> ExecuteSqlCommandAsync(string query, params object[] parameters)
        {
            return RunAsync(query, parameters, 30, command => command.ExecuteNonQueryAsync());
        }
        public Task<int> ExecuteSqlCommandAsync(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            return RunAsync(query, parameters, commandTimeout, command => command.ExecuteNonQueryAsync());
        }
        public List<T> GetEntityDataList<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            return ReadRows(query, parameters, selector, commandBehavior, commandTimeout, int.MaxValue);
        }
        public List<T> GetEntityDataList<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
        {
            // Map<T> is passed as a method group, so a new T is built from each row by column
            // name.
            return ReadRows(query, parameters, Map<T>, commandBehavior, commandTimeout, int.MaxValue);
        }
        public T GetEntityData<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            return ReadRows(query, parameters, selector, commandBehavior, commandTimeout, 1).FirstOrDefault();
        }
        public T GetEntityData<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
        {
            return ReadRows(query, parameters, Map<T>, commandBehavior, commandTimeout, 1).FirstOrDefault();
        }
        public int ExecuteSqlCommand(string query, params object[] parameters)
        {
            return Run(query, parameters, 30, command => command.ExecuteNonQuery());
        }
        public int ExecuteSqlCommand(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            return Run(query, parameters, commandTimeout, command => command.ExecuteNonQuery());
        }
        public Task<DataSet> GetDataSetAsync(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            return ReadAsync(query, parameters, CommandBehavior.Default, commandTimeout, reader => Task.FromResult(LoadDataSet(reader)));
        }
        public Task<DataTable> GetDataTableAsync(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            return ReadAsync(query, parameters, CommandBehavior.Default, commandTimeout, reader => Task.FromResult(LoadDataTable(reader)));
        }
        public DataSet GetDataSet(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            return Read(query, parameters, CommandBehavior.Default, commandTimeout, LoadDataSet);
        }
        public DataTable GetDataTable(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            return Read(query, parameters, CommandBehavior.Default, commandTimeout, LoadDataTable);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        // A DbParameter is added as it is, a DBParameter by name, any other value as @p{position}.
        DbCommand CreateCommand(string query, IEnumerable<object> parameters, int commandTimeout)
        {
            var command = _connection.CreateCommand();
            command.CommandText = query;
            command.CommandTimeout = commandTimeout;
            int position = 0;
            // A null list adds no parameters. The List<DBParameter> overloads arrive here through
            // IEnumerable<object> covariance.
            foreach (var parameter in parameters ?? Enumerable.Empty<object>())
            {
                var dbParameter = parameter as DbParameter;
                if (dbParameter == null)
                {
                    // position counts every entry, DbParameter and DBParameter included, so a
                    // plain value is named by its index in the whole list. With ("Paper", a @size
                    // parameter), "Paper" is @p0; with (a @name DBParameter, 5), the 5 is @p1.
                    var named = parameter as DBParameter ?? new DBParameter($"@p{position}", parameter);
                    dbParameter = command.CreateParameter();
                    dbParameter.ParameterName = named.Name;
                    // ADO.NET takes DBNull.Value, not null, as SQL NULL.
                    dbParameter.Value = named.Value ?? DBNull.Value;
                }
                command.Parameters.Add(dbParameter);
                position++;
            }
            return command;
        }

        TResult Run<TResult>(string query, IEnumerable<object> parameters, int commandTimeout, Func<DbCommand, TResult> run)
        {
            // Opens lazily and leaves the connection open for later calls; the State check also
            // reopens a connection closed by a reader run with CommandBehavior.CloseConnection.
            if (_connection.State != ConnectionState.Open) _connection.Open();
            using (var command = CreateCommand(query, parameters, commandTimeout))
            {
                // The command is disposed as soon as run returns, so run must finish all its work
                // with the command first.
                return run(command);
            }
        }
        async Task<TResult> RunAsync<TResult>(string query, IEnumerable<object> parameters, int commandTimeout, Func<DbCommand, Task<TResult>> run)
        {
            if (_connection.State != ConnectionState.Open) await _connection.OpenAsync();
            using (var command = CreateCommand(query, parameters, commandTimeout))
            {
                // Awaited inside the using block so the command is not disposed while the async
                // work is still running.
                return await run(command);
            }
        }

        TResult Read<TResult>(string query, IEnumerable<object> parameters, CommandBehavior commandBehavior, int commandTimeout, Func<DbDataReader, TResult> read)
        {
            return Run(query, parameters, commandTimeout, command =>
            {
                using (var reader = command.ExecuteReader(commandBehavior))
                {
                    // The reader is disposed right after read returns, so read must materialize
                    // its result and return nothing lazy over the reader.
                    return read(reader);
                }
            });
        }
        Task<TResult> ReadAsync<TResult>(string query, IEnumerable<object> parameters, CommandBehavior commandBehavior, int commandTimeout, Func<DbDataReader, Task<TResult>> read)
        {
            return RunAsync(query, parameters, commandTimeout, async command =>
            {
                using (var reader = await command.ExecuteReaderAsync(commandBehavior))
                {
                    return await read(reader);
                }
            });
        }

        List<T> ReadRows<T>(string query, IEnumerable<object> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior, int commandTimeout, int most)
        {
            return Read(query, parameters, commandBehavior, commandTimeout, reader =>
            {
                var items = new List<T>();
                while (items.Count < most && reader.Read()) items.Add(selector(reader));
                return items;
            });
        }
        Task<List<T>> ReadRowsAsync<T>(string query, IEnumerable<object> parameters, Func<IDataReader, Task<T>> selectorAsync, CommandBehavior commandBehavior, int commandTimeout, int most)
        {
            return ReadAsync(query, parameters, commandBehavior, commandTimeout, async reader =>
            {
                var items = new List<T>();
                while (items.Count < most && await reader.ReadAsync()) items.Add(await selectorAsync(reader));
                return items;
            });
        }

        // Each column sets the public writable property of its name, case ignored; DBNull leaves it.
        static T Map<T>(IDataReader reader) where T : new()
        {
            // Held as object so that, for a struct T, SetValue fills this single box rather than a
            // copy.
            object item = new T();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // The lookup ignores case, so a column named "id" sets Id.
                var property = typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // Columns without a matching property, or whose property has no public setter, are
                // skipped; a DBNull value leaves the property at its default.
                if (property?.GetSetMethod() == null || reader.IsDBNull(i)) continue;
                // Convert.ChangeType cannot target Nullable<T>, so an int? property is converted
                // to int. A SQLite integer read as Int64 becomes Int32 this way.
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(item, Convert.ChangeType(reader.GetValue(i), type));
            }
            return (T)item;
        }

        static DataTable LoadDataTable(DbDataReader reader)
        {
            var table = new DataTable();
            // Load reads only the current result set; with a two-statement query the second result
            // is dropped.
            table.Load(reader);
            return table;
        }

        // Tables are named as a data adapter names them: Load would name an unnamed table after its
        // source table, and two result sets of one table would then clash.
        static DataSet LoadDataSet(DbDataReader reader)
        {
            var dataSet = new DataSet();
            // Each Load moves the reader on to the next result set and closes it after the last
            // one, so this loop adds one table per result set.
            while (!reader.IsClosed)
            {
                var table = dataSet.Tables.Add(dataSet.Tables.Count == 0 ? "Table" : $"Table{dataSet.Tables.Count}");
                table.Load(reader);
            }
            return dataSet;
        }
    }
}
