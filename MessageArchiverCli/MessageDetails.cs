/*
 * Describes one message as a plain record of settable auto-properties with no validation, so each
 * value is whatever the caller assigns.
 */
using System;

namespace MessageArchiverCli
{
    public class MessageDetails
    {
        public bool Sel { get; set; }
        /// <summary>
        /// Defaults to DateTime.MinValue if never set, and no DateTimeKind is enforced here.
        /// </summary>
        public DateTime ArrivalTime { get; set; }
        public string Subject { get; set; }
        public bool Deleted { get; set; }
        public bool Seen { get; set; }
        public bool Secure { get; set; }
        public string ToAlias { get; set; }
        public string FileName { get; set; }
        public string CallerAni { get; set; }
        public string CallerName { get; set; }
        public string Importance { get; set; }
        public int Priority { get; set; }
        public string Sensitivity { get; set; }
        public long Bytes { get; set; }
        public int Duration { get; set; }
        public string From { get; set; }
        public string To { get; set; }
    }
}
