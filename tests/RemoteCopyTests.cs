/*
 * Remote copy tests that edit inserv.xml under _agent.StandIn to put the base volumes into a
 * group. They then run remoterun both as a command and through RCObject.backExecute. Group returns
 * without change once a group exists, so each test that needs the group can call it first. The
 * remoterun test also checks that the rc registry folder is empty after both successful and failed
 * runs.
 */
using System.IO;
using rmsql.Helper;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    [Collection("agent")]
    public class RemoteCopyTests
    {
        private readonly Agent _agent;
        public RemoteCopyTests(Agent agent) { _agent = agent; }

        private string Inserv { get { return _agent.StandIn + "inserv/inserv.xml"; } }

        /// <summary>Puts both base volumes in the remote-copy group RCG with this host as target.</summary>
        private void Group()
        {
            // Returns early when any RcGroup element exists, so repeated calls leave a single
            // group.
            System.Xml.XmlDocument state = new System.Xml.XmlDocument();
            state.Load(Inserv);
            if (state.SelectSingleNode("//RcGroup") != null)
                return;
            // Every VV whose Type is base joins RCG. The group element names this host as target
            // and is marked synced.
            foreach (System.Xml.XmlElement vv in state.SelectNodes("//VV[@Type='base']"))
                vv.SetAttribute("RcGroup", "RCG");
            System.Xml.XmlElement group = (System.Xml.XmlElement)state.DocumentElement.AppendChild(state.CreateElement("RcGroup"));
            group.SetAttribute("Name", "RCG");
            group.SetAttribute("Target", _agent.Host);
            group.SetAttribute("Synced", "true");
            state.Save(Inserv);
        }

        /// <summary>
        /// The rc registry keys, kept as folders under _agent.Root. The remoterun test expects no
        /// subfolders here after each run.
        /// </summary>
        private string RcKeys { get { return _agent.Root + "registry/LocalMachine/software/zentetra/rm_sql/rc/"; } }

        [Fact]
        public void RemoterunSnapshotsTheGroup()
        {
            Group();
            // A mark that an earlier run left behind, with its timestamp key.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RmsShared.RegProdKey + @"\RC\" + _agent.Host + @"_(LOCAL)_DB1\010126093000").Close();
            string output;
            // Only VV_SQL1 is passed with -rcvv, yet both volumes of its group get read-only
            // snapshots. Each snapshot is named with the -t timestamp and carries -exp 24 as its
            // Expiration.
            Assert.Equal(0, _agent.Run("remoterun -s " + _agent.Host + " -ps " + _agent.Host + " -rcvv VV_SQL1 -t 010126093015 -w 1 -d db1 -exp 24", out output));
            string state = File.ReadAllText(Inserv);
            Assert.Contains("Name=\"rc1_ro_010126093015\" Type=\"ro\" Parent=\"VV_SQL1\" Expiration=\"24\"", state);
            Assert.Contains("Name=\"rc2_ro_010126093015\" Type=\"ro\" Parent=\"VV_SQL2\" Expiration=\"24\"", state);
            Assert.Contains("010126093015", _agent.Run("display -s " + _agent.Host + " -d db1"));
            Assert.Empty(Directory.GetDirectories(RcKeys));

            // An unknown volume fails, is named in the output, and leaves no rc keys behind.
            Assert.NotEqual(0, _agent.Run("remoterun -s " + _agent.Host + " -ps " + _agent.Host + " -rcvv NOSUCHVV -t 010126093016 -w 1 -d db1", out output));
            Assert.Contains("NOSUCHVV", output);
            Assert.Empty(Directory.GetDirectories(RcKeys));

            // A volume whose group the array no longer has.
            File.WriteAllText(Inserv, File.ReadAllText(Inserv).Replace("</InServ>", "<VV Id=\"90\" Name=\"VV_LOST\" Type=\"base\" RcGroup=\"LOST\" /></InServ>"));
            // VV_LOST names group LOST, which has no RcGroup element, so reading the group's
            // volumes fails with exit code 1.
            Assert.Equal(1, _agent.Run("remoterun -s " + _agent.Host + " -ps " + _agent.Host + " -rcvv VV_LOST -t 010126093017 -w 1 -d db1", out output));
            Assert.Contains("Failed to get the volumes of Remote Copy group [LOST]", output);
            Assert.Empty(Directory.GetDirectories(RcKeys));
        }

        [Fact]
        public void CreateRcStopsAtTheRemoteCopyLicence()
        {
            string output;
            Assert.Equal(1, _agent.Run("create -s " + _agent.Host + " -d db1 -rc " + _agent.Host, out output));
            Assert.Contains("You don't have a valid license for Remote Copy", output);
        }

        [Fact]
        public void SecondaryRunsRemoterunAsItsOwnProcess()
        {
            Group();
            RCObject rco = null;
            RmsShared.CreateRCObject(_agent.Host, ref rco);
            // backExecute runs rmsql.exe with these arguments and returns 0; the new VV_SQL2
            // snapshot in inserv.xml shows the run took place.
            Assert.Equal(0, rco.backExecute("rmsql.exe", "remoterun -s " + _agent.Host + " -ps " + _agent.Host + " -rcvv VV_SQL2 -t 010126093020 -w 1 -i INST1 -d hr", true));
            Assert.Contains("rc2_ro_010126093020", File.ReadAllText(Inserv));
            // Syncing group RCG for this host returns 0 once Group has created it.
            Assert.Equal(0u, RM.InFormCLI.InFormCliNet.SyncRcopy("RCG", new System.Collections.ArrayList(), new System.Collections.ArrayList(), _agent.Host));
        }
    }
}
