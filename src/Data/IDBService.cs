/*
 * Declares the calls a service runs against a database and the factory that hands out database
 * sessions by key. IDBServiceBase holds the calls, and IDBService adds Dispose so a caller can
 * release a session's connection. IDBFactory returns a new IDBService for a connection key and
 * read-only flag; FileDBFactory, for example, turns these into a connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace ALVOVIA.Data
{
    /// <summary>
    /// The queries and commands that a service runs on its database.
    /// </summary>
    public interface IDBServiceBase
    {
        /// <summary>
        /// Selector forms: the caller builds each row's value from the reader, and all rows are
        /// returned in reader order.
        /// </summary>
        Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, Task<T>> selectorAsync, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);
        Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);
        /// <summary>
        /// For several result sets: the selector receives the reader once and walks its rows and
        /// NextResult itself.
        /// </summary>
        Task GetMultipleDataListAsync(string query, List<DBParameter> parameters, Action<IDataReader> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);
        void GetMultipleDataList(string query, List<DBParameter> parameters, Action<IDataReader> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);
        /// <summary>
        /// Mapping form: columns fill T's public settable properties by name, ignoring case, so T
        /// needs a parameterless constructor.
        /// </summary>
        Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new();
        /// <summary>
        /// Single-row forms read only the first row; when there is no row they give default(T).
        /// </summary>
        Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, Task<T>> selectorAsync, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);
        Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);
        Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new();
        Task<int> ExecuteSqlCommandAsync(string query, params object[] parameters);
        Task<int> ExecuteSqlCommandAsync(string query, List<DBParameter> parameters = null, int commandTimeout = 30);
        List<T> GetEntityDataList<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);
        List<T> GetEntityDataList<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new();
        T GetEntityData<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30);
        T GetEntityData<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new();
        int ExecuteSqlCommand(string query, params object[] parameters);
        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery.
        /// </summary>
        int ExecuteSqlCommand(string query, List<DBParameter> parameters = null, int commandTimeout = 30);
        /// <summary>
        /// The DataSet forms keep every result set, as Table, Table1 and so on; the DataTable forms
        /// keep only the first.
        /// </summary>
        Task<DataSet> GetDataSetAsync(string query, List<DBParameter> parameters = null, int commandTimeout = 30);
        Task<DataTable> GetDataTableAsync(string query, List<DBParameter> parameters = null, int commandTimeout = 30);
        DataSet GetDataSet(string query, List<DBParameter> parameters = null, int commandTimeout = 30);
        DataTable GetDataTable(string query, List<DBParameter> parameters = null, int commandTimeout = 30);
    }

    /// <summary>
    /// One database session: the queries of IDBServiceBase, released by Dispose.
    /// </summary>
    public interface IDBService : IDBServiceBase, IDisposable
    {
    }

    /// <summary>
    /// Made by the application, which alone knows its connections: a new IDBService for a
    /// connection key and read-only setting.
    /// </summary>
    public interface IDBFactory
    {
        /// <summary>
        /// isReadOnly is nullable, and FileDBFactory treats only true as read-only.
        /// </summary>
        IDBService GetDbContext(string connectionKey, bool? isReadOnly);
    }
}
