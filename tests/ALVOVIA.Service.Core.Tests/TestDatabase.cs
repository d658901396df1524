using ALVOVIA.Data;
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace ALVOVIA.Service.Core.Tests
{
    /// <summary>
    /// A SQLite file in the temp folder, deleted on Dispose. Every DBService over it gets its own
    /// connection; the connections made and disposed are counted, the last service held weakly.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        public int Connections = 0;
        public int Disposed = 0;
        public WeakReference Last;

        public DBService NewDBService()
        {
            var connection = new SqliteConnection($"Data Source={_path};Pooling=False");
            Connections++;
            connection.Disposed += (sender, e) => Disposed++;
            var service = new DBService(connection);
            Last = new WeakReference(service);
            return service;
        }

        public void Dispose()
        {
            File.Delete(_path);
        }
    }
}
