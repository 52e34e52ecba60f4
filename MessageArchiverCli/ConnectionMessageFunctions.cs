/*
 * Archives voice messages from a Connection server. The caller queues message references, then a
 * background thread dequeues each one and fetches it, over IMAP or, when GlobalItems.UseCUMI is
 * set, over the CUMI REST API. Each message is written as an .eml file and its details are
 * recorded in the SQLite archive. The constructor only checks that the chosen transport works;
 * downloads later open IMAP sessions per alias or reuse the one HttpClient. Progress goes out
 * through MessageProcessedEvent after each message, and FinishedProcessingMessages turns true once
 * the queue is drained.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Calranex.Unity.Connection;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MessageArchiverCli.Lib;
using MessageArchiverCli.Model;
using MimeKit;
using MimeKit.Cryptography;

namespace MessageArchiverCli
{
    /// <summary>
    /// Downloads the queued messages from the Connection server on a background thread, over IMAP
    /// or, when GlobalItems.UseCUMI is set, over CUMI (HTTPS REST); writes each as an .eml file under
    /// GlobalItems.MessageFolderRoot and records it in the SQLite archive.
    /// </summary>
    public class ConnectionMessageFunctions
    {
        /// <summary>
        /// Plain IMAP port; ConnectImap upgrades the session with STARTTLS when the server offers
        /// it.
        /// </summary>
        private const int ImapPort = 143;

        private const int CumiPort = 443;

        /// <summary>
        /// The event is raised on the worker thread, not the caller's, so handlers run concurrently
        /// with the main thread.
        /// </summary>
        public delegate void MessageProcessedEventHandler(ConnectionMessageFunctions pFunctions, MessageArgs pMessageArgs);

        public event MessageProcessedEventHandler MessageProcessedEvent;

        /// <summary>
        /// MessagesProcessed counts up from 1; TotalMessages is the queue length when the worker
        /// started.
        /// </summary>
        public class MessageArgs : EventArgs
        {
            public int MessagesProcessed { get; set; }
            public int TotalMessages { get; set; }
        }

        /// <summary>
        /// Uid addresses the message over IMAP and MessageObjectId over CUMI. CreationTime and
        /// MessageObjectId together form the saved file's name.
        /// </summary>
        private class QueuedMessage
        {
            internal string Alias;
            internal string Uid;
            internal string MessageObjectId;
            internal DateTime CreationTime;
        }

        private readonly ConnectionServer _server;
        private readonly SqliteDbFunctions _dbFunctions;
        /// <summary>
        /// Shared by the producer (AddMessageToDownload) and the worker thread. Every access takes
        /// a lock on the queue itself.
        /// </summary>
        private readonly Queue<QueuedMessage> _queue = new Queue<QueuedMessage>();
        /// <summary>
        /// Created only in CUMI mode; it stays null when IMAP is used.
        /// </summary>
        private readonly HttpClient _cumi;
        /// <summary>
        /// Caches the last alias looked up and its user object id, so consecutive messages for one
        /// alias query the database once.
        /// </summary>
        private string _cumiAlias;
        private string _cumiUserObjectId;

        /// <summary>
        /// Set false by StartProcessingMessages and true when the worker exits. Program polls it to
        /// know when downloading has ended.
        /// </summary>
        public bool FinishedProcessingMessages { get; private set; }

        /// <summary>
        /// Running total of saved .eml sizes in kilobytes; only the worker thread adds to it.
        /// </summary>
        public double KbDownloaded { get; private set; }

        /// <summary>
        /// Attaches to the server over IMAP, or CUMI when GlobalItems.UseCUMI is set; throws when it can't.
        /// Connection servers commonly have self-signed certificates, so any certificate is accepted.
        /// </summary>
        public ConnectionMessageFunctions(ConnectionServer pServer, SqliteDbFunctions pDbFunctions)
        {
            _server = pServer;
            _dbFunctions = pDbFunctions;
            if (GlobalItems.UseCUMI)
            {
                var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
                _cumi = new HttpClient(handler) { BaseAddress = new Uri($"https://{pServer.ServerName}:{CumiPort}/vmrest/") };
                // Basic authentication with the admin login is sent on every request this client
                // makes.
                _cumi.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(pServer.LoginName + ":" + pServer.LoginPw)));
                // Blocks on the call. A non-success status makes EnsureSuccessStatusCode throw,
                // which fails the constructor.
                _cumi.GetAsync("version").Result.EnsureSuccessStatusCode();
            }
            else
            {
                // Logs in as the admin with no proxy alias, then disconnects. The per-user
                // sessions are opened later by the worker.
                using (var imap = ConnectImap(null))
                {
                    imap.Disconnect(true);
                }
            }
        }

        /// <summary>
        /// Queue each alias's messages together, because the worker reconnects or re-looks-up the
        /// user whenever the alias changes between consecutive messages.
        /// </summary>
        public void AddMessageToDownload(string pAlias, string pUid, string pMessageObjectId, DateTime pCreationTime, string pMailstoreName)
        {
            lock (_queue)
            {
                _queue.Enqueue(new QueuedMessage { Alias = pAlias, Uid = pUid, MessageObjectId = pMessageObjectId, CreationTime = pCreationTime });
            }
        }

        /// <summary>The number of messages still queued for download.</summary>
        public int MessagesLeftToProcess()
        {
            lock (_queue)
            {
                return _queue.Count;
            }
        }

        /// <summary>
        /// Starts one worker thread. As a background thread it won't keep the process alive, so the
        /// caller must wait on FinishedProcessingMessages.
        /// </summary>
        public void StartProcessingMessages()
        {
            FinishedProcessingMessages = false;
            new Thread(ProcessMessages) { IsBackground = true }.Start();
        }

        private void ProcessMessages()
        {
            // Fixed at the start; this is the total the progress events report.
            int total = MessagesLeftToProcess();
            int processed = 0;
            ImapClient imap = null;
            string imapAlias = null;
            // The count check and the Dequeue take the lock separately. Dequeue happens only here,
            // so the queue can't empty between them.
            while (MessagesLeftToProcess() > 0)
            {
                QueuedMessage message;
                lock (_queue)
                {
                    message = _queue.Dequeue();
                }
                try
                {
                    if (GlobalItems.UseCUMI)
                    {
                        SaveOverCumi(message);
                    }
                    else
                    {
                        // A new session is needed for each alias because each one is a proxy login
                        // as that user. imapAlias is cleared before connecting, so if connecting
                        // throws, the next message retries the connection even when it has the
                        // same alias.
                        if (imapAlias != message.Alias)
                        {
                            imap?.Dispose();
                            imapAlias = null;
                            imap = ConnectImap(message.Alias);
                            // Read-only access (EXAMINE), so fetching does not change the user's
                            // mailbox.
                            imap.Inbox.Open(FolderAccess.ReadOnly);
                            imapAlias = message.Alias;
                        }
                        SaveOverImap(imap.Inbox, message);
                    }
                }
                catch (Exception e)
                {
                    // One failed message is logged, which also raises Logging.ErrorCount. It is
                    // not requeued, and the loop moves on.
                    Logging.Error($"(error) Failed backing up message {message.MessageObjectId} for {message.Alias}:" + e);
                }
                // Counted even after a failure, so the progress bar still reaches the total.
                processed++;
                MessageProcessedEvent?.Invoke(this, new MessageArgs { MessagesProcessed = processed, TotalMessages = total });
            }
            imap?.Dispose();
            FinishedProcessingMessages = true;
        }

        /// <summary>
        /// Logs in with the admin credentials, acting as the alias when one is given (a proxy login).
        /// </summary>
        private ImapClient ConnectImap(string pAlias)
        {
            var imap = new ImapClient { ServerCertificateValidationCallback = (s, c, ch, e) => true };
            // StartTlsWhenAvailable falls back to an unencrypted session if the server doesn't
            // offer STARTTLS.
            imap.Connect(_server.ServerName, ImapPort, SecureSocketOptions.StartTlsWhenAvailable);
            // SASL PLAIN with an authorization id: the admin's credentials authenticate while the
            // session acts as the alias's mailbox. A null alias logs in as the admin itself.
            imap.Authenticate(new SaslMechanismPlain(new NetworkCredential(_server.LoginName, _server.LoginPw)) { AuthorizationId = pAlias });
            return imap;
        }

        private void SaveOverImap(IMailFolder pInbox, QueuedMessage pMessage)
        {
            // The UID arrives as database text; uint.Parse throws on a non-numeric value, and
            // ProcessMessages logs that.
            var uid = new UniqueId(uint.Parse(pMessage.Uid));
            MimeMessage mime = pInbox.GetMessage(uid);
            // Flags need a separate fetch because GetMessage returns only the content. A missing
            // flag set counts as none.
            MessageFlags flags = pInbox.Fetch(new[] { uid }, MessageSummaryItems.Flags).Single().Flags ?? MessageFlags.None;
            MessageDetails details = Describe(mime);
            details.Deleted = flags.HasFlag(MessageFlags.Deleted);
            details.Seen = flags.HasFlag(MessageFlags.Seen);
            Save(pMessage, mime, details);
        }

        /// <summary>
        /// Reads the message's details and its voice attachment and puts an .eml together from them.
        /// </summary>
        private void SaveOverCumi(QueuedMessage pMessage)
        {
            // The queue holds each alias's messages together, so the user is looked up once per alias.
            if (_cumiAlias != pMessage.Alias)
            {
                // Lowering both sides makes the alias match case-insensitive.
                _cumiUserObjectId = _server.DatabaseFunctions.GetSingleValueFromQuery(
                    "select objectid from unitydirdb:vw_subscriber where fn_tolower(alias) = ?", true, "", pMessage.Alias.ToLower());
                _cumiAlias = pMessage.Alias;
            }
            // The object ids are escaped because they become a path segment and a query value.
            // Both the message and its attachment are requested for the user found above.
            string messageUri = "messages/" + Uri.EscapeDataString(pMessage.MessageObjectId);
            string query = "?userobjectid=" + Uri.EscapeDataString(_cumiUserObjectId);
            // Blocking call; GetStringAsync throws on a non-success status. A missing element
            // makes the explicit int, DateTime or bool casts below throw, while the string casts
            // yield null.
            XElement xml = XElement.Parse(_cumi.GetStringAsync(messageUri + query).Result);
            var detail = new MessageDetail
            {
                RecipientAlias = pMessage.Alias,
                RecipientObjectId = _cumiUserObjectId,
                MessageObjectId = (string)xml.Element("MsgId"),
                SenderSmtpAddress = (string)xml.Element("SenderSmtpAddress"),
                Subject = (string)xml.Element("Subject"),
                AttachmentCount = (int)xml.Element("AttachmentCount"),
                ArrivalTime = (DateTime)xml.Element("ArrivalTime"),
                Private = (bool)xml.Element("Private"),
                Read = (bool)xml.Element("Read"),
                Urgent = (bool)xml.Element("Urgent"),
                Secure = (bool)xml.Element("Secure"),
                CallerAni = (string)xml.Element("CallerAni"),
                Rfc822MessageId = (string)xml.Element("Rfc822MessageId")
            };

            // The RFC 822 id comes wrapped in angle brackets, which MimeKit's MessageId takes
            // without them: <abc@host> becomes abc@host.
            var mime = new MimeMessage { Subject = detail.Subject, Date = detail.ArrivalTime, MessageId = detail.Rfc822MessageId.Trim('<', '>') };
            // Parse throws on an empty or malformed sender, which fails the whole message.
            mime.From.Add(MailboxAddress.Parse(detail.SenderSmtpAddress));
            mime.Importance = detail.Urgent ? MessageImportance.High : MessageImportance.Normal;
            if (detail.Private)
            {
                // Written as a header so Describe reads sensitivity the same way for both
                // transports.
                mime.Headers.Add("Sensitivity", "Private");
            }
            // The body is rebuilt: a text part carrying the subject, followed by the voice
            // attachment when there is one.
            var body = new Multipart("mixed") { new TextPart("plain") { Text = detail.Subject } };
            if (detail.AttachmentCount > 0)
            {
                // Only attachment index 0 is fetched, even when AttachmentCount is higher.
                HttpResponseMessage voice = _cumi.GetAsync(messageUri + "/attachments/0" + query).Result.EnsureSuccessStatusCode();
                // Splits the content type into type and subtype, e.g. audio/wav gives audio and
                // wav; the subtype also names the file VoiceMessage.wav.
                var mediaType = voice.Content.Headers.ContentType.MediaType.Split('/');
                body.Add(new MimePart(mediaType[0], mediaType[1])
                {
                    Content = new MimeContent(new MemoryStream(voice.Content.ReadAsByteArrayAsync().Result)),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = "VoiceMessage." + mediaType[1]
                });
            }
            mime.Body = body;

            // Describe fills the common fields from the rebuilt MIME. The CUMI values then replace
            // what the built message can't carry: read state, secure flag and caller number.
            MessageDetails details = Describe(mime);
            details.Seen = detail.Read;
            details.Secure = detail.Secure;
            details.CallerAni = detail.CallerAni;
            Save(pMessage, mime, details);
        }

        /// <summary>
        /// Builds the database record from MIME content alone, so both transports share it. Caller
        /// name and number come from the first From mailbox, with its local part taken as the
        /// number (5551234@host gives 5551234). Duration comes from the first audio part's
        /// Content-Duration header; it is 0 when there is no audio part or the header isn't a whole
        /// number. Secure is true when the body is S/MIME signed or PKCS#7.
        /// </summary>
        private static MessageDetails Describe(MimeMessage pMime)
        {
            MailboxAddress caller = pMime.From.Mailboxes.FirstOrDefault();
            MimeEntity voice = pMime.BodyParts.FirstOrDefault(p => p.ContentType.MediaType == "audio");
            return new MessageDetails
            {
                Subject = pMime.Subject,
                From = pMime.From.ToString(),
                To = pMime.To.ToString(),
                ArrivalTime = pMime.Date.LocalDateTime,
                Secure = pMime.Body is MultipartSigned || pMime.Body is ApplicationPkcs7Mime,
                CallerName = caller?.Name,
                CallerAni = caller?.LocalPart,
                Importance = pMime.Importance.ToString(),
                Priority = (int)pMime.Priority,
                Sensitivity = pMime.Headers["Sensitivity"],
                Duration = voice?.Headers["Content-Duration"].ToInt() ?? 0
            };
        }

        /// <summary>
        /// Writes the message where Program looks for it to skip a message already backed up, and records it.
        /// </summary>
        private void Save(QueuedMessage pMessage, MimeMessage pMime, MessageDetails pDetails)
        {
            // Folder and file name must match the pattern Program builds to detect existing
            // backups: the path-safe alias folder, then the creation time as yyMMdd_HH_mm_ss, an
            // underscore and the object id. Changing either side breaks the skip.
            string folder = Path.Combine(GlobalItems.MessageFolderRoot, pMessage.Alias.PathSafe());
            string fileName = Path.Combine(folder, $"{pMessage.CreationTime:yyMMdd_HH_mm_ss}_{pMessage.MessageObjectId}.eml");
            Directory.CreateDirectory(folder);
            pMime.WriteTo(fileName);
            // Measured from the written file, so it is the on-disk .eml size, not the server's
            // bytesize.
            pDetails.Bytes = new FileInfo(fileName).Length;
            pDetails.ToAlias = pMessage.Alias;
            pDetails.FileName = fileName;
            // The row is added only after the file was written and measured, so a failed write
            // leaves no record.
            _dbFunctions.AddNewMessage(pDetails);
            KbDownloaded += pDetails.Bytes / 1024.0;
        }
    }
}
