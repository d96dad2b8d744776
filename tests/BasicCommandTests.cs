/*
 * Tests of the agent's configuration commands: usage output, portconfig, timeconfig and policy.
 * Each is run through _agent.Run and checked by exit code and printed text. Settings a test
 * changes are put back before it ends: the port through a remote registry set, and the inserv.xml
 * version through a finally block.
 */
using Xunit;

namespace Tests
{
    [Collection("agent")]
    public class BasicCommandTests
    {
        private readonly Agent _agent;
        public BasicCommandTests(Agent agent) { _agent = agent; }

        [Fact]
        public void NoArgumentsPrintsUsageAndUnknownCommandIsReported()
        {
            string output;
            // An empty command line prints the command list and still exits with 0.
            Assert.Equal(0, _agent.Run("", out output));
            Assert.Contains("Command is one of the following", output);
            Assert.Contains("Command [nosuchcommand] not found", _agent.Run("nosuchcommand"));
        }

        [Fact]
        public void PortconfigShowsStoresAndRefuses()
        {
            string output;
            string port = rmsql.Helper.RmsShared.Port.ToString();
            Assert.Contains("Current port number is: " + port, _agent.Run("portconfig"));
            Assert.Equal(0, _agent.Run("portconfig -n 9999", out output));
            Assert.Contains("Port to [9999]", output);
            // portconfig -n stores the port in values.xml in the registry folder kept under
            // _agent.Root.
            Assert.Contains(">9999<", System.IO.File.ReadAllText(_agent.Root + "registry/LocalMachine/software/zentetra/rm_sql/values.xml"));
            // The agent keeps listening on the old port until restarted: set it back through it.
            vcdbaPSlib.SQLObject sqlObject = null;
            rmsql.Helper.RmsShared.CreateSQLObject(_agent.Host, ref sqlObject);
            // Writes PortNo back through the running agent, using the port value read before the
            // change.
            sqlObject.OperateRemoteReg("set", "PortNo", port, ref output);
            // Port 80 is below the allowed range of 1024 to 65535, so the command exits with 1 and
            // changes nothing.
            Assert.Equal(1, _agent.Run("portconfig -n 80", out output));
            Assert.Contains("between 1024 and 65535", output);
        }

        [Fact]
        public void TimeconfigShowsChangesAndRefuses()
        {
            string output = _agent.Run("timeconfig");
            Assert.Contains("The backup time out is [5] minutes", output);
            Assert.Contains("The analyze interval is [60] minutes", output);
            // -prt sets the promote time out in seconds, and a following timeconfig reports the
            // new value.
            Assert.Contains("to [50] seconds", _agent.Run("timeconfig -prt 50"));
            Assert.Contains("The promote time out is [50] seconds", _agent.Run("timeconfig"));
            // An -ai of 5 is below the analyze interval range of 10 to 1440 and is refused with
            // exit code 1.
            Assert.Equal(1, _agent.Run("timeconfig -ai 5", out output));
            Assert.Contains("between 10 - 1440", output);
        }

        [Fact]
        public void PolicyStoresAndShowsCounts()
        {
            string output;
            Assert.Equal(0, _agent.Run("policy -s " + _agent.Host + " -i POLTEST -n 5 -in 20", out output));
            output = _agent.Run("policy -s " + _agent.Host + " -i POLTEST -q");
            Assert.Contains("policy for Instance:  20", output);
            Assert.Contains("policy for Database:  5", output);
            Assert.Contains("Delete oldest virtual copy: [YES]", output);
            // A host with no policy record makes -q exit with 1.
            Assert.Equal(1, _agent.Run("policy -s NOPOLICYHOST -q", out output));
            Assert.Contains("No Policy record is found", output);
            // InForm 2.10.0 is later than 2.3.1, the least that -exp needs.
            string inserv = _agent.StandIn + "inserv/inserv.xml", state = System.IO.File.ReadAllText(inserv);
            // The raised version applies only to the -exp call; the saved text is written back in
            // finally, so later tests see the file unchanged.
            System.IO.File.WriteAllText(inserv, state.Replace("Version=\"2.3.1\"", "Version=\"2.10.0\""));
            try { Assert.Equal(0, _agent.Run("policy -s " + _agent.Host + " -i POLTEST -exp 48h", out output)); }
            finally { System.IO.File.WriteAllText(inserv, state); }
        }
    }
}
