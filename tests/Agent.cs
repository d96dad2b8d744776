using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One settings registry, stand-in state and running agent for all tests, laid out as the
    /// README's steps lay them out.
    /// </summary>
    public class Agent : IDisposable
    {
        /// <summary>
        /// Three folders up from the folder the test assembly runs from.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.."));
        public static readonly string Install = Path.Combine(Repo, "install/RM/SQL/");
        /// <summary>
        /// Each Agent gets its own folder, named from 8 hex characters of a new Guid. The trailing
        /// slash lets StandIn, Data and the paths below be built by appending names.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "rmsql-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8)) + "/";
        public readonly string Host = Dns.GetHostName().ToUpper();
        public string StandIn { get { return Root + "standin/"; } }
        public string Data { get { return Root + "Data/"; } }
        private Process _agent;

        public Agent()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Root + "registry");
            Environment.SetEnvironmentVariable("RMSQL_STANDIN", StandIn);
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            Environment.SetEnvironmentVariable("PATH", Repo + "/stubs/netbackup:" + Environment.GetEnvironmentVariable("PATH"));
            string key = Root + "registry/LocalMachine/software/zentetra/rm_sql/";
            Directory.CreateDirectory(key);
            int port = FreePort();
            // The placeholders become the install folder and the root, and every "9932" in the
            // template becomes the free port. That is the same port the wait loop below probes.
            File.WriteAllText(key + "values.xml", File.ReadAllText(Repo + "/rmsql/settings/values.xml")
                .Replace("@INSTALL@", Install).Replace("@STATE@", Root).Replace("9932", port.ToString()));
            Exec("/bin/sh", Repo + "/stubs/make-standin.sh " + StandIn);
            // Registers a TCP remoting channel in the test process itself, so tests can make
            // remoting calls directly as well as through rmsql.exe.
            ChannelServices.RegisterChannel(new TcpChannel(), false);
            new RM.Utils.LoggerNet().Initialize("rmsql");
            rmsql.Helper.RmsShared.ReadRegistryValues();
            // The agent's console goes to a file, as the README's start does.
            _agent = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec mono '" + Install + "RMSQLAgent.exe' > '" + Root + "agent.out' 2>&1\"") { UseShellExecute = false });
            // Up to 100 attempts, 100 ms apart, about ten seconds in all. The first connection
            // that succeeds ends the constructor.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("The agent did not start");
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick an unused loopback port, which is read back before the
            // listener is released.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static Process Start(string exe, string args, string folder = null)
        {
            // The executable path is quoted so that a path with spaces stays one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            info.WorkingDirectory = folder ?? Environment.CurrentDirectory;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // Input is redirected so Run can write to it and then close it, which gives the child
            // end-of-file.
            info.RedirectStandardInput = true;
            return Process.Start(info);
        }

        public static string Exec(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            Process p = Process.Start(info);
            // All output is read before waiting, so a child that fills the pipe cannot block
            // forever.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>Runs rmsql.exe with the arguments; returns its exit code and what it printed.</summary>
        public int Run(string args, out string output, string input = "")
        {
            Process p = Start(Install + "rmsql.exe", args, Root);
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            // Both pipes are drained asynchronously before waiting, so neither stream can fill up
            // and stall the child.
            System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync(), text = p.StandardOutput.ReadToEndAsync();
            // A run that hangs is ended after a minute.
            if (!p.WaitForExit(60000))
                p.Kill();
            // A second wait makes sure a killed process has really exited before ExitCode is read.
            p.WaitForExit();
            // Standard output comes first, then all of standard error; the two are not
            // interleaved.
            output = text.Result + err.Result;
            return p.ExitCode;
        }

        public string Run(string args)
        {
            string output;
            Run(args, out output);
            return output;
        }

        public void Dispose()
        {
            // Only the agent is stopped; the temporary root and its files remain.
            if (!_agent.HasExited)
                _agent.Kill();
        }
    }

    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<Agent> { }
}
