/*
 * Gives service classes a lifetime-managed handle on dependency injection and on database access.
 * ServiceMangerObject wraps the provider, offers service lookup and scope creation, and runs a
 * dispose pattern that calls OnDispose once. ServiceManger lazily builds a single DBContextUtils
 * for its default database service, while ServiceMangerFactory caches one DBContextUtilsFactory
 * per connection key and read-only flag; each manager disposes the contexts it created when
 * disposed itself. The contexts call back into their manager's GetDBService for each query.
 */
using ALVOVIA.Data;
using ALVOVIA.Service.Core.Services.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALVOVIA.Service.Core.Services
{
    public abstract class ServiceManger : ServiceMangerObject
    {
        IDBServiceBase _dbUtils = null;
        protected ServiceManger(IServiceProvider serviceProvider
            , ILogger<ServiceMangerObject> logger) : base(serviceProvider, logger)
        {

        }
        public IDBServiceBase DBUtils
        {
            get
            {
                // Created on first access and reused for the manager's lifetime.
                _dbUtils = _dbUtils ?? new DBContextUtils(this);
                return _dbUtils;

            }
        }

        public ALVOVIA.Data.IDBService GetDBService()
        {
            // Resolved in a scope of its own, so the root provider keeps no reference to it; the
            // caller disposes it.
            return CreateScope().ServiceProvider.GetRequiredService<ALVOVIA.Data.IDBService>();
        }
        protected override void OnDispose()
        {
            if (_dbUtils != null) { (_dbUtils as IDisposable)?.Dispose(); _dbUtils = null; }
        }
    }





    public abstract class ServiceMangerFactory : ServiceMangerObject
    {
        Dictionary<string, IDBServiceBase> _dbUtils = new Dictionary<string, IDBServiceBase>();

        protected ServiceMangerFactory(IServiceProvider serviceProvider
            , ILogger<ServiceMangerObject> logger) : base(serviceProvider, logger)
        {

        }
        /// <summary>
        /// Returns the cached context for this key and flag, creating and caching it on first
        /// request, so every later caller with the same pair gets the same instance.
        /// </summary>
        public IDBServiceBase DBUtils(string connectionKey, bool? isReadOnly = null)
        {
            // Whitespace-only keys are rejected too, with ArgumentNullException rather than
            // ArgumentException.
            if (string.IsNullOrWhiteSpace(connectionKey)) throw new ArgumentNullException(nameof(connectionKey));

            // A bool interpolates as True or False and null counts as false: DBUtils("main") and
            // DBUtils("main", false) both use "main-False" and share one context, whose stored
            // flag is whatever the first caller passed, here null.
            var key = $"{connectionKey}-{isReadOnly ?? false}";

            if (_dbUtils.Keys.Contains(key)) return _dbUtils[key];
            var dbUtil = new DBContextUtilsFactory(this, connectionKey, isReadOnly);
            _dbUtils.Add(key, dbUtil);

            return dbUtil;
        }

        public ALVOVIA.Data.IDBService GetDBService(string connectionKey, bool? isReadOnly = null)
        {
            if (string.IsNullOrWhiteSpace(connectionKey)) throw new ArgumentNullException(nameof(connectionKey));
            // IDBFactory is resolved from the root provider on each call; the returned service is
            // disposed by the DBContextBase method that asked for it.
            return GetService<ALVOVIA.Data.IDBFactory>().GetDbContext(connectionKey, isReadOnly);
        }

        protected override void OnDispose()
        {
            if (_dbUtils != null)
            {
                // Disposes every cached context before clearing and dropping the dictionary.
                foreach (var dbUtil in _dbUtils.Values)
                    (dbUtil as IDisposable)?.Dispose();

                _dbUtils.Clear(); _dbUtils = null;
            }
        }
    }

    public abstract class ServiceMangerObject : IDisposable
    {
        private IServiceProvider _serviceProvider;
        protected abstract void OnDispose();

        protected ILogger Logger = null;
        private bool _disposed = false;

        public ServiceMangerObject(IServiceProvider serviceProvider, ILogger<ServiceMangerObject> logger)
        {
            _serviceProvider = serviceProvider;
            Logger = logger;
        }
        /// <summary>
        /// Throws if T is not registered, as GetRequiredService does.
        /// </summary>
        public T GetService<T>()
        {
            return _serviceProvider.GetRequiredService<T>();
        }

        public IServiceScope CreateScope()
        {
            return _serviceProvider.GetRequiredService<IServiceScopeFactory>().CreateScope();
        }
        public AsyncServiceScope CreateAsyncScope()
        {
            return _serviceProvider.GetRequiredService<IServiceScopeFactory>().CreateAsyncScope();
        }

        /// <summary>
        /// Unlike IServiceProvider.GetService, this never returns null: a missing registration
        /// becomes an InvalidOperationException naming the type.
        /// </summary>
        public object GetService(Type serviceType)
        {
            var service = _serviceProvider.GetService(serviceType);
            if (service == null)
            {
                throw new InvalidOperationException($"No service for type '{serviceType.Name}' has been registered.");
            }
            return service;
        }

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its body once, since _disposed makes repeat calls do nothing. The provider and
        /// Logger are cleared before OnDispose, so an override cannot log or resolve services while
        /// cleaning up.
        /// </summary>
        private void Dispose(bool disposing)
        {

            if (!_disposed)
            {
                if (disposing)
                {
                    if (_serviceProvider != null) _serviceProvider = null;
                    if (Logger != null) Logger = null;
                    OnDispose();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// The finalizer passes false, so field clearing and OnDispose run only on an explicit
        /// Dispose; this path just marks the object disposed.
        /// </summary>
        ~ServiceMangerObject()
        {
            Dispose(false);
        }

        #endregion
    }

}
