/*
 * Wraps one SQLite connection to a table of archived messages. The constructor either opens an
 * existing database file or creates a new one with the messages table, and every later call shares
 * that connection. Callers insert rows built from MessageDetails, read them back per recipient
 * alias, list alias\filename pairs, count rows or check for one message.
 * AlterMessageTableIfNecessary rebuilds the table when its first column is a primary key. Most
 * methods log database errors and return an empty list or do nothing. GetMessageCount and
 * DoesMessageExistInDatabase let exceptions from the query reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using MessageArchiverCli.Lib;

namespace MessageArchiverCli
{
    public class SqliteDbFunctions : IDisposable
    {
        /// <summary>
        /// Assigned by the constructor path, either directly or inside ConstructNewDatabase, and
        /// used by every query until Dispose closes it.
        /// </summary>
        private SQLiteConnection _connection;
        /// <summary>
        /// Carries the failure text from ConstructNewDatabase back to the constructor, which throws
        /// it as the exception message.
        /// </summary>
        private string _lastError;

        public SqliteDbFunctions(string pDbPath)
        {
            // A path that starts with one backslash gets a second in front, so \server\share\a.db
            // becomes \\server\share\a.db.
            if (pDbPath.StartsWith("\\")) pDbPath = "\\" + pDbPath;

            if (string.IsNullOrEmpty(pDbPath))
                throw new ArgumentException("Empty db path passed to SqliteDbFunctions constructor");

            // Only a missing file gets the messages table created. An existing file is opened as
            // it is, with no check of its table layout.
            if (!File.Exists(pDbPath))
            {
                if (!ConstructNewDatabase(pDbPath))
                    throw new Exception(_lastError);
            }
            else
            {
                try
                {
                    _connection = new SQLiteConnection("Data Source=" + pDbPath + ";Version=3;");
                    _connection.Open();
                }
                catch (Exception e)
                {
                    // The original exception is kept only as text inside the new message, not as
                    // InnerException.
                    throw new Exception("Failed opening Sqlite database:" + e);
                }
            }
        }

        public void Dispose()
        {
            if (_connection != null)
            {
                _connection.Close();
                _connection.Dispose();
            }
        }

        /// <summary>
        /// Creates the file, opens _connection on it and creates the messages table. On any failure
        /// it sets _lastError and returns false instead of throwing, and the constructor then
        /// throws that text.
        /// </summary>
        private bool ConstructNewDatabase(string pDbPath)
        {
            try
            {
                SQLiteConnection.CreateFile(pDbPath);
                _connection = new SQLiteConnection("Data Source=" + pDbPath + ";Version=3;");
                _connection.Open();

                // This table has no primary key or unique constraint, the same column layout that
                // AlterMessageTableIfNecessary copies older tables into.
                SQLiteCommand command = new SQLiteCommand("CREATE TABLE messages (" +
                                                          "fileName VARCHAR(64), " +
                                                          "subject VARCHAR(255), " +
                                                          "arrivalTime DATETIME, " +
                                                          "deleted BOOLEAN, " +
                                                          "seen BOOLEAN, " +
                                                          "secure BOOLEAN, " +
                                                          "FromAddress VARCHAR(255), " +
                                                          "toAddress TEXT, " +
                                                          "toAlias VARCHAR(64), " +
                                                          "callerAni VARCHAR(255), " +
                                                          "callerName VARCHAR(255), " +
                                                          "importance VARCHAR(32), " +
                                                          "sensitivity VARCHAR(32), " +
                                                          "duration INT, " +
                                                          "priority INT," +
                                                          "bytes INT )", _connection);

                command.ExecuteNonQuery();
                command.Dispose();
            }
            catch (Exception e)
            {
                _lastError = "Failed creating new database file:" + e;
                return false;
            }
            return true;
        }

        public void AddNewMessage(MessageDetails pMessageDetails)
        {
            // OR REPLACE only replaces a row that conflicts on a unique or primary key column. A
            // table without one, such as the one ConstructNewDatabase creates, gets a new row on
            // every call, even for the same file and alias.
            var cmd =
                "insert or replace into messages (bytes, subject, arrivalTime, deleted, seen, secure, FromAddress, toAddress, toAlias, fileName, callerAni, callerName, " +
                "importance, sensitivity, duration, priority) values (" +
                "@bytes, @subject, @arrivalTime, @deleted, @seen, @secure, @fromAddress, @toAddress, @toAlias, @fileName, " +
                "@callerAni, @callerName, @importance, @sensitivity, @duration, @priority)";
            try
            {
                SQLiteCommand command = new SQLiteCommand(cmd, _connection);
                command.Parameters.AddWithValue("@bytes", pMessageDetails.Bytes);
                command.Parameters.AddWithValue("@subject", pMessageDetails.Subject);
                // Stored as sortable text in this fixed format. The ORDER BY in
                // GetMessagesForAlias and the DateTime.Parse when reading back both rely on it.
                command.Parameters.AddWithValue("@arrivalTime", pMessageDetails.ArrivalTime.ToString("yyyy-MM-dd HH:mm:ss"));
                command.Parameters.AddWithValue("@deleted", pMessageDetails.Deleted.ToInt());
                command.Parameters.AddWithValue("@seen", pMessageDetails.Seen.ToInt());
                command.Parameters.AddWithValue("@secure", pMessageDetails.Secure.ToInt());
                command.Parameters.AddWithValue("@fromAddress", pMessageDetails.From);
                // To, Importance and Sensitivity fall back to an empty string when null. Other
                // strings, such as Subject and ToAlias, are passed as given.
                command.Parameters.AddWithValue("@toAddress", pMessageDetails.To ?? string.Empty);
                command.Parameters.AddWithValue("@toAlias", pMessageDetails.ToAlias);
                // Only the name part of the path is stored, so C:\archive\sales\msg1.eml is saved
                // as msg1.eml. DoesMessageExistInDatabase must be given the bare name to find it.
                command.Parameters.AddWithValue("@fileName", Path.GetFileName(pMessageDetails.FileName) ?? string.Empty);
                command.Parameters.AddWithValue("@callerAni", pMessageDetails.CallerAni);
                command.Parameters.AddWithValue("@callerName", pMessageDetails.CallerName);
                command.Parameters.AddWithValue("@importance", pMessageDetails.Importance ?? string.Empty);
                command.Parameters.AddWithValue("@sensitivity", pMessageDetails.Sensitivity ?? string.Empty);
                command.Parameters.AddWithValue("@duration", pMessageDetails.Duration);
                command.Parameters.AddWithValue("@priority", pMessageDetails.Priority);
                command.ExecuteNonQuery();
                command.Dispose();
            }
            catch (Exception e)
            {
                // Failures are logged to file only and not rethrown, so the caller cannot tell
                // whether the row was written.
                Logging.Error("(error) Failed inserting message into SQLite database:" + e, logFileOnly: true);
            }
        }

        public List<MessageDetails> GetMessagesForAlias(string pAlias)
        {
            var returnValue = new List<MessageDetails>();
            // Because arrival times are stored as yyyy-MM-dd HH:mm:ss text, sorting the text gives
            // chronological order.
            var cmd = "SELECT * from messages WHERE toAlias=@toAlias ORDER BY ArrivalTime";
            try
            {
                SQLiteCommand command = new SQLiteCommand(cmd, _connection);
                command.Parameters.AddWithValue("@toAlias", pAlias);
                var reader = command.ExecuteReader();
                // No matching rows gives an empty list, not null.
                if (!reader.HasRows)
                {
                    reader.Dispose();
                    command.Dispose();
                    return returnValue;
                }
                while (reader.Read())
                {
                    var thisMessage = new MessageDetails();
                    // Each row is parsed in its own try, so a row that fails to parse is logged
                    // and skipped while the remaining rows are still read.
                    try
                    {
                        // Parses the text written by AddNewMessage back into a DateTime.
                        thisMessage.ArrivalTime = DateTime.Parse(reader["ArrivalTime"].ToString());
                        thisMessage.FileName = reader["FileName"].ToString();
                        thisMessage.Subject = reader["Subject"].ToString();
                        thisMessage.Deleted = reader["deleted"].ToString().ToBool();
                        thisMessage.Seen = reader["seen"].ToString().ToBool();
                        thisMessage.Secure = reader["secure"].ToString().ToBool();
                        thisMessage.From = reader["FromAddress"].ToString();
                        thisMessage.To = reader["toAddress"].ToString();
                        thisMessage.ToAlias = reader["toAlias"].ToString();
                        thisMessage.CallerAni = reader["CallerAni"].ToString();
                        thisMessage.CallerName = reader["callerName"].ToString();
                        thisMessage.Importance = reader["importance"].ToString();
                        thisMessage.Sensitivity = reader["sensitivity"].ToString();
                        thisMessage.Duration = reader["duration"].ToString().ToInt();
                        thisMessage.Priority = reader["priority"].ToString().ToInt();
                        thisMessage.Bytes = reader["bytes"].ToString().ToLong();

                        returnValue.Add(thisMessage);
                    }
                    catch (Exception innerException)
                    {
                        Logging.Error(
                            "Failed to parse database record into MessageDetails structure:" +
                            innerException, logFileOnly: true);
                    }
                }
                reader.Dispose();
                command.Dispose();
            }
            catch (Exception e)
            {
                // Returns whatever rows were added before the failure, which may be none.
                Logging.Error("(error) Failed fetching messages for alias=" + pAlias + " in GetMessagesForAlias:" + e, logFileOnly: true);
            }
            return returnValue;
        }

        public List<string> GetAllMessageFileNames()
        {
            var returnValue = new List<string>();
            // No ORDER BY, so the order of the returned names is whatever SQLite yields.
            var cmd = "SELECT toalias,filename from messages";
            try
            {
                SQLiteCommand command = new SQLiteCommand(cmd, _connection);
                var reader = command.ExecuteReader();
                if (!reader.HasRows)
                {
                    reader.Dispose();
                    command.Dispose();
                    return returnValue;
                }
                while (reader.Read())
                {
                    try
                    {
                        // Produces alias\filename, for example sales\msg1.eml. A NULL column comes
                        // back as DBNull, whose ToString is empty, so a NULL alias gives
                        // \msg1.eml.
                        returnValue.Add(reader["toalias"]?.ToString() + "\\" + reader["FileName"]?.ToString());
                    }
                    catch (Exception innerException)
                    {
                        Logging.Error(
                            "(error) Failed to parse database record into GetAllMessageFileNames structure:" +
                            innerException, logFileOnly: true);
                    }
                }
                reader.Dispose();
                command.Dispose();
            }
            catch (Exception e)
            {
                Logging.Error("(error) Failed fetching all messages in GetAllMessageFileNames:" + e, logFileOnly: true);
            }
            return returnValue;
        }

        public long GetMessageCount()
        {
            SQLiteCommand command = new SQLiteCommand("SELECT COUNT(*) from messages", _connection);
            // Any exception from the query is not caught here and goes to the caller.
            var scalar = command.ExecuteScalar();
            command.Dispose();
            // COUNT(*) comes back boxed. Its text is parsed, and 0 is returned if parsing fails.
            if (!long.TryParse(scalar.ToString(), out var parsed))
            {
                Logging.Error("(error) casting count of messages to a long in GetMessageCount:" + scalar, logFileOnly: true);
                return 0;
            }
            else
            {
                return parsed;
            }
        }

        public bool DoesMessageExistInDatabase(string pEmlFileName, string pUserAlias)
        {
            SQLiteCommand command = new SQLiteCommand("SELECT COUNT(*) from messages WHERE filename=@fileName AND toAlias=@toAlias", _connection);
            // A null file name or alias is searched as an empty string, so it matches only rows
            // stored with empty values.
            command.Parameters.AddWithValue("@fileName", pEmlFileName ?? string.Empty);
            command.Parameters.AddWithValue("@toAlias", pUserAlias ?? string.Empty);
            var scalar = command.ExecuteScalar();
            command.Dispose();
            if (!long.TryParse(scalar.ToString(), out var parsed))
            {
                Logging.Error("(error) casting count of messages to a long in GetMessageCount:" + scalar, logFileOnly: true);
                return false;
            }

            // True for one or more matches. Duplicate rows for the same file and alias still give
            // true.
            return parsed > 0;
        }

        public bool AlterMessageTableIfNecessary()
        {
            Logging.Info("Entering AlterMessageTableIfNecessary");
            try
            {
                // table_info yields one row per column, in declared order, with columns cid, name,
                // type, notnull, dflt_value and pk.
                SQLiteCommand command = new SQLiteCommand("PRAGMA table_info('messages')", _connection);
                var reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    // Only the first column's row is read, which is fileName in both table layouts
                    // shown here.
                    reader.Read();
                    // Index 5 is the pk field. A value of 0 means fileName is not part of a
                    // primary key, so no rebuild is needed.
                    if (reader.GetValue(5).ToString().ToInt() == 0)
                    {
                        Logging.Info(
                            "Database has already been updated to remove filename FK constraint, exiting");
                        reader.Dispose();
                        command.Dispose();
                        return true;
                    }
                    else
                    {
                        reader.Dispose();
                        command.Dispose();
                    }
                }

                Logging.Info("    Making copy of messages database with no filename fk constraint");
                // IF NOT EXISTS lets this statement succeed when a messages2 table is already
                // present.
                command = new SQLiteCommand(
                    "CREATE TABLE IF NOT EXISTS `messages2` (" +
                    "`fileName`\tVARCHAR(64)," +
                    "`subject` VARCHAR(255)," +
                    "`arrivalTime` DATETIME," +
                    "`deleted` BOOLEAN," +
                    "`seen` BOOLEAN," +
                    "`secure`\tBOOLEAN," +
                    "`FromAddress` VARCHAR(255)," +
                    "`toAddress` TEXT," +
                    "`toAlias` VARCHAR(64)," +
                    "`callerAni` VARCHAR(255)," +
                    "`callerName` VARCHAR(255)," +
                    "`importance` VARCHAR(32)," +
                    "`sensitivity` VARCHAR(32)," +
                    "`duration` INT," +
                    "`priority` INT," +
                    "`bytes` INT)", _connection);
                command.ExecuteNonQuery();
                command.Dispose();

                Logging.Info("    Copying message data to new database");
                // Columns are named on both sides, so the copy matches them by name and does not
                // depend on column order in the old table.
                command = new SQLiteCommand(
                    "INSERT INTO messages2 (" +
                    "filename," +
                    "subject," +
                    "arrivaltime," +
                    "deleted," +
                    "seen," +
                    "secure," +
                    "fromaddress," +
                    "toaddress," +
                    "toalias," +
                    "callerani," +
                    "callername," +
                    "importance," +
                    "sensitivity," +
                    "duration," +
                    "priority," +
                    "bytes) " +
                    "SELECT " +
                    "filename," +
                    "subject," +
                    "arrivaltime," +
                    "deleted," +
                    "seen," +
                    "secure," +
                    "fromaddress," +
                    "toaddress," +
                    "toalias," +
                    "callerani," +
                    "callername," +
                    "importance," +
                    "sensitivity," +
                    "duration," +
                    "priority," +
                    "bytes " +
                    "FROM messages", _connection);
                command.ExecuteNonQuery();
                command.Dispose();

                Logging.Info("    Dropping old table");
                // Dropping must follow the copy, or the rows would be lost. The rename needs the
                // name messages to be free first.
                command = new SQLiteCommand("DROP TABLE messages", _connection);
                command.ExecuteNonQuery();
                command.Dispose();

                Logging.Info("    Renaming new table");
                command = new SQLiteCommand("ALTER TABLE messages2 RENAME TO messages", _connection);
                command.ExecuteNonQuery();
                command.Dispose();
            }
            catch (Exception e)
            {
                // Each step runs as its own statement, so a failure leaves the steps already done
                // in place. A missing messages table makes the copy fail and ends up here as well.
                Logging.Error("(error) altering table to remove primary key constraint on file name:" + e, logFileOnly: true);
                return false;
            }
            return true;
        }
    }
}
