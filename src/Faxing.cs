/*
 * Sends a PDF as a fax by emailing a fixed gateway address with a text body that carries the fax
 * instructions. Callers fill the properties first; sendFaxing copies FilePath to a new uniquely
 * named file, looks up the utility's billing code in the database, and builds one recipient line
 * per non-blank fax number plus a closing options line. The body and the copied file then go to
 * Email as one message. It returns false when the copy fails or the list is empty, and otherwise
 * whatever SendEmail returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace SelvoLix
{
    public class Faxing
    {
        /// <summary>
        /// Used only to look up the billing code.
        /// </summary>
        private string _utilityId;
        private string _filePath;
        private List<string> _faxList;
        private string _recipientName;
        private string _recipientCompany;
        private string _subject;
        private string _senderName;
        private string _senderEmail;

        public string FilePath 
        { 
            get { return _filePath; }
            set { _filePath = value; }
        }
        public List<string> FaxList 
        {
            get 
            { return _faxList; }
            set 
            { _faxList = value; }
        }
        public string UtilityId
        {
            get { return _utilityId; }
            set { _utilityId = value; }
        }
        public string RecipientName
        {
            get { return _recipientName; }
            set { _recipientName = value; }
        }
        public string RecipientCompany
        {
            get { return _recipientCompany; }
            set { _recipientCompany = value; }
        }
        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }
        public string SenderName
        {
            get { return _senderName; }
            set { _senderName = value; }
        }
        public string SenderEmail
        {
            get { return _senderEmail; }
            set { _senderEmail = value; }
        }

        public Faxing()
        {
            
        }

        public bool sendFaxing()
        {
            string reportSendPrefix = "ReportSend_";
            // A relative name, so the copy lands in the process's current directory; the GUID
            // keeps concurrent sends from colliding.
            string fileName = reportSendPrefix + Guid.NewGuid() + ".pdf";
            // Runs before the copy and the list check, so a database error throws even where the
            // method would otherwise return false; an unknown id yields an empty code.
            string billingCode = Utility.GetAccountBillingCode(_utilityId);
            string faxNumbers = string.Empty;

            try
            {
                // Any copy error, such as a missing source file, gives false.
                File.Copy(_filePath, fileName);
            }
            catch 
            {
                return false; 
            }
            

            StringBuilder contents = new StringBuilder();
            
            // An empty or null list returns false and deletes the copy just made.
            if (_faxList == null || _faxList.Count == 0)
            {
                File.Delete(fileName);
                return false; 
            }
            // Commas become semicolons because each recipient line is comma-separated; "Smith, J"
            // becomes "Smith; J".
            _recipientName = (_recipientName ?? string.Empty).Replace(",", ";");
            _recipientCompany = (_recipientCompany ?? string.Empty).Replace(",", ";");
            foreach (string faxNumber in _faxList)
            {
                string fn = faxNumber.Trim();
                if (fn.Length > 0)
                {
                    // The billing code is appended straight onto the trimmed number: " 5551234 "
                    // with code "77" gives the line "::Ann,Acme,,,,555123477" for recipient Ann at
                    // Acme.
                    fn = fn + (billingCode ?? string.Empty);
                    contents.AppendLine(string.Format("::{0},{1},,,,{2}", 
                        _recipientName, _recipientCompany, fn));
                    if (faxNumbers.Length > 0)
                    {
                        faxNumbers += ";";
                    }
                    // Entries that are blank after trimming are skipped, and the rest are joined
                    // with semicolons for the subject.
                    faxNumbers += faxNumber; //We want it in it's original form;
                }
            }
            contents.Append(string.Format("::c=none,high,subject={0},from={1}", _subject, _senderName));

            if (!string.IsNullOrEmpty(billingCode))
            {
                contents.Append(string.Format(",b={0}", billingCode));
            }
            // The attachment is given by file name only, the same name attached to the message
            // below.
            contents.Append(string.Format(",a={0}", fileName));

            Email sendFax = new Email();
            sendFax.RecipientList = new List<string>() { "fax@faxmaker.com" };
            sendFax.Sender = _senderEmail;
            sendFax.Subject = "Fax to " + faxNumbers;
            sendFax.Body = contents.ToString();
            sendFax.AttachmentPath = fileName;

            return sendFax.SendEmail();
        }
        
    }

}
