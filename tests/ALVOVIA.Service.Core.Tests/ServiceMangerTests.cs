/*
 * Exercises DBService through a ServiceManger-derived service whose IDBService registration opens
 * a new connection to one temporary SQLite file on each resolve. Each test starts with Pen (Id 1,
 * Size 3) and Ink (Id 2, no Size). The tests cover commands and parameter naming, entity and
 * selector reads, multiple result sets, DataSet and DataTable loading with each connection
 * disposed after its query, and column mapping.
 */
using ALVOVIA.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ALVOVIA.Service.Core.Tests
{
    public class ServiceMangerTests : IDisposable
    {
        /// <summary>
        /// Id is an int while SQLite returns integers as Int64, and Size is int?, so reads go
        /// through Map's conversion and its Nullable handling.
        /// </summary>
        public class Item
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int? Size { get; set; }
        }

        readonly TestDatabase _database = new TestDatabase();
        readonly TestService _service;

        public ServiceMangerTests()
        {
            _service = TestServices.Build<TestService>(services => services.AddTransient<IDBService>(provider => _database.NewDBService()));
            _service.DBUtils.ExecuteSqlCommand("CREATE TABLE Item (Id INTEGER PRIMARY KEY, Name TEXT, Size INTEGER); INSERT INTO Item (Name, Size) VALUES ('Pen', 3), ('Ink', NULL)");
        }

        public void Dispose()
        {
            _service.Dispose();
            _database.Dispose();
        }

        [Fact]
        public async Task CommandsWriteRowsThatReadBackAsEntities()
        {
            var db = _service.DBUtils;
            var query = "SELECT * FROM Item WHERE Id > @from ORDER BY Id";
            var from = new List<DBParameter> { new DBParameter("@from", 2) };

            // "Paper" binds as @p0 and the SqliteParameter keeps @size; this inserts Id 3.
            Assert.Equal(1, db.ExecuteSqlCommand("INSERT INTO Item (Name, Size) VALUES (@p0, @size)", "Paper", new SqliteParameter("@size", 4)));
            // The 5 binds as @p1 because the named DBParameter took position 0; this inserts Id 4.
            Assert.Equal(1, await db.ExecuteSqlCommandAsync("INSERT INTO Item (Name, Size) VALUES (@name, @p1)", new DBParameter("@name", "Glue"), 5));
            // Ids 3 and 4 match, so 2 rows change, and their sizes become 40 and 50.
            Assert.Equal(2, await db.ExecuteSqlCommandAsync("UPDATE Item SET Size = Size * 10 WHERE Id > @from", from));

            Assert.Equal(new int?[] { 40, 50 }, db.GetEntityDataList<Item>(query, from).Select(item => item.Size));
            Assert.Equal(new[] { "Paper", "Glue" }, await db.GetEntityDataListAsync(query, from, reader => reader.GetString(1)));
            // Column 0 is Id, so the two rows give 3 and 4.
            Assert.Equal(new[] { 3, 4 }, await db.GetEntityDataListAsync(query, from, reader => Task.FromResult(reader.GetInt32(0))));
            Assert.Equal("Paper", (await db.GetEntityDataAsync<Item>(query, from)).Name);
            // No row comes back, so the single-row form gives null.
            Assert.Null(db.GetEntityData<Item>("SELECT * FROM Item WHERE Id > 9"));
        }

        [Fact]
        public async Task SeveralResultSetsReadThroughOneSelector()
        {
            var names = new List<string>();
            Action<IDataReader> selector = reader =>
            {
                // The selector walks every result set itself; the service only hands over the
                // reader.
                do
                {
                    while (reader.Read()) names.Add(reader.GetString(0));
                } while (reader.NextResult());
            };

            _service.DBUtils.GetMultipleDataList("SELECT Name FROM Item WHERE Id = 2; SELECT Name FROM Item WHERE Id = 1", null, selector);
            await _service.DBUtils.GetMultipleDataListAsync("SELECT Name FROM Item WHERE Id = @id; SELECT 'Glue'", new List<DBParameter> { new DBParameter("@id", 1) }, selector);

            // The first call gives Ink, then Pen; the second gives Pen, then the literal Glue.
            Assert.Equal(new[] { "Ink", "Pen", "Pen", "Glue" }, names);
        }

        [Fact]
        public async Task DataSetsAndTablesStayUsableAfterTheirServiceIsDisposed()
        {
            var two = "SELECT Name FROM Item WHERE Id = @id; SELECT Name FROM Item ORDER BY Id";
            var id = new List<DBParameter> { new DBParameter("@id", 2) };

            foreach (var dataSet in new[] { _service.DBUtils.GetDataSet(two, id), await _service.DBUtils.GetDataSetAsync(two, id) })
            {
                Assert.Equal(new[] { "Table", "Table1" }, dataSet.Tables.Cast<DataTable>().Select(table => table.TableName));
                Assert.Equal(new object[] { "Ink" }, dataSet.Tables[0].AsEnumerable().Select(row => row["Name"]));
                Assert.Equal(new object[] { "Pen", "Ink" }, dataSet.Tables[1].AsEnumerable().Select(row => row["Name"]));
            }
            // A DataTable keeps only the first statement's result.
            foreach (var table in new[] { _service.DBUtils.GetDataTable(two, id), await _service.DBUtils.GetDataTableAsync(two, id) })
                Assert.Equal(new object[] { "Ink" }, table.AsEnumerable().Select(row => row["Name"]));

            // Five queries ran on this database, counting the constructor's seed command, and each
            // is expected to have had its own connection, all of them disposed.
            Assert.Equal(5, _database.Connections);
            Assert.Equal(5, _database.Disposed);
            GC.Collect();
            // After a collection, nothing may still hold the last DBService alive.
            Assert.False(_database.Last.IsAlive);
        }

        [Fact]
        public void MappingConvertsByColumnNameAndLeavesNullsAndUnknownColumns()
        {
            // The lowercase "id" column still sets Id, and Colour, which has no property, is
            // ignored.
            var items = _service.DBUtils.GetEntityDataList<Item>("SELECT id, Name, Size, 'blue' AS Colour FROM Item ORDER BY Id");

            Assert.Equal(new[] { 1, 2 }, items.Select(item => item.Id));
            // Ink's NULL Size is skipped, so the property stays null.
            Assert.Equal(new int?[] { 3, null }, items.Select(item => item.Size));
        }
    }
}
