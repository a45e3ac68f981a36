/*
 * Sets up a database named shop in a data directory, fills a table with two rows and prints them
 * with their column names. The database is created through one throwaway object, and a second
 * object then logs in to it and runs the commands. Once the reader has been used it is closed. The
 * example then prints the data directory and licence text, and ends the login with unload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FlatFileDatabaseCommandV1NS;

namespace FlatFileDatabaseCommandExample
{
    public static class Program
    {
        // Usage: dotnet run --project example [data directory]
        public static void Main(string[] args)
        {
            // The N format gives 32 hex digits with no hyphens, so each run without an argument
            // gets its own new directory.
            string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "ffdb-example-" + Guid.NewGuid().ToString("N"));

            // CREATE DATABASE needs no login; a new database has an empty password.
            new FlatFileDatabaseCommandV1("shop", "", path).execute("CREATE DATABASE shop");

            // A fresh object is needed here because one built before the database existed stays
            // unusable (see failed_calls in the tests), even after its own CREATE DATABASE.
            FlatFileDatabaseCommandV1 db = new FlatFileDatabaseCommandV1("shop", "", path);
            Console.WriteLine(db.message);

            db.execute("CREATE TABLE items (id INTEGER PRIMARY KEY, name TEXT, price REAL)");
            db.execute("INSERT INTO items (name, price) VALUES ('pen', 1.5)");
            // Both inserts leave id out, so the primary key numbers them 1 and 2.
            db.execute("INSERT INTO items (name, price) VALUES ('ink', 4)");

            FlatFileDatabaseCommandV1.DataReader reader = db.execute_reader("SELECT id, name, price FROM items");
            Console.WriteLine(string.Join(", ", reader.colnames));
            foreach (List<string> record in reader.records)
            {
                Console.WriteLine(string.Join(", ", record));
            }
            Console.WriteLine(reader.message);
            reader.close();

            Console.WriteLine(db.get_app_path());
            Console.WriteLine(db.print_licence_info());
            db.unload();
        }
    }
}
