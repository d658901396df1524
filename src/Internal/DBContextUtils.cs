/*
 * Runs database queries for a service manager by borrowing a short-lived IDBService for every
 * single call. DBContextBase holds all the query overloads, and each of them asks its subclass for
 * a fresh service, forwards its arguments unchanged and disposes the service before returning.
 * DBContextUtils gets that service from a ServiceManger, while DBContextUtilsFactory gets it from
 * a ServiceMangerFactory using a stored connection key and read-only flag. No service is held
 * between calls, so an instance carries no query state of its own.
 */
using ALVOVIA.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace ALVOVIA.Service.Core.Services.Internal
{
    /// <summary>
    /// Subclasses supply only GetDBService; every public method follows the same acquire, forward,
    /// dispose shape, and a new overload keeps the class stateless only if it does the same instead
    /// of holding a service in a field.
    /// </summary>
    internal abstract class DBContextBase : ALVOVIA.Utils.DisposableBase, IDBServiceBase
    {
        /// <summary>
        /// Called once per query method; the service it returns is owned by that method and
        /// disposed by its using block, so an implementation must hand out a service the caller may
        /// dispose, not a shared one.
        /// </summary>
        protected abstract IDBService GetDBService();
        /// <summary>
        /// The await sits inside the using block, so the service is disposed only after the task
        /// has completed; returning the task without awaiting it would dispose the service while
        /// the query and the async selector could still be running.
        /// </summary>
        public async Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, Task<T>> selectorAsync, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return await dbService.GetEntityDataListAsync<T>(query, parameters, selectorAsync, commandBehavior, commandTimeout);
            }
        }
        public async Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return await dbService.GetEntityDataListAsync<T>(query, parameters, selector, commandBehavior, commandTimeout);
            }
        }

        /// <summary>
        /// Returns no value, so a caller gets its data only through what the selector does with the
        /// reader it is handed.
        /// </summary>
        public async Task GetMultipleDataListAsync(string query, List<DBParameter> parameters, Action<IDataReader> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                await dbService.GetMultipleDataListAsync(query, parameters, selector, commandBehavior, commandTimeout);
            }
        }

        /// <summary>
        /// Synchronous counterpart of the method above; the service is disposed as soon as the
        /// forwarded call returns.
        /// </summary>
        public void GetMultipleDataList(string query, List<DBParameter> parameters, Action<IDataReader> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                dbService.GetMultipleDataList(query, parameters, selector, commandBehavior, commandTimeout);
            }
        }

        /// <summary>
        /// Overloads constrained to new() take no selector, so turning rows into T is left entirely
        /// to IDBService; an omitted parameter list is passed on as null.
        /// </summary>
        public async Task<List<T>> GetEntityDataListAsync<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
        {
            using (var dbService = GetDBService())
            {
                return await dbService.GetEntityDataListAsync<T>(query, parameters, commandBehavior, commandTimeout);
            }
        }
        public async Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, Task<T>> selectorAsync, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return await dbService.GetEntityDataAsync<T>(query, parameters, selectorAsync, commandBehavior, commandTimeout);
            }
        }
        public async Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return await dbService.GetEntityDataAsync<T>(query, parameters, selector, commandBehavior, commandTimeout);
            }
        }
        public async Task<T> GetEntityDataAsync<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
        {
            using (var dbService = GetDBService())
            {
                return await dbService.GetEntityDataAsync<T>(query, parameters, commandBehavior, commandTimeout);
            }
        }
        /// <summary>
        /// This overload forwards loose values as an object array, while the next takes DBParameter
        /// objects plus a timeout; a List&lt;DBParameter&gt; passed as the only extra argument
        /// binds to the next one, because it matches that parameter exactly without params
        /// expansion.
        /// </summary>
        public async Task<int> ExecuteSqlCommandAsync(string query, params object[] parameters)
        {
            using (var dbService = GetDBService())
            {
                return await dbService.ExecuteSqlCommandAsync(query, parameters);
            }
        }
        public async Task<int> ExecuteSqlCommandAsync(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return await dbService.ExecuteSqlCommandAsync(query, parameters, commandTimeout);
            }
        }

        public List<T> GetEntityDataList<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return dbService.GetEntityDataList<T>(query, parameters, selector, commandBehavior, commandTimeout);
            }
        }


        public List<T> GetEntityDataList<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
        {
            using (var dbService = GetDBService())
            {
                return dbService.GetEntityDataList<T>(query, parameters, commandBehavior, commandTimeout);
            }
        }

        public T GetEntityData<T>(string query, List<DBParameter> parameters, Func<IDataReader, T> selector, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return dbService.GetEntityData<T>(query, parameters, selector, commandBehavior, commandTimeout);
            }
        }

        public T GetEntityData<T>(string query, List<DBParameter> parameters = null, CommandBehavior commandBehavior = CommandBehavior.Default, int commandTimeout = 30) where T : new()
        {
            using (var dbService = GetDBService())
            {
                return dbService.GetEntityData<T>(query, parameters, commandBehavior, commandTimeout);
            }
        }

        public int ExecuteSqlCommand(string query, params object[] parameters)
        {
            using (var dbService = GetDBService())
            {
                return dbService.ExecuteSqlCommand(query, parameters);
            }
        }
        public int ExecuteSqlCommand(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return dbService.ExecuteSqlCommand(query, parameters, commandTimeout);
            }
        }

        /// <summary>
        /// The caller receives the DataSet after the service that filled it has already been
        /// disposed.
        /// </summary>
        public async Task<DataSet> GetDataSetAsync(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return await dbService.GetDataSetAsync(query, parameters, commandTimeout);
            }
        }

        public async Task<DataTable> GetDataTableAsync(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return await dbService.GetDataTableAsync(query, parameters, commandTimeout);
            }
        }

        public DataSet GetDataSet(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return dbService.GetDataSet(query, parameters, commandTimeout);
            }
        }
        public DataTable GetDataTable(string query, List<DBParameter> parameters = null, int commandTimeout = 30)
        {
            using (var dbService = GetDBService())
            {
                return dbService.GetDataTable(query, parameters, commandTimeout);
            }
        }
    }

    /// <summary>
    /// Context handed out by ServiceManger.DBUtils; it holds a back-reference to that manager,
    /// which disposes this context in its own OnDispose.
    /// </summary>
    internal class DBContextUtils : DBContextBase, IDBServiceBase
    {
        ServiceManger _serviceBase = null;
        public DBContextUtils(ServiceManger serviceBase)
        {
            _serviceBase = serviceBase;
        }

        /// <summary>
        /// Only clears the reference and does not dispose the manager; GetDBService needs the
        /// field, so the context must not be queried once disposed.
        /// </summary>
        protected override void OnDispose()
        {
            if (_serviceBase != null) _serviceBase = null;
        }
        /// <summary>
        /// Each call yields a new service resolved from a fresh scope of the manager's provider,
        /// and the calling DBContextBase method disposes it.
        /// </summary>
        protected override IDBService GetDBService()
        {
            return _serviceBase.GetDBService();
        }
    }
    /// <summary>
    /// Context handed out by ServiceMangerFactory.DBUtils for one connection key and read-only
    /// setting.
    /// </summary>
    internal class DBContextUtilsFactory : DBContextBase, IDBServiceBase
    {
        ServiceMangerFactory _serviceBase = null;
        string _connectionKey = string.Empty;
        /// <summary>
        /// Kept nullable and passed through unchanged, so null reaches GetDbContext as null even
        /// though the manager's cache key treats null and false alike.
        /// </summary>
        bool? _isReadOnly = null;
        public DBContextUtilsFactory(ServiceMangerFactory serviceBase, string connectionKey, bool? isReadOnly)
        {
            _serviceBase = serviceBase;
            _connectionKey = connectionKey;
            _isReadOnly = isReadOnly;
        }

        protected override void OnDispose()
        {
            if (_serviceBase != null) _serviceBase = null;
        }
        /// <summary>
        /// Resolves a database service through the factory on every call with the stored key and
        /// flag; nothing is cached here.
        /// </summary>
        protected override IDBService GetDBService()
        {
            return _serviceBase.GetDBService(_connectionKey, _isReadOnly);
        }
    }



}
