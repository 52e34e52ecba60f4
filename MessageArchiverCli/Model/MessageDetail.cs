/*
 * Plain data holder for one message's recipient, sender, subject, flags, arrival time and
 * identifiers. Its settable properties do no validation. ToString gives a one-line summary that
 * names only the recipient alias, the sender address and the subject.
 */
using System;

namespace MessageArchiverCli.Model
{
    internal class MessageDetail
    {
        internal string RecipientAlias { get; set; }
        internal string RecipientObjectId { get; set; }
        internal string SenderSmtpAddress { get; set; }
        internal string MessageObjectId { get; set; }
        internal string Subject { get; set; }
        internal int AttachmentCount { get; set; }
        internal DateTime ArrivalTime { get; set; }
        internal bool Private { get; set; }
        internal bool Read { get; set; }
        internal bool Urgent { get; set; }
        internal bool Secure { get; set; }
        internal string CallerAni { get; set; }
        internal string Rfc822MessageId { get; set; }
        /// <summary>
        /// The subject sits in square brackets so that an empty subject, or one with leading or
        /// trailing spaces, stays visible in log text.
        /// </summary>
        public override string ToString()
        {
            return
                $"Message details: Recipient Alias={RecipientAlias}, Sender Address={SenderSmtpAddress}, Subject=[{Subject}]";
        }
    }
}
