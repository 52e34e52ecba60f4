using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MessageArchiverCli;
using MimeKit;
using Xunit;

// The program's runs share the stand-in server's ports, its Logs folder and its Messages folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The stand-in Connection server on its sample data, for the length of the tests.</summary>
    public class ConnectionServerFixture : IDisposable
    {
        private readonly Process _server;

        public ConnectionServerFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "connection-server", "server.py")))
            {
                root = Path.GetDirectoryName(root);
            }
            _server = Process.Start(new ProcessStartInfo("python3", "server.py sample --login admin --password secret")
            {
                WorkingDirectory = Path.Combine(root, "stubs", "connection-server"),
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // Blocks on the server's first output line, so no test connects before the server is
            // listening.
            Assert.Contains("listening", _server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // The fixture is shared by all tests of ArchiverTests, so the server is stopped only
            // once they have all run.
            _server.Kill();
        }
    }

    /// <summary>Runs of the built program against the stand-in server, each backing up into a folder of its own.</summary>
    public class ArchiverTests : IClassFixture<ConnectionServerFixture>, IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so every test instance has a root
        /// folder of its own.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "archiver-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        /// <summary>
        /// Builds an id in GUID shape from a 34-character prefix and two padded digits, e.g. 4
        /// gives "...0000000000" + "04", 36 characters in all.
        /// </summary>
        private static string Msg(int pNumber) => "30000000-0000-4000-8000-0000000000" + pNumber.ToString("00");

        private static string Run(string pArgs, out string pLog)
        {
            // The program logs beside its exe, in one file per day, and the name is built from
            // today's date.
            string logFile = Path.Combine(Bin, "Logs", $"MessageArchiverCli_{DateTime.Now:yyyy-MM-dd}.log");
            // The log's length before the run is kept, so only what this run appends is read back
            // further down.
            long logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            var program = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "MessageArchiverCli.exe")}\" {pArgs}")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // All output is read before WaitForExit, so the child cannot stall on a full pipe.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            // ReadWrite sharing lets the log be opened even while another handle still holds it
            // for writing; FileMode.Open throws if the run wrote no log.
            using (var log = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Seek(logStart, SeekOrigin.Begin);
                pLog = new StreamReader(log).ReadToEnd();
            }
            return output;
        }

        private string Backup(string pArgs, out string pLog, string pRoot = null)
        {
            // These credentials match the --login and --password the fixture gives the server.
            return Run($"-c 127.0.0.1 -l admin -p secret -r \"{pRoot ?? _root}\" {pArgs}", out pLog);
        }

        private string[] Files(string pAlias, string pRoot = null)
        {
            string folder = Path.Combine(pRoot ?? _root, pAlias);
            // Names are sorted so that array comparisons have a fixed order; a folder that is
            // missing counts as no files.
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray() : new string[0];
        }

        private MessageDetails Archived(string pAlias, int pMessage)
        {
            using (var archive = new SqliteDbFunctions(Path.Combine(_root, "messagesdb.db3")))
            {
                // Single throws unless exactly one archived message of the alias has this id in
                // its file name.
                return archive.GetMessagesForAlias(pAlias).Single(m => m.FileName.Contains(Msg(pMessage)));
            }
        }

        [Fact]
        public void BadOrIncompleteCommandLinePrintsUsage()
        {
            // -p is missing and -y gets a value that is not a number, so parsing fails and the
            // usage text is printed.
            string output = Run("-c 127.0.0.1 -l admin -y soon", out _);
            Assert.Contains("Invalid command line: ", output);
            Assert.Contains("Password to use attaching to the Connection server", output);
            Assert.Contains("Examples:", output);

            // The login options are complete, but -u, -a and -f are all absent, so there is
            // nothing to back up.
            output = Run("-c 127.0.0.1 -l admin -p secret", out _);
            Assert.Contains("No user mailboxes selected for backup", output);
            Assert.Contains("List of one or more alias strings to backup mailboxes for.", output);
        }

        [Fact]
        public void BacksUpListedAliasesOverImap()
        {
            string output = Backup("-u alice bob nobody", out string log);

            // File names are a yyMMdd_HH_mm_ss_ prefix plus the message id, so sorting by name
            // puts them in date order.
            Assert.Equal(new[]
            {
                "200304_11_22_33_" + Msg(4) + ".eml", "261020_16_40_12_" + Msg(2) + ".eml",
                "261102_09_15_00_" + Msg(1) + ".eml", "261105_13_00_00_" + Msg(5) + ".eml"
            }, Files("alice"));
            Assert.Equal(new[] { "261103_10_00_00_" + Msg(6) + ".eml" }, Files("bob"));
            MessageDetails voice = Archived("alice", 1);
            Assert.Equal("Voice message from 5551234", voice.Subject);
            Assert.Equal("5551234", voice.CallerAni);
            Assert.Equal("Private", voice.Sensitivity);
            Assert.Equal(4, voice.Duration);
            Assert.True(voice.Seen);
            Assert.False(voice.Deleted);
            // Message 2 is archived with Deleted set; deleted messages are kept unless -d false is
            // given, as in the filter test.
            Assert.True(Archived("alice", 2).Deleted);
            Assert.Contains("User alias not found:nobody", log);
            // Five messages: four for alice and one for bob; nobody is reported as not found and
            // adds none.
            Assert.Contains("Total messages to be backed up:5", log);
            Assert.Contains("Processing complete.", output);
        }

        [Fact]
        public void AllUsersLeavesOutExcludedAliases()
        {
            // -a selects every user and -b removes bob, so bob gets no folder at all.
            Backup("-a -b bob", out _);

            Assert.Equal(4, Files("alice").Length);
            Assert.Single(Files("carol"));
            Assert.Empty(Files("bob"));
        }

        [Fact]
        public void CsvFileNamesTheAliases()
        {
            Directory.CreateDirectory(_root);
            string csv = Path.Combine(_root, "users.csv");
            // The second record has an empty alias; it is logged and skipped while carol is still
            // backed up.
            File.WriteAllText(csv, "ALIAS,Name\ncarol,Carol\n,Nobody\n");
            Backup($"-f \"{csv}\"", out string log);
            Assert.Single(Files("carol"));
            Assert.Contains("No Alias value found for record:,Nobody", log);

            // The header row is User instead of Alias, so no alias can be read from the file.
            File.WriteAllText(csv, "User\nbob\n");
            Backup($"-f \"{csv}\"", out log);
            Assert.Contains("CSV file does not contain a header named 'Alias'", log);

            Backup($"-f \"{csv}.missing\"", out log);
            Assert.Contains("Failed to open CSV file, file not found", log);
            Assert.Empty(Files("bob"));
        }

        [Fact]
        public void CumiBacksUpVoiceMessages()
        {
            Backup("-h true -u alice", out _);

            // Substring(16, 36) skips the 16-character timestamp prefix and keeps the id; with -h
            // true, alice has only messages 4, 2 and 1, in that name order.
            Assert.Equal(new[] { Msg(4), Msg(2), Msg(1) }, Files("alice").Select(f => f.Substring(16, 36)));
            var voice = Archived("alice", 1);
            Assert.True(voice.Seen);
            Assert.Equal("5551234", voice.CallerAni);
            Assert.Equal("Private", voice.Sensitivity);
            // Index 2 of the sorted names is message 1, the voice message, whose single attachment
            // is the WAV recording.
            MimeMessage saved = MimeMessage.Load(Path.Combine(_root, "alice", Files("alice")[2]));
            Assert.Equal("audio/wav", saved.Attachments.Single().ContentType.MimeType);
        }

        [Fact]
        public void LoginFailsOverToSecondaryAndRefusesWrongPassword()
        {
            string output = Run($"-c 127.0.0.2 -s 127.0.0.1 -l admin -p secret -r \"{_root}\" -u carol", out _);
            Assert.Contains("Attempting login to secondary Connection server:127.0.0.1", output);
            Assert.Single(Files("carol"));

            // A wrong password makes the LOGIN request fail, and nothing is written.
            output = Run($"-c 127.0.0.1 -l admin -p wrong -r \"{_root}\" -u bob", out _);
            Assert.Contains("Login to server failed", output);
            Assert.Empty(Files("bob"));
        }

        [Fact]
        public void StopsWhenTheArchiveCannotOpen()
        {
            // A directory sits where the archive file should be, so opening the database fails and
            // no messages are downloaded.
            Directory.CreateDirectory(Path.Combine(_root, "messagesdb.db3"));
            string output = Backup("-u carol", out _);
            Assert.DoesNotContain("Attached to SQLite database", output);
            Assert.Empty(Files("carol"));
        }

        [Fact]
        public void FiltersLeaveOutDeletedAndOldMessages()
        {
            Backup("-d false -u alice", out _);
            Assert.DoesNotContain(Files("alice"), f => f.Contains(Msg(2)));
            Assert.Equal(3, Files("alice").Length);

            string recent = Path.Combine(_root, "recent");
            // -y is the count of days back to the date built here, and message 4, the oldest by
            // its name prefix, falls before that cutoff; a separate root keeps this run apart from
            // the first.
            Backup($"-y {(DateTime.Now - new DateTime(2023, 1, 1)).Days} -u alice", out _, recent);
            Assert.DoesNotContain(Files("alice", recent), f => f.Contains(Msg(4)));
            Assert.Equal(3, Files("alice", recent).Length);
        }

        [Fact]
        public void BackupRootFallsBackToMessagesBesideProgram()
        {
            string messages = Path.Combine(Bin, "Messages");
            foreach (string args in new[] { "-r relative/folder -u carol", "-u carol" })
            {
                // The folder beside the program is cleared before each pass, so Single counts only
                // that run's file.
                if (Directory.Exists(messages)) Directory.Delete(messages, true);
                string output = Run("-c 127.0.0.1 -l admin -p secret " + args, out _);
                // A relative -r path gets the warning and then falls back; omitting -r falls back
                // to the same folder with no warning.
                Assert.Equal(args.StartsWith("-r"), output.Contains("Path provided is not a valid windows file path"));
                Assert.Single(Files("carol", messages));
                Assert.True(File.Exists(Path.Combine(messages, "messagesdb.db3")));
            }
        }

        [Fact]
        public void SecondRunSkipsMessagesAlreadyBackedUp()
        {
            Backup("-u carol", out _);
            Backup("-u carol", out string log);

            // The second run finds carol's one message already in the archive, so the count stays
            // at 1 instead of doubling.
            Assert.Contains("carol: 0 to be downloaded and 1 messages already backed up.", log);
            using (var archive = new SqliteDbFunctions(Path.Combine(_root, "messagesdb.db3")))
            {
                Assert.Equal(1, archive.GetMessageCount());
            }
        }
    }
}
