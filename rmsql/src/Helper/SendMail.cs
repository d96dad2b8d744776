/*
 * Sends mail notices using SMTP settings stored per server and instance. The constructor only
 * builds the settings file path. Load reads the host, port, sender, recipients and Notify flag
 * into the instance, so it must succeed before Send is called. SendMail4Config ties these steps
 * together for a finished command. Load and Send both log their failures and return false instead
 * of throwing.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Xml;
using vcdbaPSlib;

namespace rmsql.Helper
{
    /// <summary>
    /// E-mail settings of one server and instance, kept in
    /// DataFilePath\SERVER\SERVER_INSTANCE_SMTP.xml:
    /// &lt;SMTP&gt;&lt;Host/&gt;&lt;Port/&gt;&lt;From/&gt;&lt;To/&gt;&lt;Notify&gt;true&lt;/Notify&gt;&lt;/SMTP&gt;
    /// (To may list several addresses separated by commas).
    /// </summary>
    class SendMail
    {
        private readonly string _file;
        private string _host, _from, _to;
        /// <summary>
        /// 25 stays in effect when the settings have no Port element.
        /// </summary>
        private int _port = 25;

        public bool Notify { get; private set; }

        public SendMail(string dataPath, string server, string instance)
        {
            // Example: server sql1 with instance "" or null gives dataPath +
            // "SQL1\SQL1_(LOCAL)_SMTP.xml".
            string inst = String.IsNullOrEmpty(instance) ? "(local)" : instance;
            _file = dataPath + server.ToUpper() + "\\" + server.ToUpper() + "_" + inst.ToUpper() + "_SMTP.xml";
        }

        public bool Load()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(_file);
                XmlElement smtp = doc.DocumentElement;
                // A missing Host, From or To element makes the indexer return null; the resulting
                // exception is caught below and Load returns false.
                _host = smtp["Host"].InnerText;
                if (smtp["Port"] != null)
                    _port = int.Parse(smtp["Port"].InnerText);
                _from = smtp["From"].InnerText;
                _to = smtp["To"].InnerText;
                // Notify is true only when the element's trimmed text is "true" in any case; a
                // missing element leaves it false.
                Notify = smtp["Notify"] != null && smtp["Notify"].InnerText.Trim().ToLower() == "true";
                return true;
            }
            catch (Exception e)
            {
                Logger.Write(RmsShared.log, "SMTP configuration " + _file + " can not be read: " + e.Message);
                return false;
            }
        }

        public bool Send(string subject, string body)
        {
            try
            {
                // The To string may hold several addresses separated by commas, and the message
                // sends to each of them.
                using (MailMessage message = new MailMessage(_from, _to, subject, body))
                using (SmtpClient client = new SmtpClient(_host, _port))
                {
                    client.Send(message);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Write(RmsShared.log, "Send mail failed: " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Mails the operation, its result and the logged messages when the server's settings
        /// exist and notification is on.
        /// </summary>
        public static void SendMail4Config(string server, string instance, string operation, uint result, string arguments)
        {
            // "(local)" is turned into "" here, and the constructor maps "" back to "(local)", so
            // both spellings find the same file.
            SendMail mail = new SendMail(RmsShared.DataFilePath, server, instance == "(local)" ? "" : instance);
            if (!mail.Load() || !mail.Notify)
                return;
            // Example: result 5 gives "FAILED with code 5" in both the subject and the body.
            string status = result == 0 ? "succeeded" : "FAILED with code " + result;
            mail.Send("RMSQL " + operation + " " + status + " on " + server,
                "Command: rmsql " + arguments + "\nResult: " + status + "\n\n" + Logger.LogMessages);
        }
    }
}
