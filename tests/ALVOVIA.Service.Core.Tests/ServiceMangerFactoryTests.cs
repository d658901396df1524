/*
 * Checks keyed database access on a ServiceMangerFactory-derived service, using a recording
 * factory backed by one SQLite file per key. The tests expect separate keys to reach separate
 * databases and helpers to be cached per key and read-only flag. They also expect one factory call
 * per query, carrying the flag as given, and blank keys to be rejected.
 */
using ALVOVIA.Data;
using ALVOVIA.Service.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using Xunit;

namespace ALVOVIA.Service.Core.Tests
{
    public class ServiceMangerFactoryTests : IDisposable
    {
        /// <summary>
        /// One SQLite file per key; records "{key}-{isReadOnly}" for each call.
        /// </summary>
        class TestDBFactory : IDBFactory
        {
            /// <summary>
            /// A database is created on first use of a key and reused, so later calls with that key
            /// see the tables made earlier.
            /// </summary>
            public readonly Dictionary<string, TestDatabase> Databases = new Dictionary<string, TestDatabase>();
            public readonly List<string> Calls = new List<string>();

            public IDBService GetDbContext(string connectionKey, bool? isReadOnly)
            {
                // A null flag prints as nothing, so a call without a flag records "Main-" and a
                // true flag records "Main-True".
                Calls.Add($"{connectionKey}-{isReadOnly}");
                if (!Databases.ContainsKey(connectionKey)) Databases[connectionKey] = new TestDatabase();
                return Databases[connectionKey].NewDBService();
            }
        }

        public class TestFactoryService : ServiceMangerFactory
        {
            public TestFactoryService(IServiceProvider serviceProvider, ILogger<ServiceMangerObject> logger) : base(serviceProvider, logger)
            {
            }
        }

        readonly TestDBFactory _factory = new TestDBFactory();
        readonly TestFactoryService _service;

        public ServiceMangerFactoryTests()
        {
            // The factory is registered as this very instance so the tests can read its Calls and
            // Databases.
            _service = TestServices.Build<TestFactoryService>(services => services.AddSingleton<IDBFactory>(_factory).AddTransient<TestFactoryService>());
        }

        public void Dispose()
        {
            foreach (var database in _factory.Databases.Values) database.Dispose();
        }

        [Fact]
        public void EachKeyQueriesItsOwnDatabase()
        {
            var keys = new[] { "Main", "Other" };
            foreach (var key in keys)
                _service.DBUtils(key).ExecuteSqlCommand("CREATE TABLE Item (Name TEXT); INSERT INTO Item VALUES (@p0)", key);

            foreach (var key in keys)
                Assert.Equal(new[] { key }, _service.DBUtils(key).GetEntityDataList("SELECT Name FROM Item", null, reader => reader.GetString(0)));
        }

        [Fact]
        public void HelpersAreCachedPerKeyAndPassReadOnlyOnAsGiven()
        {
            var main = _service.DBUtils("Main");

            // Passing false returns the same helper as passing no flag, and the calls recorded
            // below still show "Main-", not "Main-False"; true gets a different helper.
            Assert.Same(main, _service.DBUtils("Main", false));
            Assert.NotSame(main, _service.DBUtils("Main", true));
            main.ExecuteSqlCommand("CREATE TABLE Item (Name TEXT)");
            main.GetDataTable("SELECT Name FROM Item");
            _service.DBUtils("Main", true).GetDataTable("SELECT Name FROM Item");
            // Three entries for three queries: the factory is expected to be called once per
            // query, not once per helper.
            Assert.Equal(new[] { "Main-", "Main-", "Main-True" }, _factory.Calls);
        }

        [Fact]
        public void BlankKeyThrows()
        {
            // Both a whitespace key and an empty key are expected to throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => _service.DBUtils(" "));
            Assert.Throws<ArgumentNullException>(() => _service.GetDBService(""));
        }
    }
}
