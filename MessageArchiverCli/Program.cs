/*
 * Command-line tool that backs up Connection voice messages to disk. It parses options, opens the
 * SQLite archive under the backup root, logs into the server's Informix database (falling back to
 * a secondary server) and attaches ConnectionMessageFunctions over IMAP or CUMI. For each selected
 * user it then queues every message in each mailstore that has no .eml file yet, summing an
 * estimated size. Finally it starts the background download and polls until it finishes. State
 * lives in static fields set by parser callbacks and Main, so order matters: login, mailstore list
 * and _messages must exist before any user is queued.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Calranex.Unity.Connection;
using CsvHelper;
using Fclp;
using IBM.Data.Informix;
using MessageArchiverCli.Lib;

namespace MessageArchiverCli
{
    class Program
    {

        private static bool _includeDeleted;

        private static string _login;

        private static string _password;

        /// <summary>
        /// Messages must have arrived after this. It stays MinValue, so no date limit, unless -y
        /// gives a positive day count.
        /// </summary>
        private static DateTime _messageStartDate = DateTime.MinValue;

        private static readonly FluentCommandLineParser CliParser = new FluentCommandLineParser();

        private static string _cxnServerName;

        private static string _cxnSecondaryServerName;

        private static bool _interactive;

        private static bool _pauseAfterMessageCalculation;

        private static bool _getAllUsers;

        private static string _csvFileName;

        /// <summary>
        /// Stays null when -u is not given.
        /// </summary>
        private static List<string> _aliases;

        /// <summary>
        /// The parser defaults this to an empty list, so the banned check in
        /// AddMessagesToBackupForUser always has a list to test.
        /// </summary>
        private static List<string> _bannedAliases;

        private static ConnectionMessageFunctions _messages;

        private static string _messageBackupRootFolder;

        private static Stopwatch _stopwatch;

        private static SqliteDbFunctions _dbFunctions;

        /// <summary>
        /// Filled after the database login; every user's message query runs once against each
        /// mailstore in it.
        /// </summary>
        private static List<string> _mailstoreNames = new List<string>();

        /// <summary>
        /// One server connection used for all directory and mailstore queries, and handed to
        /// ConnectionMessageFunctions.
        /// </summary>
        internal static ConnectionServer CxN = new ConnectionServer();

        private const string InformixDateFormatString = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Running total, in megabytes, of the queued messages' bytesize, shown in the progress bar
        /// and the log.
        /// </summary>
        private static double _estimatedMbSize;

        private static void Main(string[] args)
        {
            Logging.Info("Starting version " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion);
            Logging.DebugMode = true;
            CxN.ShowPopups = false;
            // A parse error or a missing required option shows help and exits; in interactive mode
            // it first waits for Enter.
            if (!ParseCommandLine(args))
            {
                DisplayCommandLineOptions();
                if (_interactive)
                {
                    Console.ReadLine();
                }
                return;
            }

            // At least one source of users is required: aliases with -u, all users with -a, or a
            // CSV file with -f.
            if ((_aliases == null || _aliases.Count == 0) && (_getAllUsers == false) && (string.IsNullOrEmpty(_csvFileName)))
            {
                Logging.Info("No user mailboxes selected for backup - you must provide a list of aliases, select the 'all' option or provide a CSV file of aliases to use");
                DisplayCommandLineOptions();
                if (_interactive)
                {
                    Console.ReadLine();
                }
                return;
            }

            // The default root is Messages beside the executable. A -r path replaces it only if
            // IsPathValid can create a test file there.
            GlobalItems.MessageFolderRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Messages");
            if (!string.IsNullOrEmpty(_messageBackupRootFolder))
            {
                if (IsPathValid(_messageBackupRootFolder))
                {
                    GlobalItems.MessageFolderRoot = _messageBackupRootFolder;
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("bad path=" + _messageBackupRootFolder);
                    Console.WriteLine("Path provided is not a valid windows file path, defaulting Messages folder instead.");
                    Console.ResetColor();
                }
            }

            try
            {
                Directory.CreateDirectory(GlobalItems.MessageFolderRoot);
                // The archive database lives inside the backup root, so each root keeps its own
                // database.
                _dbFunctions = new SqliteDbFunctions(Path.Combine(GlobalItems.MessageFolderRoot, "messagesdb.db3"));
            }
            catch (Exception e)
            {
                // Debug-only and log-file-only: because DebugMode was forced on, this reaches the
                // log file but not the console.
                Logging.Error("(error) opening Sqlite database at startup:" + e, true, true);
                if (_interactive)
                {
                    Console.WriteLine("Press any key to exit");
                    Console.ReadKey();
                }
                return;
            }
            Console.WriteLine("Attached to SQLite database");

            DisplayCliChoices();

            if (_interactive)
            {
                Console.WriteLine("Press any key begin backup");
                Console.ReadKey();
                Console.WriteLine("Starting...");
            }
            Logging.Info("Logging into Connection server: " + _cxnServerName);
            // Blocks until the database login finishes. The secondary server is tried only if the
            // primary fails and -s named one; with no secondary, or when both fail, the program
            // exits.
            if (!CxN.LoginDatabaseBlocking(_login, _password, _cxnServerName, "", "", "", "onsoctcp", 20532))
            {
                Logging.Error("(error) Login to server failed - make sure you're using the correct credentials and the ODBC proxy service is running on the server.");
                if (!string.IsNullOrEmpty(_cxnSecondaryServerName))
                {
                    Logging.Info("Attempting login to secondary Connection server:" + _cxnSecondaryServerName);
                    if (!CxN.LoginDatabaseBlocking(_login, _password, _cxnSecondaryServerName, "", "", "", "onsoctcp", 20532))
                    {
                        Logging.Error("(error) Login to secondary server failed - make sure you're using the correct credentials and the ODBC proxy service is running on the server.");
                        if (_interactive)
                        {
                            Console.WriteLine("Press any key to exit");
                            Console.ReadKey();
                        }
                        return;
                    }
                }
                else
                {
                    if (_interactive)
                    {
                        Console.WriteLine("Press any key to exit");
                        Console.ReadKey();
                    }
                    return;
                }
            }
            Logging.Info("Logged into ODBC for: " + CxN);
            // Read once; AddMessagesToBackupForUser switches through each of these databases for
            // every user.
            _mailstoreNames = CxN.DatabaseFunctions.GetMailstoresList();

            //Switch to first MailStore
            CxN.ChangeActiveDatabase("UnityMbxDb1");

            if (GlobalItems.UseCUMI)
            {
                Logging.Info("Attaching via CUMI to server...");
            }
            else
            {
                Logging.Info("Attaching via IMAP to server...");
            }

            try
            {
                // The constructor tests the chosen transport and throws when it can't attach,
                // which ends the program here.
                _messages = new ConnectionMessageFunctions(CxN, _dbFunctions);
            }
            catch (Exception ex)
            {
                if (GlobalItems.UseCUMI)
                {
                    Logging.Error("(error) failed to attach via CUMI to Connection server:" + ex);

                }
                else
                {
                    Logging.Error("(error) Failed to attach via IMAP to Connection server:" + ex);
                }
                if (_interactive)
                {
                    Console.WriteLine("Press any key to exit");
                    Console.ReadKey();
                }
                return;
            }

            if (GlobalItems.UseCUMI)
            {
                Console.WriteLine("Attached via CUMI");
            }
            else
            {
                Console.WriteLine("Attached via IMAP");

            }


            Console.WriteLine("Adding messages to queue for download...");
            // From here on, log lines go only to the file, so they don't break the progress bar
            // drawn on the console.
            Logging.NeverWriteToConsole = true;
            Directory.CreateDirectory(GlobalItems.MessageFolderRoot);
            // Times the queuing phase; CalculateTime reads this stopwatch for the remaining-time
            // shown while users are queued.
            _stopwatch = Stopwatch.StartNew();

            // The sources are exclusive in this order: -a wins over -f, which wins over -u.
            if (_getAllUsers)
            {

                Logging.Info("Adding all users on server to message backup");
                AddAllUsers();

            }
            else if (!string.IsNullOrEmpty(_csvFileName))
            {

                AddUsersFromCsvFile(_csvFileName);

            }
            else if (_aliases != null && _aliases.Count > 0)
            {
                // Each step passes users done, total users and the queue length so far, which
                // selects the estimated-MB display.
                int bottom = _aliases.Count;
                int ctr = 1; 
                foreach (string s in _aliases)
                {
                    AddMessagesToBackupForUser(s);
                    DrawTextProgressBar(ctr, bottom, _messages.MessagesLeftToProcess());
                    ctr++;
                }
            }
            else
            {
                Logging.Info("No users selected for backup");
                if (_interactive)
                {
                    Console.WriteLine("Press a key to exit");
                    Console.ReadKey();
                }
            }
            _stopwatch.Stop();
            // Log-file-only copy of the summary; the console gets its own formatted line below.
            Logging.Info("Message information collection complete, time lapsed=" + _stopwatch.Elapsed, false, true);
            Console.WriteLine();
            Console.WriteLine("Message information collection complete, time lapsed=" + _stopwatch.Elapsed.ToString("h\\:mm\\:ss\\:ff"));
            Logging.Info($"Total messages to be backed up:{_messages.MessagesLeftToProcess()}, estimated MB:{_estimatedMbSize:##,###.00}", false, true);


            // The non-short-circuit & still needs both flags, so the pause happens only when -w
            // and -i are both true.
            if ((_pauseAfterMessageCalculation) & _interactive)
            {
                Console.WriteLine("Pausing after message calculation - press any keey to continue with backup");
                Console.ReadKey();
            }
            // Subscribed only now, so the download phase draws its own progress. The handler runs
            // on the worker thread.
            _messages.MessageProcessedEvent += MessagesOnMessageProcessedEvent;
            Logging.Info($"Messages to be processed:{_messages.MessagesLeftToProcess()}");
            if (_messages.MessagesLeftToProcess() > 0)
            {
                // Restarted so the remaining-time estimate reflects download time only.
                _stopwatch = Stopwatch.StartNew();
                _messages.StartProcessingMessages();
                // Polling keeps Main alive; the worker is a background thread and would be ended
                // if Main returned.
                while (!_messages.FinishedProcessingMessages)
                {
                    Thread.Sleep(700);
                }
            }
            _stopwatch.Stop();
            Console.WriteLine();
            Logging.Info("Processing complete, message download time=" + _stopwatch.Elapsed, false, true);
            Console.WriteLine("Processing complete.  Message download time=" + _stopwatch.Elapsed.ToString("h\\:mm\\:ss\\:ff"));
            if (_interactive)
            {
                Console.WriteLine("Done - press 'y' to view the log file, press any other key to exit");
                if (Console.ReadKey().KeyChar == 'y')
                {
                    // Starting a .log path opens it in whatever program the system associates with
                    // that extension.
                    Process.Start(Logging.GetCurrentLogFile());
                }
            }

        }

        /// <summary>
        /// Accepts a folder only if GetFullPath can parse it and it is rooted (C:\Backup passes,
        /// Backup fails). It must also be possible to create a test file there, creating the folder
        /// first if needed. Failing to delete the test file only prints a message and still counts
        /// as valid.
        /// </summary>
        private static bool IsPathValid(string pPath)
        {
            try
            {
                if (string.IsNullOrEmpty(Path.GetFullPath(pPath)))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            if (!Path.IsPathRooted(pPath))
            {
                return false;
            }
            string fileName = Path.Combine(pPath, "testfile.txt");
            try
            {
                Directory.CreateDirectory(pPath);
                FileStream fs = File.Create(fileName);
                fs.Close();
                fs.Dispose();
            }
            catch(Exception e)
            {
                Console.WriteLine("Error accessing folder location:" + e);
                return false;
            }
            try
            {
                File.Delete(fileName);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to delete test file:" + e);
            }

            return true;
        }

        /// <summary>
        /// Runs on the worker thread after each message. It passes no queue count, so the bar shows
        /// MB downloaded instead of the estimate.
        /// </summary>
        private static void MessagesOnMessageProcessedEvent(ConnectionMessageFunctions pFunctions, ConnectionMessageFunctions.MessageArgs pMessageArgs)
        {

            DrawTextProgressBar(pMessageArgs.MessagesProcessed, pMessageArgs.TotalMessages);
        }
        /// <summary>
        /// Draws a 30-cell bar between columns 0 and 32, then the counts from column 35; nothing is
        /// drawn unless -i is true. With progress 15 of 60, onechunk is 0.5 and the fill loop runs
        /// while position &lt; 7.5. That paints 8 gray cells in columns 1 to 8 and green in 9 to
        /// 31. The default -1 marks the download phase.
        /// </summary>
        static void DrawTextProgressBar(int progress, int total, int messagesToBeDownloaded = -1)
        {
            if (!_interactive)
            {
                return;
            }
            //draw initial textbox brackets
            Console.CursorLeft = 0;
            Console.Write("[");
            Console.CursorLeft = 32;
            Console.Write("]");
            Console.CursorLeft = 1;
            var onechunk = 30.0f / total;

            //draw filled part
            int chunks = 1;
            for (int position = 0; position < onechunk * progress; position++)
            {
                Console.BackgroundColor = ConsoleColor.Gray;
                Console.CursorLeft = chunks++;
                Console.Write(" ");
            }

            //draw unfilled part
            for (int position = chunks; position <= 31; position++)
            {
                Console.BackgroundColor = ConsoleColor.Green;
                Console.CursorLeft = chunks++;
                Console.Write(" ");
            }

            //draw totals
            Console.CursorLeft = 35;
            Console.BackgroundColor = ConsoleColor.Black;
            Console.Write(progress.ToString() + " of " + total.ToString());
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Write(", errors=" + Logging.ErrorCount);
            Console.ResetColor();
            if (messagesToBeDownloaded > -1)
            {
                Console.Write(", messages=" + messagesToBeDownloaded);
                Console.Write(", estimated MB=" + _estimatedMbSize.ToString("##,###.00"));
            }
            else
            {
                // KbDownloaded divided by 1024 gives megabytes.
                Console.Write(", MB downloaded=" + (_messages.KbDownloaded / 1024.0).ToString("#,###.00"));
            }

            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.Write(", remaining time=" + CalculateTime(progress, total));
            Console.ResetColor();
        }

        /// <summary>
        /// Linear estimate: average milliseconds per item so far, times items left. For 40 s
        /// elapsed after 10 of 50, each item takes 4000 ms; 40 left gives 160000 ms, shown as
        /// 00:02:40. At progress 0 the result is 00:00:00.
        /// </summary>
        private static string CalculateTime(int progress, int total)
        {
            double elapsedMilliseconds;
            if (progress == 0)
            {
                elapsedMilliseconds = 0;
            }
            else
            {
                elapsedMilliseconds = (double) _stopwatch.ElapsedMilliseconds / progress;
            }

            return TimeSpan.FromMilliseconds((total - progress) * elapsedMilliseconds).ToString(@"hh\:mm\:ss");
        }

        /// <summary>
        /// Reads the file twice: first to count data rows for the progress bar, then to queue each
        /// row's Alias. CheckCsvFileForValidity runs first, so a missing file or absent Alias
        /// header only logs an error and returns.
        /// </summary>
        private static void AddUsersFromCsvFile(string csvFileName)
        {
            Logging.Info("Processing CSV file for mailboxes to backup:" + csvFileName);
            if (!CheckCsvFileForValidity(csvFileName))
            {
                return;
            }

            TextReader tr = File.OpenText(csvFileName);
            CsvReader csv = new CsvReader(tr);
            int recordCount = 0;
            //count lines to track progress bar
            csv.Read(); //the header line
            while (csv.Read())
            {
                recordCount++;
            }

            csv.Dispose();
            tr.Dispose();

            tr = File.OpenText(csvFileName);
            csv = new CsvReader(tr);
            // Header names are lower-cased before matching, so a column headed ALIAS or alias is
            // found by "Alias".
            csv.Configuration.PrepareHeaderForMatch = header => header.ToLower(); //case insentitive
            csv.Read();
            csv.ReadHeader();

            int ctr = 0;
            int found = 0;
            while (csv.Read())
            {
                ctr++;
                string found_alias;
                // A row with no or an empty Alias is logged with its raw fields and skipped. It
                // still advances ctr but not found.
                if (!csv.TryGetField("Alias", out found_alias) || string.IsNullOrEmpty(found_alias))
                {
                    Logging.Warn("No Alias value found for record:" + DumpCurrentRecord(csv.Context.Record));
                    continue;
                }
                AddMessagesToBackupForUser(found_alias);
                DrawTextProgressBar(ctr, recordCount, _messages.MessagesLeftToProcess());
                found++;
            }

            Logging.Info("CSV records processed:" + ctr + ", aliases found:" + found);
            csv.Dispose();
            tr.Dispose();
        }

        /// <summary>
        /// Joins the row's fields with commas for the warning message.
        /// </summary>
        private static object DumpCurrentRecord(string[] currentRecord)
        {
            string s = "";
            foreach (string column in currentRecord)
            {
                s = s + column + ",";
            }
            return s.TrimEnd(',');
        }

        /// <summary>
        /// Checks that the file exists, opens as text and as CSV, has a header row, and has a
        /// column named Alias in any case. Each failure is logged, and the open readers are
        /// disposed before returning false.
        /// </summary>
        private static bool CheckCsvFileForValidity(string csvFileName)
        {
            if (!File.Exists(csvFileName))
            {
                Logging.Error("(error) Failed to open CSV file, file not found");
                return false;
            }
            TextReader tr;
            CsvReader csv;
            try
            {
                tr = File.OpenText(csvFileName);
            }
            catch (Exception e)
            {
                Logging.Error("(error) Failed opening CSV file as text:" + e);
                return false;
            }
            try
            {
                csv = new CsvReader(tr);
            }
            catch (Exception e)
            {
                Logging.Error("(error) Failed opening file in CSV Reader:" + e);
                tr.Dispose();
                return false;
            }

            //now make sure header contains
            try
            {
                csv.Read();
                if (csv.ReadHeader() == false)
                {
                    Logging.Error("(error) CSV file does not contain a header line which is required");
                    csv.Dispose();
                    tr.Dispose();
                    return false;
                }
            }
            catch (Exception e)
            {
                Logging.Error("(error) reading header record:" + e, true, true);
                csv.Dispose();
                tr.Dispose();
                return false;
            }

            // Case-insensitive, consistent with the lower-cased header matching used when the rows
            // are read.
            if (!csv.Context.HeaderRecord.Contains("Alias", StringComparer.CurrentCultureIgnoreCase))
            {
                Logging.Error("(error) CSV file does not contain a header named 'Alias' which is required.  Make sure there are no spaces.", true, true);
                csv.Dispose();
                tr.Dispose();
                return false;
            }
            csv.Dispose();
            tr.Dispose();
            return true;

        }

        /// <summary>
        /// Collects every subscriber alias, sorted, and closes the reader before queuing; queuing
        /// then switches the active database and runs further queries on CxN.
        /// </summary>
        private static void AddAllUsers()
        {
            
            List<string> aliases = new List<string>();
            IfxDataReader idr;
            // The unitydirdb: prefix names the directory database explicitly, so the query works
            // whichever mailstore database is active.
            CxN.DatabaseFunctions.FillDataReader("select alias from unitydirdb:vw_subscriber order by alias",out idr);
            if (idr.HasRows)
            {
                while(idr.Read())
                    aliases.Add(idr[0].ToString());

            }
            idr.Dispose();
            int bottom = aliases.Count;
            int ctr = 1;
            foreach (string s in aliases)
            {
                AddMessagesToBackupForUser(s);
                DrawTextProgressBar(ctr, bottom, _messages.MessagesLeftToProcess());
                ctr++;
            }

        }

        /// <summary>
        /// Queues one user's messages from every mailstore. Aliases on the -b list are skipped,
        /// compared case-insensitively. Otherwise the mailbox id is resolved, then each mailstore
        /// is asked for that mailbox's messages after the start date, leaving out the Sent and
        /// Outbox folders. A message whose .eml already exists counts as backed up; the others add
        /// to the size estimate and go on the queue.
        /// </summary>
        private static void AddMessagesToBackupForUser(string pAlias)
        {
            // Converted to UTC before formatting, so it is compared with arrivaltime in UTC.
            string startDate = _messageStartDate.ToUniversalTime().ToString(InformixDateFormatString);
            if (_bannedAliases.Any(s => s.Equals(pAlias, StringComparison.OrdinalIgnoreCase)))
            {
                return; //skip banned user
            }

            string mailboxId;
            string mailDataBaseName;
            if (!GetUserMailboxInfo(pAlias, out mailboxId, out mailDataBaseName))
            {
                Logging.Info("User alias not found:" + pAlias, false, false);
                return;
            }

            int uniqueMsgs = 0;
            int alreadyBacked = 0;

            // The alias folder is created even when nothing will be downloaded for it.
            Directory.CreateDirectory(Path.Combine(GlobalItems.MessageFolderRoot,pAlias.PathSafe()));

            string query;
            // The two queries differ only in the deleted=0 filter. -d defaults to true, so deleted
            // messages are included unless -d false is given.
            if (_includeDeleted)
            {
                query = "select vw_message.messageobjectid, vw_message.creationtime, vw_message.uid, vw_message.bytesize FROM vw_message, vw_mailbox, vw_folder WHERE vw_message.mailboxobjectid=vw_mailbox.mailboxobjectid AND vw_mailbox.mailboxObjectId=? AND vw_message.folderobjectid=vw_folder.folderobjectid AND vw_folder.name!='Sent' AND vw_folder.name!='Outbox'";
            }
            else
            {
                query = "select vw_message.messageobjectid, vw_message.creationtime, vw_message.uid, vw_message.bytesize FROM vw_message, vw_mailbox,vw_folder WHERE vw_message.mailboxobjectid=vw_mailbox.mailboxobjectid AND vw_message.deleted=0 AND vw_mailbox.mailboxObjectId=? AND vw_message.folderobjectid=vw_folder.folderobjectid AND vw_folder.name!='Sent' AND vw_folder.name!='Outbox'";
            }
            if (GlobalItems.UseCUMI)
            {
                //assume vmail
                query = query + " AND vw_message.type=2";
            }
            // Parameters bind in order: the mailbox id, then the start date.
            query = query + " AND vw_message.arrivaltime > ?";

            foreach (string s in _mailstoreNames)
            {
                // Every mailstore is queried with the same mailbox id; one returning no rows is
                // skipped.
                CxN.ChangeActiveDatabase(s);
                IfxDataReader mailboxData;
                CxN.DatabaseFunctions.FillDataReader(query, out mailboxData, false, mailboxId, startDate);

                if (mailboxData == null || mailboxData.HasRows == false)
                {
                    mailboxData?.Dispose();
                    continue;
                }
                while (mailboxData.Read())
                {
                    // A creation time that doesn't parse leaves DateTime.MinValue, giving
                    // 010101_00_00_00. The same value goes into the queue, so Save still writes
                    // the name checked here.
                    DateTime.TryParse(mailboxData["creationtime"].ToString(), out var creationTime);
                    var fileTimestamp = $"{creationTime:yyMMdd_HH_mm_ss}";
                    // Must match the name ConnectionMessageFunctions.Save writes, or already-saved
                    // messages would be downloaded again.
                    string fileName = Path.Combine(GlobalItems.MessageFolderRoot, pAlias.PathSafe(), fileTimestamp + "_" + mailboxData["messageobjectid"] + ".eml");
                    if (File.Exists(fileName))
                    {
                        alreadyBacked++;
                        Logging.Info("Message already exists for user, skipping download:" + fileName, false, true);
                        continue;
                    }
                    uniqueMsgs++;
                    // bytesize divided by 1024 twice gives megabytes, e.g. 2097152 adds 2.0; a
                    // non-numeric size adds 0.
                    _estimatedMbSize = _estimatedMbSize + mailboxData["bytesize"].ToString().ToInt() / 1024.0 / 1024.0;
                    // Queued one alias at a time, which lets the worker reuse one IMAP session or
                    // CUMI user lookup per alias.
                    _messages.AddMessageToDownload(pAlias, mailboxData["uid"].ToString(), mailboxData["messageobjectid"].ToString(), creationTime, s);
                }
                mailboxData.Dispose();
            }
            Logging.Info($"{pAlias}: {uniqueMsgs} to be downloaded and {alreadyBacked} messages already backed up.", false, true);

        }

        /// <summary>
        /// Finds the alias's mailbox id through the directory views, lowering both sides so the
        /// match ignores case. Returns false when the lookup gives null or empty. pMailDatabaseName
        /// is always returned empty.
        /// </summary>
        private static bool GetUserMailboxInfo(string pAlias, out string pMailboxId, out string pMailDatabaseName)
        {

            //fn_tolower is required as Informix is finicky about character case

            pMailDatabaseName = "";
            pMailboxId = "";
            string mailboxLookup =
"select unitydirdb:vw_mailboxmap.mailboxid from unitydirdb:vw_mailboxmap, unitydirdb: " +
"vw_mailboxstoremap, unitydirdb: vw_subscriber where unitydirdb: vw_mailboxmap.userobjectid = " +
"unitydirdb:vw_subscriber.ObjectId AND unitydirdb: vw_mailboxstoremap.objectid = " +
"unitydirdb:vw_mailboxmap.MailboxStoreObjectId AND fn_tolower(unitydirdb: " +
"vw_subscriber.alias) = ?";
            pMailboxId = CxN.DatabaseFunctions.GetSingleValueFromQuery(mailboxLookup, true, "", pAlias.ToLower());
            if (string.IsNullOrEmpty(pMailboxId))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Echoes the effective settings to console and log with the password masked. The root
        /// shown is the resolved GlobalItems.MessageFolderRoot, not the raw -r value.
        /// </summary>
        private static void DisplayCliChoices()
        {
            if (string.IsNullOrEmpty(_messageBackupRootFolder))
            {
                _messageBackupRootFolder = "";
            }
            Console.WriteLine();
            Logging.Info("       Command Line Options:");
            Logging.Info("          Connection server: " + _cxnServerName);
            Logging.Info("Secondary Connection server: " + _cxnSecondaryServerName);
            Logging.Info("                 Login name: " + _login);
            Logging.Info("             Login password: ********");
            Logging.Info("   Include deleted messages: " + _includeDeleted);
            Logging.Info("              Get all users: " + _getAllUsers);
            Logging.Info("          CSV file of users: " + _csvFileName);
            Logging.Info("            List of aliases: " + DisplayList(_aliases));
            Logging.Info("   List of excluded aliases: " + DisplayList(_bannedAliases));
            Logging.Info("                Interactive: " + _interactive);
            Logging.Info("Wait after message estimate: " + _pauseAfterMessageCalculation);
            Logging.Info("        Message root folder: " + GlobalItems.MessageFolderRoot);
            Logging.Info("      Use CUMI for Messages: " + GlobalItems.UseCUMI);
            Logging.Info(" Oldest message date to get: " + _messageStartDate);
        
            Console.WriteLine();
        }

        /// <summary>
        /// Comma-joins the list, or returns {empty} for a null or empty list.
        /// </summary>
        private static string DisplayList(List<string> aliases)
        {
            if (aliases == null || aliases.Count == 0)
                return "{empty}";
            string returnString = "";
            foreach (string alias in aliases)
            {
                returnString = returnString + alias + ",";
            }
            return returnString.TrimEnd(',');
        }

        /// <summary>
        /// The help text is captured through the parser's help callback and printed, followed by
        /// usage examples.
        /// </summary>
        private static void DisplayCommandLineOptions()
        {
            Console.WriteLine("Command line options...");
            string helpText = "";

            CliParser.SetupHelp("?").Callback(s => helpText = s);

            CliParser.HelpOption.ShowHelp(CliParser.Options);
            Console.WriteLine(helpText);
            Console.WriteLine("Examples:");
            Console.WriteLine();
            Console.WriteLine("[Backup messages for all users on server including deleted, non interactive]");
            Console.WriteLine("MessageArchiverCli -c 10.29.118.72 -l admin -p password -i false -a");
            Console.WriteLine();
            Console.WriteLine("[Backup undeleted messages for selected aliases]");
            Console.WriteLine("MessageArchiverCli -c 10.29.118.72 -l admin -p password -d false -u jsmith sjohnson xavierd");
            Console.WriteLine();
            Console.WriteLine("[Backup all messages for aliases in csv file]");
            Console.WriteLine(@"MessageArchiverCli -c 10.29.118.72 -l admin -p password -f c:\userAliases.csv");


        }
        /// <summary>
        /// Registers each option with a callback that sets the matching static field, then parses.
        /// -l, -p and -c are required; a missing one or a bad value makes Parse report errors, and
        /// this returns false. Defaults are -d true, -i, -a, -w and -h false, -s empty and -b an
        /// empty list.
        /// </summary>
        private static bool ParseCommandLine(string[] pParams )
        {
            CliParser.Setup<bool>('d', "DeletedMsg").Callback(val => _includeDeleted = val).SetDefault(true).WithDescription("Include deleted messages. Default true.");
            CliParser.Setup<string>('l', "LoginName").Callback(val => _login = val).Required().
                WithDescription("Login name to use attaching to the Connection server");
            CliParser.Setup<string>('p', "Password").Callback(val => _password = val).Required().
                WithDescription("Password to use attaching to the Connection server");
            CliParser.Setup<string>('c', "CxnServer").Callback(val => _cxnServerName = val)
                .Required().WithDescription("Server name or IP address of Connection server to attach to");

            CliParser.Setup<string>('s', "CxnServerSecondary").Callback(val => _cxnSecondaryServerName = val)
                .SetDefault("").WithDescription("Server name or IP address of secondary Connection server to attach to");

            CliParser.Setup<bool>('i', "Interactive")
                .Callback(val => _interactive = val).SetDefault(false)
                .WithDescription("Set to true and the console will wait for user inptut to continue when running.");

            CliParser.Setup<bool>('a',"AllUsers").Callback(val => _getAllUsers=val).SetDefault(false).WithDescription("If true all users on the target server have their messages backed up.")
                ;

            CliParser.Setup<bool>('w', "WaitAfterMessageCalc").Callback(val => _pauseAfterMessageCalculation = val)
                .SetDefault(false)
                .WithDescription("If true the app will pause after calcuating message count/space before continuing with backup.");

            CliParser.Setup<List<string>>('b',"BannedUsers").Callback(val => _bannedAliases = val).SetDefault(new List<string>()).
                WithDescription("List of user aliases to exclude from a backup - usually used with -a");

            CliParser.Setup<string>('f',"FileOfUsers").Callback(val => _csvFileName = val).
                WithDescription("CSV file name containing user aliases of mailboxes to back up.");

            CliParser.Setup<List<string>>('u', "UserAliases").Callback(val => _aliases = val)
                .WithDescription("List of one or more alias strings to backup mailboxes for.");

            CliParser.Setup<string>('r', "BackupRootFolder").Callback(val => _messageBackupRootFolder = val)
                .WithDescription("Root folder for message backups - defaults to 'Messages' folder under app install directory");

            // Sets the global transport switch read by ConnectionMessageFunctions and
            // AddMessagesToBackupForUser.
            CliParser.Setup<bool>('h', "HTTPRest").Callback(val => GlobalItems.UseCUMI = val).SetDefault(false).WithDescription("If true HTTP REST based CUMI is used instead of IMAP for message extraction.");

            // A local captured by the callback and read once Parse has run.
            int iDaysOld = 0;
            CliParser.Setup<int>('y', "DaysOld").Callback(val => iDaysOld = val).SetDefault(0).WithDescription("Limit messages to this many days old or newer only. Defaults to all messages.");

            var result = CliParser.Parse(pParams);
            if (result.HasErrors)
            {
                Console.WriteLine("Invalid command line: " + result.ErrorText);
                return false;
            }

            // Zero or a negative count leaves the start at DateTime.MinValue. With -y 30 only
            // messages that arrived in the last 30 days are kept.
            if (iDaysOld > 0)
            {
                _messageStartDate = DateTime.Now - TimeSpan.FromDays(iDaysOld);
            }

            return true;

        }
    }
}
