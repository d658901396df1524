/*
 * Runs a small end-to-end example in which names are written to a fresh SQLite file through
 * ItemService's DBUtils and then counted through CountService's keyed, read-only DBUtils. Main
 * first deletes Main.db. It then registers a transient IDBService over that file and FileDBFactory
 * as the IDBFactory, and resolves the two services in order. The factory maps key "Main" to the
 * same path, so the count reads the rows just inserted. ItemService must run first, because it
 * creates the table and a read-only open does not create a missing file.
 */
using ALVOVIA.Data;
using ALVOVIA.Service.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace ALVOVIA.Service.Core.Example
{
    /// <summary>
    /// The entity read back by GetEntityDataList; the "Name" column fills Name by a
    /// case-insensitive property lookup.
    /// </summary>
    public class Item
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A key names a SQLite file in the example's folder; isReadOnly == true opens it read-only.
    /// </summary>
    public class FileDBFactory : IDBFactory
    {
        /// <summary>
        /// Shared by Main and the factory: Main creates the folder and puts Main.db in it, and the
        /// factory resolves every key inside it.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "alvovia-example");

        public IDBService GetDbContext(string connectionKey, bool? isReadOnly)
        {
            // Only true opens read-only; false and null both give ReadWriteCreate, which creates
            // the file if it is missing.
            var mode = isReadOnly == true ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate;
            // Key "Main" becomes Folder/Main.db, the same file Main deletes and ItemService
            // writes.
            return new DBService(new SqliteConnection($"Data Source={Path.Combine(Folder, connectionKey + ".db")};Mode={mode}"));
        }
    }

    public class ItemService : ServiceManger
    {
        public ItemService(IServiceProvider serviceProvider, ILogger<ServiceMangerObject> logger) : base(serviceProvider, logger)
        {
        }

        public void AddAndPrint(string[] names)
        {
            DBUtils.ExecuteSqlCommand("CREATE TABLE Item (Name TEXT NOT NULL)");
            foreach (var name in names)
                DBUtils.ExecuteSqlCommand("INSERT INTO Item (Name) VALUES (@p0)", name);
            foreach (var item in DBUtils.GetEntityDataList<Item>("SELECT Name FROM Item"))
                Console.WriteLine(item.Name);
        }
    }

    public class CountService : ServiceMangerFactory
    {
        public CountService(IServiceProvider serviceProvider, ILogger<ServiceMangerObject> logger) : base(serviceProvider, logger)
        {
        }

        public void PrintCount()
        {
            // With the three default names this prints "3 items".
            Console.WriteLine($"{DBUtils("Main", true).GetEntityDataList<Item>("SELECT Name FROM Item").Count} items");
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // CreateDirectory returns the folder whether or not it already exists. The folder must
            // exist before File.Delete, which throws for a missing folder but not for a missing
            // file.
            var file = Path.Combine(Directory.CreateDirectory(FileDBFactory.Folder).FullName, "Main.db");
            // Deleting the file means CREATE TABLE Item does not fail on a table left by an
            // earlier run.
            File.Delete(file);

            var services = new ServiceCollection().AddLogging();
            services.AddTransient<IDBService>(provider => new DBService(new SqliteConnection($"Data Source={file}")));
            services.AddSingleton<IDBFactory, FileDBFactory>().AddTransient<ItemService>().AddTransient<CountService>();
            using (var provider = services.BuildServiceProvider())
            {
                // With no arguments the names are Pen, Ink and Paper; this call must come before
                // PrintCount, since it creates the table that the count reads.
                provider.GetRequiredService<ItemService>().AddAndPrint(args.Length > 0 ? args : new[] { "Pen", "Ink", "Paper" });
                provider.GetRequiredService<CountService>().PrintCount();
            }
        }
    }
}
