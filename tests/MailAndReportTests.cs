/*
 * SmtpListener accepts SMTP connections on a free loopback port on a background thread and stores
 * each DATA body in Messages. The mail tests inspect Messages after running commands. Settings
 * writes the per-instance SMTP XML file that points the agent at that port. The report test checks
 * the archive's listing through tar.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A one-connection-at-a-time SMTP listener on 127.0.0.1 that keeps the messages it receives.
    /// </summary>
    public class SmtpListener
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back once Start has run.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Filled from the serve thread under a lock on the list itself.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public SmtpListener()
        {
            _listener.Start();
            // Runs as a background thread, so its endless loop does not keep the test process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            // Handles one client at a time: the next AcceptTcpClient waits until the current
            // client sends QUIT or closes.
            while (true)
            {
                using (TcpClient client = _listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    // SMTP clients wait for this 220 greeting before sending any command.
                    writer.WriteLine("220 localhost SMTP");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Only the first word of a line decides the reply. Every verb other than
                        // DATA and QUIT gets a 250, and EHLO is answered by a single 250 localhost
                        // line.
                        string verb = line.Split(' ')[0].ToUpper();
                        if (verb == "DATA")
                        {
                            writer.WriteLine("354 go ahead");
                            string message = "";
                            // Collects lines up to the lone dot that ends the message, joined with
                            // \n.
                            while ((line = reader.ReadLine()) != null && line != ".")
                                message += line + "\n";
                            lock (Messages) Messages.Add(message);
                            writer.WriteLine("250 queued");
                        }
                        else if (verb == "QUIT")
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else
                        {
                            writer.WriteLine(verb == "EHLO" ? "250 localhost" : "250 ok");
                        }
                    }
                }
            }
        }
    }

    [Collection("agent")]
    public class MailAndReportTests
    {
        private readonly Agent _agent;
        public MailAndReportTests(Agent agent) { _agent = agent; }

        private void Settings(string instance, int port)
        {
            // The file name joins host, instance and SMTP with underscores and sits in the host's
            // folder under _agent.Data, which callers create first.
            File.WriteAllText(_agent.Data + _agent.Host + "/" + _agent.Host + "_" + instance + "_SMTP.xml",
                "<SMTP><Host>127.0.0.1</Host><Port>" + port + "</Port><From>rmsql@example.com</From><To>dba@example.com</To><Notify>true</Notify></SMTP>");
        }

        [Fact]
        public void MailSendsTheTestMessage()
        {
            string output;
            // Without this settings file the mail command exits with 1.
            Assert.Equal(1, _agent.Run("mail -s " + _agent.Host + " -i NOSMTP", out output));
            Assert.Contains("ERROR: Configuration file doesnt exist", output);
            SmtpListener smtp = new SmtpListener();
            Directory.CreateDirectory(_agent.Data + _agent.Host);
            Settings("MAILTEST", smtp.Port);
            Assert.Equal(0, _agent.Run("mail -s " + _agent.Host + " -i MAILTEST", out output));
            Assert.Contains("Mail command successfully send an SMTP message", output);
            // The body is added under the lock before 250 queued is sent, so it is already stored
            // once the command has returned.
            Assert.Contains("Subject: RMSQL Mail Notification", smtp.Messages[0]);
        }

        [Fact]
        public void FailedCreateIsMailedUnlessNoemail()
        {
            SmtpListener smtp = new SmtpListener();
            Directory.CreateDirectory(_agent.Data + _agent.Host);
            Settings("INST2", smtp.Port);
            // The failed create is mailed once. With -noemail the second failure adds no message,
            // so the count stays at one.
            _agent.Run("create -s " + _agent.Host + " -i INST2 -d db1");
            Assert.Single(smtp.Messages);
            Assert.Contains("create FAILED", smtp.Messages[0]);
            _agent.Run("create -s " + _agent.Host + " -i INST2 -d db1 -noemail");
            Assert.Single(smtp.Messages);
        }

        [Fact]
        public void ReportFetchesTheArchive()
        {
            VirtualCopyTests.Create(_agent, "db1");
            // On Mono a drive letter path is a folder below the working folder.
            Directory.CreateDirectory(_agent.Root + "c:/MyReport");
            string output;
            // The output folder is a full drive-letter path, and the single archive is written
            // into the folder made above.
            Assert.Equal(0, _agent.Run("report -s " + _agent.Host + " -output 'c:\\MyReport'", out output));
            string[] archives = Directory.GetFiles(_agent.Root + "c:/MyReport");
            Assert.Single(archives);
            // tar tzf lists the archive, so the check shows a gzip-compressed tar holding the log
            // and the repository XML.
            string content = Agent.Exec("tar", "tzf " + archives[0]);
            Assert.Contains("Log/rmsql_1.log", content);
            Assert.Contains("_RCSQLServerRepository.xml", content);
            // A relative output folder is refused with exit code 1.
            Assert.Equal(1, _agent.Run("report -s " + _agent.Host + " -output reports", out output));
            Assert.Contains("Full path is required", output);
        }
    }
}
