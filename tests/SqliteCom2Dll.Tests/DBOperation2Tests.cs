/*
 * Exercises DBOperation2 through DBOperationInterface2 with xUnit, most tests first pointing the
 * shared instance at a fresh empty temp file with dbInitial. Since connections sit in static maps,
 * each dbInitial switches the database for all later calls until the next one. Transaction tests
 * pass the id from beginTransaction on to execute, executeQuery, commit or rollback, while a null
 * id works outside any transaction. Query results are compared as exact JSON strings, and failures
 * by exception type and message.
 */
using System;
using System.IO;
using System.Text;
using System.Data.SQLite;
using Xunit;

namespace SqliteCom2Dll.Tests
{
    public class DBOperation2Tests
    {
        // One instance for all tests: the class keeps its connections in static maps,
        // shared by every instance.
        private static readonly DBOperationInterface2 db = new DBOperation2();

        /// <summary>
        /// Makes a uniquely named empty file in the temp folder, because dbInitial rejects a
        /// missing file.
        /// </summary>
        private static string newDatabaseFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "SqliteCom2Dll-" + Guid.NewGuid() + ".db");
            File.WriteAllBytes(file, new byte[0]);
            return file;
        }

        /// <summary>
        /// Creates table t on the current database and expects execute to report 2 changed rows for
        /// the insert; returns the JSON executeQuery should give for them ordered by id.
        /// </summary>
        private static string twoRows()
        {
            db.execute("create table t(id integer primary key, name text)", null);
            Assert.Equal(2, db.execute("insert into t(id, name) values (1, 'a'), (2, 'b')", null));
            // Rows are keyed by index "0", "1", and each value is a string holding that row's own
            // JSON, e.g. row (1, 'a') becomes {"id":1,"name":"a"} under key "0".
            return "{\"0\":\"{\\\"id\\\":1,\\\"name\\\":\\\"a\\\"}\",\"1\":\"{\\\"id\\\":2,\\\"name\\\":\\\"b\\\"}\"}";
        }

        [Fact]
        public void sayHelloEchoesTheMessage()
        {
            Assert.Equal("你好, COM", db.sayHello("你好, COM"));
        }

        [Fact]
        public void dbInitialNeedsAnExistingFile()
        {
            // A blank path and a path to a missing file both throw a plain Exception.
            Assert.Throws<Exception>(() => db.dbInitial(" ", false, null));
            Assert.Throws<Exception>(() => db.dbInitial(newDatabaseFile() + ".missing", false, null));
            string file = newDatabaseFile();
            // On success the result is the connection string prefixed with "dburl: ".
            Assert.Equal("dburl: Data Source=" + file + ";", db.dbInitial(file, false, null));
        }

        [Fact]
        public void executeChangesRowsAndExecuteQueryReturnsThemAsJson()
        {
            db.dbInitial(newDatabaseFile(), false, null);
            string json = twoRows();
            Assert.Equal(json, db.executeQuery("select * from t order by id", null));
            // A query with no matching rows yields null, not an empty object.
            Assert.Null(db.executeQuery("select * from t where id = 3", null));
            // Keyword case does not matter to the select check.
            Assert.Equal(json, db.executeQuery("SELECT * FROM t ORDER BY id", null));

            Assert.Throws<Exception>(() => db.execute("", null));
            Assert.Throws<Exception>(() => db.executeQuery(" ", null));
            // execute refuses this delete with the message "Invalid sql!".
            Assert.Equal("Invalid sql!", Assert.Throws<Exception>(() => db.execute("delete from t where id in (select id from t)", null)).Message);
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SqliteCom2Dll.log");
            // Only text appended after this snapshot is searched, so entries from earlier runs
            // cannot satisfy the check.
            string before = File.Exists(log) ? File.ReadAllText(log) : "";
            Assert.Equal("Invalid sql!", Assert.Throws<Exception>(() => db.executeQuery("delete from t", null)).Message);
            Assert.Contains("(executeQuery)执行查询操作检查，非select语句", File.ReadAllText(log).Substring(before.Length));
        }

        [Fact]
        public void committedTransactionIsSeenOutsideOnlyAfterCommit()
        {
            db.dbInitial(newDatabaseFile(), false, null);
            db.execute("create table t(id integer primary key, name text)", null);
            string uuid = db.beginTransaction();
            Assert.Equal(1, db.execute("insert into t(id, name) values (1, 'a')", uuid));
            // Inside the transaction the row is visible; through the null id on the next line it
            // is not yet.
            Assert.Equal("{\"0\":\"{\\\"id\\\":1,\\\"name\\\":\\\"a\\\"}\"}", db.executeQuery("select * from t", uuid));
            Assert.Null(db.executeQuery("select * from t", null));
            ((Action)(() => new DBOperation2()))();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.True(db.commit(uuid));
            Assert.NotNull(db.executeQuery("select * from t", null));
            // A used id is no longer known, so committing it again throws.
            Assert.Throws<Exception>(() => db.commit(uuid));
        }

        [Fact]
        public void rolledBackTransactionLeavesTheRows()
        {
            db.dbInitial(newDatabaseFile(), false, null);
            string json = twoRows();
            string uuid = db.beginTransaction();
            Assert.Equal(2, db.execute("delete from t", uuid));
            db.rollback(uuid);
            Assert.Equal(json, db.executeQuery("select * from t order by id", null));
            // Rolling back an id that was never issued also throws.
            Assert.Throws<Exception>(() => db.rollback(Guid.NewGuid().ToString()));
        }

        [Fact]
        public void passwordDatabaseIsEncryptedAndNeedsThePassword()
        {
            string file = newDatabaseFile();
            db.dbInitial(file, true, "pw");
            string json = twoRows();
            // A plain SQLite file begins with the 15 ASCII bytes "SQLite format 3"; the encrypted
            // file must not.
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 15));
            Assert.Equal(json, db.executeQuery("select * from t order by id", null));
            // dbInitial accepts a wrong password, and the failure only shows at the first query as
            // an SQLiteException.
            db.dbInitial(file, true, "wrong");
            Assert.Contains("file is not a database", Assert.Throws<SQLiteException>(() => db.executeQuery("select * from t", null)).Message);
        }
    }
}
