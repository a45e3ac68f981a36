/*
 * These xUnit tests drive FlatFileDatabaseCommandV1 through its constructor login and its execute
 * and execute_reader calls. They check return values, messages and the records returned. xUnit
 * builds a new class instance for each test, so every test gets its own temporary data directory,
 * and Dispose clears the logins and deletes that directory afterwards. The helper open creates a
 * database before logging in, because an object made first cannot run commands. The helper read
 * closes its reader and returns the records, and rows builds the expected lists, where null stands
 * for a SQL NULL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FlatFileDatabaseCommandV1NS;
using Xunit;

// The engine's logins are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlatFileDatabaseCommandTests
{
    public class FlatFileDatabaseCommandV1Tests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "ffdb-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Logins are cleared before the directory is deleted, so no login from this test
            // carries into the next one, which runs on a new path.
            FlatFileDatabaseCommandV1.dll_unload();
            Directory.Delete(path, true);
        }

        // Creates the database with an empty password, as a caller does, and logs in to it.
        private FlatFileDatabaseCommandV1 open(string db)
        {
            new FlatFileDatabaseCommandV1(db, "", path).execute("CREATE DATABASE " + db);
            return new FlatFileDatabaseCommandV1(db, "", path);
        }

        private static List<List<string>> read(FlatFileDatabaseCommandV1 db, string sql)
        {
            FlatFileDatabaseCommandV1.DataReader reader = db.execute_reader(sql);
            // The records are still read after close, so close does not empty the list the test
            // compares.
            reader.close();
            return reader.records;
        }

        private static List<List<string>> rows(params string[][] rows)
        {
            return rows.Select(r => r.ToList()).ToList();
        }

        [Fact]
        public void open_database_logs_in_and_refuses_wrong_password()
        {
            FlatFileDatabaseCommandV1 db = open("shop");
            Assert.True(db.last_return_val);
            Assert.Equal("Logged in", db.message);

            // The database was created with an empty password, so any other password fails.
            FlatFileDatabaseCommandV1 wrong = new FlatFileDatabaseCommandV1("shop", "secret", path);
            Assert.False(wrong.last_return_val);
            Assert.Equal("Wrong password", wrong.message);
        }

        [Fact]
        public void databases_are_created_shown_and_dropped()
        {
            FlatFileDatabaseCommandV1 shop = open("shop");
            FlatFileDatabaseCommandV1 depot = open("depot");
            // The names come back in name order, depot before shop, even though shop was created
            // first.
            Assert.Equal(rows(new[] { "depot" }, new[] { "shop" }), read(shop, "SHOW DATABASES"));

            // A database can be dropped through its own login.
            Assert.True(depot.execute("DROP DATABASE depot"));
            Assert.Equal(rows(new[] { "shop" }), read(shop, "SHOW DATABASES"));
        }

        [Fact]
        public void change_password_sets_the_next_login()
        {
            Assert.True(open("shop").execute("CHANGE PASSWORD secret"));
            Assert.True(new FlatFileDatabaseCommandV1("shop", "secret", path).last_return_val);
            Assert.False(new FlatFileDatabaseCommandV1("shop", "", path).last_return_val);
        }

        [Fact]
        public void tables_are_created_shown_and_dropped()
        {
            FlatFileDatabaseCommandV1 db = open("shop");
            Assert.True(db.execute("CREATE TABLE items (id INTEGER PRIMARY KEY, name TEXT NOT NULL, price REAL DEFAULT 0)"));
            Assert.Equal(rows(new[] { "items" }), read(db, "SHOW TABLES"));
            // Each row holds the column name, its declared type, a not-null flag, the default
            // (null if there is none) and a primary-key flag; price REAL DEFAULT 0, for example,
            // gives 0, "0", 0.
            Assert.Equal(rows(new[] { "id", "INTEGER", "0", null, "1" }, new[] { "name", "TEXT", "1", null, "0" }, new[] { "price", "REAL", "0", "0", "0" }),
                         read(db, "SHOW TABLE items"));

            Assert.True(db.execute("DROP TABLE items"));
            // An empty result is reported as the message "No rows" rather than as a failure.
            Assert.Equal("No rows", db.execute_reader("SHOW TABLES").message);
        }

        [Fact]
        public void indexes_are_created_and_shown()
        {
            FlatFileDatabaseCommandV1 db = open("shop");
            db.execute("CREATE TABLE items (code TEXT, name TEXT)");
            Assert.True(db.execute("CREATE INDEX items_name ON items (name)"));
            Assert.True(db.execute("CREATE UNIQUE INDEX items_code ON items (code, name)"));

            // Each row gives the index name and its table, sorted by index name; SHOW INDEX lists
            // the columns in their declared order.
            Assert.Equal(rows(new[] { "items_code", "items" }, new[] { "items_name", "items" }), read(db, "SHOW INDEXES"));
            Assert.Equal(rows(new[] { "code" }, new[] { "name" }), read(db, "SHOW INDEX items_code"));
        }

        [Fact]
        public void insert_update_and_delete_report_id_and_rows_changed()
        {
            FlatFileDatabaseCommandV1 db = open("shop");
            db.execute("CREATE TABLE items (id INTEGER PRIMARY KEY, price REAL)");
            db.execute("INSERT INTO items (price) VALUES (1)");
            Assert.True(db.execute("INSERT INTO items (price) VALUES (2)"));
            // With two rows inserted, the second one's id is 2, and the same field later holds row
            // counts.
            Assert.Equal(2, db.last_insert_id_or_affected_rows);

            Assert.True(db.execute("UPDATE items SET price = price * 2"));
            // No WHERE clause, so both rows change and the count is 2.
            Assert.Equal(2, db.last_insert_id_or_affected_rows);

            Assert.True(db.execute("DELETE FROM items WHERE id = 1"));
            Assert.Equal(1, db.last_insert_id_or_affected_rows);
        }

        [Fact]
        public void execute_reader_gives_columns_and_records_with_null()
        {
            FlatFileDatabaseCommandV1 db = open("shop");
            db.execute("CREATE TABLE items (name TEXT, note VARCHAR(20))");
            db.execute("INSERT INTO items VALUES ('pen', 'a <blue> & red one')");
            db.execute("INSERT INTO items VALUES ('ink', NULL)");

            // ORDER BY rowid fixes the row order. The computed size column has no declared type,
            // so its type comes back as "".
            FlatFileDatabaseCommandV1.DataReader reader = db.execute_reader("SELECT name, note, length(name) AS size FROM items ORDER BY rowid");
            Assert.Equal(new[] { "name", "note", "size" }, reader.colnames);
            Assert.Equal(new[] { "TEXT", "VARCHAR(20)", "" }, reader.types);
            // Text containing < > & is returned unchanged, and NULL comes back as a C# null.
            Assert.Equal(rows(new[] { "pen", "a <blue> & red one", "3" }, new[] { "ink", null, "3" }), reader.records);
            Assert.Equal("2 rows", reader.message);
            reader.close();
        }

        [Fact]
        public void functions_are_created_shown_and_dropped()
        {
            FlatFileDatabaseCommandV1 db = open("shop");
            // The function is accepted even though no items table exists. SHOW FUNCTION returns
            // the full command text as written.
            Assert.True(db.execute("CREATE FUNCTION total SELECT SUM(price) FROM items"));
            Assert.Equal(rows(new[] { "total" }), read(db, "SHOW FUNCTIONS"));
            Assert.Equal(rows(new[] { "total", "CREATE FUNCTION total SELECT SUM(price) FROM items" }), read(db, "SHOW FUNCTION total"));

            Assert.True(db.execute("DROP FUNCTION total"));
            Assert.Equal("No rows", db.execute_reader("SHOW FUNCTIONS").message);
        }

        [Fact]
        public void unload_ends_the_login()
        {
            FlatFileDatabaseCommandV1 db = open("shop");
            db.unload();
            // Once unloaded, the same object can no longer run commands, but a new object logs in
            // again.
            Assert.False(db.execute("CREATE TABLE items (name TEXT)"));

            db = new FlatFileDatabaseCommandV1("shop", "", path);
            Assert.True(db.execute("CREATE TABLE items (name TEXT)"));
        }

        [Fact]
        public void get_app_path_is_the_data_directory()
        {
            Assert.Equal(path, open("shop").get_app_path());
        }

        [Fact]
        public void print_licence_info_reports_no_valid_licence()
        {
            // The expected text is three lines joined by \n.
            Assert.Equal("Full name: none, this is the stand-in engine\nLicence number: none\nValid: no", open("shop").print_licence_info());
        }

        [Fact]
        public void failed_calls()
        {
            // This object is built before the database exists, so its later commands fail, and
            // execute_reader reports "Error!".
            FlatFileDatabaseCommandV1 before_login = new FlatFileDatabaseCommandV1("shop", "", path);
            before_login.execute("CREATE DATABASE shop");
            Assert.False(before_login.execute("CREATE TABLE items (name TEXT)"));
            Assert.Equal("Error!", before_login.execute_reader("SELECT 1").message);

            FlatFileDatabaseCommandV1 db = new FlatFileDatabaseCommandV1("shop", "", path);
            Assert.False(db.execute("VACUUM"));
            Assert.Equal("Invalid command!", db.message);
            Assert.False(db.execute("CREATE VIEW names AS SELECT 1"));
            Assert.Equal("Invalid command!", db.message);
            Assert.Equal("Invalid command!", db.execute_reader("PRAGMA user_version").message);

            // A missing table gives "no such table" through execute, but only "Error!" through
            // execute_reader.
            Assert.False(db.execute("INSERT INTO nowhere VALUES (1)"));
            Assert.Equal("no such table", db.message);
            Assert.Equal("Error!", db.execute_reader("SELECT * FROM nowhere").message);
        }
    }
}
