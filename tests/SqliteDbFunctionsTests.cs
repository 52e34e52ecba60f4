/*
 * Runs SqliteDbFunctions against a throwaway SQLite file and checks that message fields
 * round-trip. It also checks counts, existence lookups by file name plus alias, and the
 * alias-prefixed file-name listing. A further test builds a table with the older layout, where
 * fileName alone was the primary key, and checks that the migration removes that key and keeps the
 * existing row. xUnit constructs the class anew for each test, so every test gets its own path,
 * and Dispose deletes that file.
 */
using System;
using System.Data.SQLite;
using System.IO;
using MessageArchiverCli;
using Xunit;

namespace Tests
{
    public class SqliteDbFunctionsTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps the database files of separate test instances apart.
        /// </summary>
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), "archive-" + Guid.NewGuid().ToString("N") + ".db3");

        public void Dispose()
        {
            File.Delete(_dbPath);
        }

        /// <summary>
        /// FileName carries a directory path, yet the read-back assertions expect only the final
        /// segment, so the archive is expected to keep just the name.
        /// </summary>
        private static MessageDetails Message(string pAlias, string pFileName) => new MessageDetails
        {
            ToAlias = pAlias, FileName = "/backup/" + pAlias + "/" + pFileName, Subject = "Voice message", From = "5551234@vm.example.com",
            ArrivalTime = new DateTime(2026, 11, 2, 9, 15, 0), Deleted = true, Seen = false, Secure = true,
            CallerAni = "5551234", Importance = "High", Priority = 2, Duration = 4, Bytes = 652
        };

        [Fact]
        public void AddedMessagesReadBack()
        {
            using (var archive = new SqliteDbFunctions(_dbPath))
            {
                archive.AddNewMessage(Message("alice", "a.eml"));
                archive.AddNewMessage(Message("bob", "b.eml"));

                MessageDetails read = Assert.Single(archive.GetMessagesForAlias("alice"));
                Assert.Equal("a.eml", read.FileName);
                Assert.Equal(new DateTime(2026, 11, 2, 9, 15, 0), read.ArrivalTime);
                Assert.True(read.Deleted);
                Assert.False(read.Seen);
                Assert.True(read.Secure);
                Assert.Equal(2, read.Priority);
                Assert.Equal(652, read.Bytes);
                Assert.Equal(2, archive.GetMessageCount());
                Assert.True(archive.DoesMessageExistInDatabase("a.eml", "alice"));
                Assert.False(archive.DoesMessageExistInDatabase("a.eml", "bob"));
                // Each entry is the alias and file name joined by a backslash, expected in the
                // order alice, bob.
                Assert.Equal(new[] { "alice\\a.eml", "bob\\b.eml" }, archive.GetAllMessageFileNames());
            }
        }

        [Fact]
        public void MigrationDropsTheFileNameKeyAndKeepsTheRows()
        {
            // Writes the older schema directly, with a single alice row keyed by fileName alone.
            using (var old = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
            {
                old.Open();
                new SQLiteCommand("CREATE TABLE messages (fileName VARCHAR(64) PRIMARY KEY, subject VARCHAR(255), arrivalTime DATETIME, deleted BOOLEAN, seen BOOLEAN, secure BOOLEAN, " +
                                  "FromAddress VARCHAR(255), toAddress TEXT, toAlias VARCHAR(64), callerAni VARCHAR(255), callerName VARCHAR(255), " +
                                  "importance VARCHAR(32), sensitivity VARCHAR(32), duration INT, priority INT, bytes INT);" +
                                  "INSERT INTO messages VALUES ('a.eml', 'Voice message', '2026-11-02 09:15:00', 1, 1, 1, '', '', 'alice', '5551234', '', '', '', 4, 1, 600)", old).ExecuteNonQuery();
            }
            using (var archive = new SqliteDbFunctions(_dbPath))
            {
                Assert.True(archive.AlterMessageTableIfNecessary());
                // Under the old primary key this insert would collide with alice's a.eml, so a
                // count of 2 shows the key was dropped.
                archive.AddNewMessage(Message("bob", "a.eml"));

                Assert.Equal(2, archive.GetMessageCount());
                // The migrated row must keep its caller, subject and flag values.
                MessageDetails kept = Assert.Single(archive.GetMessagesForAlias("alice"));
                Assert.Equal("5551234", kept.CallerAni);
                Assert.Equal("Voice message", kept.Subject);
                Assert.True(kept.Deleted && kept.Secure);
                // A second call on the already migrated table is expected to return true as well.
                Assert.True(archive.AlterMessageTableIfNecessary());
            }
        }
    }
}
