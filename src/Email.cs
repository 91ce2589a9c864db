/*
 * Collects the recipients, copied list, sender, subject, bodies and attachment path for one email,
 * then validates and queues it. SendEmail first runs VerifyEmail, which needs at least one
 * recipient, a subject and a plain body, and then joins both address lists with semicolons. It
 * calls the InsertEmailMessage procedure with a new id and the status "Queued".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

using LANSARA.Library.BizObjects;

namespace SelvoLix
{
    /// <summary>
    /// Builds one outgoing message and queues it in the LANSARALink database through
    /// InsertEmailMessage. It does not send the mail itself.
    /// </summary>
    public class Email
    {
        /// <summary>
        /// The list starts empty, and the setter replaces it wholesale, null included.
        /// </summary>
        private List<string> _recipientList = new List<string>();
        public List<string> RecipientList
        {
            get { return _recipientList; }
            set { _recipientList = value; }
        }
        private List<string> _copiedList = new List<string>();
        public List<string> CopiedList
        {
            get { return _copiedList; }
            set { _copiedList = value; }
        }
        private string _sender = "mailbox@outage-notify.example";
        public string Sender
        {
            get { return _sender; }
            set { _sender = value; }
        }
        private string _subject = string.Empty;
        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        private string _body = string.Empty;
        public string Body
        {
            get { return _body; }
            set { _body = value; }
        }
        private string _bodyHtml = string.Empty;
        public string BodyHtml
        {
            get { return _bodyHtml; }
            set { _bodyHtml = value; }
        }
        private string _attachmentPath = string.Empty;
        public string AttachmentPath
        {
            get { return _attachmentPath; }
            set { _attachmentPath = value; }
        }

        /// <summary>
        /// Returns an empty string when the message may be sent. Otherwise the problems are joined
        /// with " and ": no recipients with an empty subject gives "No Recipients listed and No
        /// subject given".
        /// </summary>
        public string VerifyEmail()
        {
            var rtn = string.Empty;
            if (_recipientList.Count <= 0)
            {
                rtn = "No Recipients listed";
            }
            else
            {
               // Only the recipients are checked. Copied addresses are passed through as given.
               if (! IsEmails(_recipientList))
               {
                   rtn += "Not all Recipients E-Mails are valid E-Mails Addresses";
               }
            }
            if (_subject.Length <= 0)
            {
                if (rtn.Length > 0)
                {
                    rtn += " and ";
                }
                rtn += "No subject given";
            }
            if (_body.Length <= 0)
            {
                if (rtn.Length > 0)
                {
                    rtn += " and ";
                }
                rtn += "No Body given";
            }
            return rtn;
        }

        /// <summary>
        /// Empty entries are skipped, so a list holding only empty strings passes. The loop stops
        /// at the first entry the pattern rejects.
        /// </summary>
        public static bool IsEmails(List<string> recipientList)
        {
            var rtn = true;
            foreach (var r in recipientList.Where(t => t.Length > 0))
            {
                // The local part allows letters, digits, underscore, hyphen and dot. The domain is
                // either dotted labels or a bracketed IPv4 prefix, followed by a 2 to 4 letter or
                // 1 to 3 digit final part, so a five-letter top-level label fails.
                var regex = new Regex(@"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
                if (!regex.IsMatch(r))
                {
                    rtn = false;
                    break;
                }
            }
            return rtn;
        }

        /// <summary>
        /// Returns false without touching the database when validation fails. Otherwise it returns
        /// whether the insert reported any affected rows.
        /// </summary>
        public bool SendEmail()
        {
            var recipient=string.Empty;
            var copied = string.Empty;
            if (VerifyEmail().Length <= 0)
            {
                // Entries are joined with ";" and empty entries are kept: ["x", ""] becomes "x;".
                foreach (var s in _recipientList)
                {
                    if (recipient.Length > 0)
                    {
                        recipient += ";";
                    }
                    recipient += s;
                }

                foreach (var s in _copiedList)
                {
                    if (copied.Length > 0)
                    {
                        copied += ";";
                    }
                    copied += s;
                }

                var insertSql = new SqlCommand
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "InsertEmailMessage"
                };
                // Each call creates a new message id, so calling SendEmail twice queues two
                // copies.
                var emailMsgId = Guid.NewGuid();
                insertSql.Parameters.AddWithValue("@EmailMsgId", emailMsgId);
                insertSql.Parameters.AddWithValue("@Recipient", recipient);
                insertSql.Parameters.AddWithValue("@Copied", copied);
                insertSql.Parameters.AddWithValue("@Sender", _sender);
                insertSql.Parameters.AddWithValue("@Subject", _subject);
                insertSql.Parameters.AddWithValue("@Body", _body);
                insertSql.Parameters.AddWithValue("@BodyHtml", _bodyHtml);
                insertSql.Parameters.AddWithValue("@SubmittedDate", DateTime.Now);
                insertSql.Parameters.AddWithValue("@Status", "Queued");
                insertSql.Parameters.AddWithValue("@Attachment", _attachmentPath);
                int numRows;
                // The insert goes through the named "LANSARALink" connection rather than the
                // default one.
                using (var da = new DataAccess("LANSARALink"))
                {
                    numRows = da.runNonQuery(insertSql);
                }

                return numRows > 0;
            }
            return false;
        }
    }
}
