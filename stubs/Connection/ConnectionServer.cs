// Stand-in for the maker's Connection server library (Calranex.Unity.Connection), which can't be
// had: a client of the database face of the stand-in server in stubs/connection-server. Requests
// and answers are lines of tab separated fields; an answer ends with a line OK or ERR <reason>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using IBM.Data.Informix;

namespace Calranex.Unity.Connection
{
    public class ConnectionServer
    {
        private readonly object _requestLock = new object();
        private TcpClient _client;
        private StreamReader _reader;
        private StreamWriter _writer;

        public ConnectionServer()
        {
            DatabaseFunctions = new DatabaseFunctions(this);
        }

        /// <summary>The stand-in shows no popups; the flag is only kept.</summary>
        public bool ShowPopups { get; set; }

        public string ServerName { get; private set; }

        public string LoginName { get; private set; }

        public string LoginPw { get; private set; }

        public DatabaseFunctions DatabaseFunctions { get; }

        /// <summary>
        /// Connects to the database port of the server and logs in; false on wrong credentials or
        /// no answer. The database, instance and driver names and the protocol aren't needed by
        /// the stand-in.
        /// </summary>
        public bool LoginDatabaseBlocking(string pLoginName, string pLoginPw, string pServerName, string pDatabaseName,
            string pInstanceName, string pDriverName, string pProtocol, int pPort)
        {
            _client?.Close();
            try
            {
                _client = new TcpClient();
                if (!_client.ConnectAsync(pServerName, pPort).Wait(TimeSpan.FromSeconds(10)))
                {
                    _client.Close();
                    return false;
                }
                var stream = _client.GetStream();
                _reader = new StreamReader(stream, Encoding.UTF8);
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                Request("LOGIN", pLoginName, pLoginPw);
            }
            catch (Exception)
            {
                _client.Close();
                return false;
            }
            ServerName = pServerName;
            LoginName = pLoginName;
            LoginPw = pLoginPw;
            return true;
        }

        public bool ChangeActiveDatabase(string pDatabaseName)
        {
            try
            {
                Request("USE", pDatabaseName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override string ToString()
        {
            return $"{ServerName} [{LoginName}]";
        }

        /// <summary>Sends one request and gives the lines of its answer, each split into fields.</summary>
        internal List<string[]> Request(params string[] pFields)
        {
            lock (_requestLock)
            {
                _writer.WriteLine(string.Join("\t", pFields.Select(Escape)));
                var lines = new List<string[]>();
                while (true)
                {
                    string line = _reader.ReadLine() ?? throw new IOException("Connection server closed the connection");
                    string[] fields = line.Split('\t').Select(Unescape).ToArray();
                    if (fields[0] == "OK") return lines;
                    if (fields[0] == "ERR") throw new InvalidOperationException(fields.ElementAtOrDefault(1));
                    lines.Add(fields);
                }
            }
        }

        private static string Escape(string pValue)
        {
            return pValue == null ? "\\N" : pValue.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Unescape(string pValue)
        {
            if (pValue == "\\N") return null;
            var text = new StringBuilder();
            for (int i = 0; i < pValue.Length; i++)
            {
                char c = pValue[i];
                if (c == '\\' && i + 1 < pValue.Length)
                {
                    c = pValue[++i];
                    c = c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
                }
                text.Append(c);
            }
            return text.ToString();
        }
    }

    public class DatabaseFunctions
    {
        private readonly ConnectionServer _server;

        internal DatabaseFunctions(ConnectionServer pServer)
        {
            _server = pServer;
        }

        /// <summary>The database names of the server's mailstores.</summary>
        public List<string> GetMailstoresList()
        {
            var names = new List<string>();
            if (FillDataReader("select databasename from unitydirdb:vw_mailboxstoremap order by databasename", out var reader))
            {
                while (reader.Read()) names.Add(reader[0].ToString());
            }
            return names;
        }

        /// <summary>
        /// Runs the query on the active database, the values bound to its ? marks in order; on
        /// failure the reader is null and, if asked, the error is written to the console.
        /// </summary>
        public bool FillDataReader(string pQuery, out IfxDataReader pReader, bool pLogErrors = true, params object[] pParameters)
        {
            try
            {
                var fields = new List<string> { "QUERY", pQuery };
                fields.AddRange(pParameters.Select(p => p?.ToString()));
                var lines = _server.Request(fields.ToArray());
                pReader = new IfxDataReader(lines[0].Skip(1).ToArray(),
                    lines.Skip(1).Select(l => l.Skip(1).Select(v => v ?? (object)DBNull.Value).ToArray()).ToList());
                return true;
            }
            catch (Exception e)
            {
                if (pLogErrors) Console.WriteLine("(error) query failed: " + pQuery + ": " + e.Message);
                pReader = null;
                return false;
            }
        }

        /// <summary>The first column of the query's first row, or the default when there is none.</summary>
        public string GetSingleValueFromQuery(string pQuery, bool pLogErrors, string pDefaultValue, params object[] pParameters)
        {
            if (!FillDataReader(pQuery, out var reader, pLogErrors, pParameters) || !reader.Read())
            {
                return pDefaultValue;
            }
            return reader[0].ToString();
        }
    }
}
