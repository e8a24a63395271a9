/*
 * Exercises the SQLite helper behind the service's cache directly. It checks that a failed
 * statement still raises its own error when the error log table is missing, that a failing batch
 * is rolled back, and that query columns map onto typed properties. The class belongs to the
 * "service" collection, so the shared fixture has already created the cache before these tests
 * run. Tests that change tables either restore them or check what is left, so the other tests in
 * the collection still find the usual schema.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using Xunit;
using ZB_WorkAttendanceAPI.Helper;

namespace ZB_WorkAttendanceAPI.Tests
{
    [Collection("service")]
    public class CacheTests
    {
        /// <summary>
        /// The constructor takes the fixture only so that xUnit builds it first, and it keeps
        /// nothing.
        /// </summary>
        public CacheTests(ServiceFixture service)
        {
        }

        /// <summary>
        /// This is the target row type for the mapping test, with one property for each column
        /// alias in its query.
        /// </summary>
        public class Typed
        {
            public bool Enabled { get; set; }
            public float Ratio { get; set; }
            public long Count { get; set; }
        }

        [Fact]
        public void AFailedStatementThrowsItsOwnErrorEvenWhenTheErrorLogCannotBeWritten()
        {
            // Renaming the log table away makes any attempt to record the failure fail as well, so
            // the assertion shows the caller still gets the error about NoSuchTable.
            SQLiteHelper.SQLite.ExecuteNonQuery("alter table WAErrorDataLog rename to WAErrorDataLogAway;");
            try
            {
                var error = Assert.Throws<SQLiteException>(() => SQLiteHelper.SQLite.ExecuteNonQuery("insert into NoSuchTable values(@v);", new SQLiteParameter("@v", 1)));
                Assert.Contains("NoSuchTable", error.Message);
            }
            finally
            {
                // The rename back sits in finally so that later tests reading or writing
                // WAErrorDataLog still find it, even when an assertion above fails.
                SQLiteHelper.SQLite.ExecuteNonQuery("alter table WAErrorDataLogAway rename to WAErrorDataLog;");
            }
        }

        [Fact]
        public void AFailedBatchIsRolledBackAndThrows()
        {
            // The first statement would succeed on its own, while the second names a missing table
            // and has null parameters, so the batch fails after one row has already been inserted.
            var batch = new List<KeyValuePair<string, SQLiteParameter[]>>
            {
                new KeyValuePair<string, SQLiteParameter[]>("insert into WAErrorDataLog values(@sql, @error, @time);",
                    new[] { new SQLiteParameter("@sql", "batch"), new SQLiteParameter("@error", "batch"), new SQLiteParameter("@time", "now") }),
                new KeyValuePair<string, SQLiteParameter[]>("insert into NoSuchTable values(1);", null)
            };
            Assert.Throws<SQLiteException>(() => SQLiteHelper.SQLite.ExecuteNonQueryBatch(batch));
            // Zero rows with ErrorSql 'batch' shows the first insert was undone, and not merely
            // that an exception was raised.
            Assert.Equal(0, SQLiteHelper.SQLite.DataCount("select * from WAErrorDataLog where ErrorSql = @sql;", new SQLiteParameter("@sql", "batch")));
        }

        [Fact]
        public void QueriesFillBooleanSingleAndInt64Properties()
        {
            // The values arrive as an integer and two strings, so the test shows the mapper
            // converts 1 to true, "2.5" to 2.5f and "7" to 7L according to the property types.
            Typed row = SQLiteHelper.SQLite.ExecuteQuery<Typed>("select @enabled as Enabled, @ratio as Ratio, @count as Count;",
                new SQLiteParameter("@enabled", 1), new SQLiteParameter("@ratio", "2.5"), new SQLiteParameter("@count", "7"))[0];
            Assert.True(row.Enabled);
            Assert.Equal(2.5f, row.Ratio);
            Assert.Equal(7L, row.Count);
        }
    }
}
