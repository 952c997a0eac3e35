// Stand-in for the S22.Imap library, which no registry here serves: the types that the program
// uses beside ImapClient, with only the members that it calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using MailKit;
using MailKit.Search;
using MimeKit.Utils;

namespace S22.Imap
{
    public enum AuthMethod { Login }

    public enum MessageFlag { Seen, Answered, Flagged, Deleted, Draft, Recent }

    public enum ContentType { Text, Image, Audio, Video, Application, Multipart, Message, Other }

    public enum ContentDispositionType { Unknown, Inline, Attachment }

    public delegate bool ExaminePartDelegate(Bodypart part);

    /// <summary>
    /// Thrown by Login when the server refuses the user name or password.
    /// </summary>
    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException(string message, Exception inner) : base(message, inner) { }
    }

    public class IdleMessageEventArgs : EventArgs { }

    public class IdleErrorEventArgs : EventArgs { }

    public class ContentDisposition
    {
        public ContentDispositionType Type { get; set; }
        public string Filename { get; set; }
    }

    /// <summary>
    /// One leaf part of a message's body structure, handed to the GetMessage callback before its
    /// content is downloaded.
    /// </summary>
    public class Bodypart
    {
        public ContentType Type { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
        public ContentDisposition Disposition { get; set; }
        public long Size { get; set; }
    }

    public class SearchCondition
    {
        internal SearchQuery Query { get; private set; }

        SearchCondition(SearchQuery query)
        {
            Query = query;
        }

        public static SearchCondition SentSince(DateTime date)
        {
            return new SearchCondition(SearchQuery.SentSince(date));
        }

        public static SearchCondition Undeleted()
        {
            return new SearchCondition(SearchQuery.NotDeleted);
        }

        public static SearchCondition UID(params uint[] uids)
        {
            return new SearchCondition(SearchQuery.Uids(new UniqueIdSet(uids.Select(n => new UniqueId(n)))));
        }

        public SearchCondition And(SearchCondition other)
        {
            return new SearchCondition(Query.And(other.Query));
        }
    }

    public static class MailMessageExtensions
    {
        /// <summary>
        /// The message's Date header, which GetMessage copies into the headers, in local time.
        /// </summary>
        public static DateTime? Date(this MailMessage message)
        {
            DateTimeOffset date;
            var header = message.Headers["Date"];
            if (header != null && DateUtils.TryParse(header, out date))
            {
                return date.LocalDateTime;
            }
            return null;
        }
    }
}
