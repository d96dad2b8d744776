/*
 * Tests the virtual copy operations that the rmsql commands reach after their licence check, and
 * the commands that stop at that check, all against one shared Agent. Each test creates copies
 * through RmsShared.CreateVC. It then checks three things: the inserv.xml volume list, the
 * repository files under the agent's Data folder, and the text the agent's display and policy
 * commands print. The static helpers Create, SqlObject and Mount take any Agent, so each test
 * builds its own copies with fresh timestamps, and copies left by one test stay in place for the
 * next.
 */
using System.IO;
using rmsql.Helper;
using RM.Utils;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The virtual copy jobs stop at the licence check; these tests run the code that the
    /// commands call after it, and the commands that need no licence.
    /// </summary>
    [Collection("agent")]
    public class VirtualCopyTests
    {
        /// <summary>
        /// Shared by every test in the "agent" collection, so these tests run one after another and
        /// see each other's copies, volumes and repository records.
        /// </summary>
        private readonly Agent _agent;
        public VirtualCopyTests(Agent agent) { _agent = agent; }

        public static string Create(Agent agent, string database, string instance = "(local)")
        {
            // Timestamps count seconds: one copy a second.
            System.Threading.Thread.Sleep(1100);
            // Kept in a local so the lambda can pass it by ref; CreateVC fills it and the value is
            // still there after Console returns.
            string timestamp = "";
            // Console runs the action and returns what it printed (other tests read that text);
            // here the output is dropped and only the timestamp is kept.
            InServTests.Console(() => RmsShared.CreateVC(agent.Host, database, instance, agent.Host, agent.Host, false, false, 0, ref timestamp));
            return timestamp;
        }

        /// <summary>
        /// Builds a new SQLObject for the host on each call; RmsShared.CreateSQLObject hands it
        /// back through the ref argument.
        /// </summary>
        public static SQLObject SqlObject(Agent agent)
        {
            SQLObject sqlObject = null;
            RmsShared.CreateSQLObject(agent.Host, ref sqlObject);
            return sqlObject;
        }

        public static string Mount(Agent agent, string ts, string database)
        {
            // The mount point holds the timestamp, so each copy gets its own folder under the
            // agent's Root.
            string mountPoint = agent.Root + "mnt" + ts;
            bool mounted = false;
            InServTests.Console(() => RmsShared.Mount(SqlObject(agent), ts, agent.Host, agent.Host, mountPoint, database, "(local)", RmsShared.DataFilePath, ref mounted));
            Assert.True(mounted);
            return mountPoint;
        }

        /// <summary>
        /// Reads the file again on each access, so each assertion sees the volume list as it is at
        /// that moment.
        /// </summary>
        private string Inserv { get { return File.ReadAllText(_agent.StandIn + "inserv/inserv.xml"); } }

        [Fact]
        public void CreateMountUnmountRemove()
        {
            string ts = Create(_agent, "db1");
            // After creation, the volume list holds the read-only snapshot named with the
            // timestamp, and no read-write one for it.
            Assert.Contains("VV_SQL1_ro_" + ts, Inserv);
            Assert.DoesNotContain("VV_SQL1_rw_" + ts, Inserv);
            string reserve = _agent.Data + _agent.Host + "/XMLDoc/reserve/";
            Assert.True(File.Exists(reserve + ts + "_snapshotinfo.xml"));
            Assert.Contains(ts + " " + _agent.Host, _agent.Run("display -s " + _agent.Host + " -d db1"));

            string mountPoint = Mount(_agent, ts, "db1");
            // The mounted copy shows the database file under mountPoint/<volume>/MSSQL, and the
            // file still holds what db1 had when it was copied.
            Assert.StartsWith("rows of db1", File.ReadAllText(mountPoint + "/VV_SQL1/MSSQL/db1.mdf"));
            Assert.Contains("Mounted [" + mountPoint + "]", _agent.Run("display -s " + _agent.Host + " -t " + ts));
            bool mounted = false;
            // Mounting the copy again for another host fails while it is mounted here.
            Assert.Throws<RmException>(() => InServTests.Console(() => RmsShared.Mount(SqlObject(_agent), ts, _agent.Host, "OTHERHOST", "", "db1", "(local)", RmsShared.DataFilePath, ref mounted)));
            // Removing a mounted copy fails as well; the unmount must come first.
            Assert.Throws<RmException>(() => InServTests.Console(() => RmsShared.RemoveClean(ts, _agent.Host, "db1", "(local)")));

            // After the unmount the volume folder is gone, so RemoveClean can now delete the
            // snapshot, the reserve file and the listing.
            InServTests.Console(() => RmsShared.UnMount(SqlObject(_agent), ts, _agent.Host, _agent.Host, "db1", "(local)"));
            Assert.False(Directory.Exists(mountPoint + "/VV_SQL1"));
            InServTests.Console(() => RmsShared.RemoveClean(ts, _agent.Host, "db1", "(local)"));
            Assert.DoesNotContain(ts, Inserv);
            Assert.False(File.Exists(reserve + ts + "_snapshotinfo.xml"));
            Assert.DoesNotContain(ts, _agent.Run("display -s " + _agent.Host));
        }

        [Fact]
        public void PolicyLimitRemovesTheOldestOnlyWhenAllowed()
        {
            string first = Create(_agent, "sales", "INST1");
            string second = Create(_agent, "sales", "INST1");
            // With this policy, which includes -r, ApplyPolicy returns 1 and says removal of the
            // oldest is not selected, but it still reports the first copy as the oldest.
            _agent.Run("policy -s " + _agent.Host + " -i INST1 -n 1 -in 5 -r");
            string oldest = "";
            bool remove = false;
            uint expiration = 0;
            string output = InServTests.Console(() => Assert.Equal(1u, RmsShared.ApplyPolicy(_agent.Host, "INST1", "sales", _agent.Host, ref oldest, ref remove, ref expiration)));
            Assert.Contains("option for removing the oldest virtual copy is NOT selected", output);
            Assert.Equal(first, oldest);

            // The same policy without -r makes ApplyPolicy return 0 and set remove, so
            // ApplyPolicyAndRemoveVCs drops the first copy.
            _agent.Run("policy -s " + _agent.Host + " -i INST1 -n 1 -in 5");
            InServTests.Console(() => Assert.Equal(0u, RmsShared.ApplyPolicy(_agent.Host, "INST1", "sales", _agent.Host, ref oldest, ref remove, ref expiration)));
            Assert.True(remove);
            InServTests.Console(() => RmsShared.ApplyPolicyAndRemoveVCs(_agent.Host, "INST1", "sales"));
            int mountedCount = 0;
            // One copy is left, so the oldest is now the second, and the first copy's read-only
            // volume has left the list.
            Assert.Equal(1, XmlRepository.listsnapshot(_agent.Host, "INST1", "sales", _agent.Host, ref oldest, RmsShared.log, ref mountedCount));
            Assert.Equal(second, oldest);
            Assert.DoesNotContain("VV_SQL2_ro_" + first, Inserv);
        }

        [Fact]
        public void TimestampsAndOwnersAreChecked()
        {
            // An empty database name makes an instance-level copy; db2 makes a database-level copy
            // on the default instance.
            string instanceCopy = Create(_agent, "", "INST1");
            string databaseCopy = Create(_agent, "db2");
            // ValidateTimestamp rejects a database for an instance-level copy and needs the right
            // one for a database-level copy; each check returns 1 and prints why.
            string output = InServTests.Console(() => Assert.Equal(1u, RmsShared.ValidateTimestamp(_agent.Host, "INST1", "hr", instanceCopy, true)));
            Assert.Contains("The database argument is not required", output);
            InServTests.Console(() => Assert.Equal(0u, RmsShared.ValidateTimestamp(_agent.Host, "INST1", "", instanceCopy, true)));
            output = InServTests.Console(() => Assert.Equal(1u, RmsShared.ValidateTimestamp(_agent.Host, "(local)", "", databaseCopy, true)));
            Assert.Contains("The database argument is either missing or incorrect", output);
            InServTests.Console(() => Assert.Equal(0u, RmsShared.ValidateTimestamp(_agent.Host, "(local)", "db2", databaseCopy, true)));

            // Passes while the owner is the agent's host; UpdateCreate on the existing record then
            // changes only the owner, so the same check throws.
            RmsShared.CheckOwnerName(databaseCopy, _agent.Host);
            new RmSqlObject().UpdateCreate(_agent.Host, "(local)", "db2", databaseCopy, "", "", "someone-else");
            Assert.Throws<RmException>(() => RmsShared.CheckOwnerName(databaseCopy, _agent.Host));
        }
    

        [Fact]
        public void VirtualCopyCommandsStopAtTheLicenceCheck()
        {
            string output;
            const string licence = "Recovery Manager license Checking...FAILED!!";
            // Exit code 1 with the licence message for a known database, 3 for an unknown one; bad
            // -exp text and -w without -rc fail with 1 before any licence check.
            Assert.Equal(1, _agent.Run("create -s " + _agent.Host + " -d db1", out output));
            Assert.Contains(licence, output);
            Assert.Equal(3, _agent.Run("create -s " + _agent.Host + " -d nosuchdb", out output));
            Assert.Equal(1, _agent.Run("create -s " + _agent.Host + " -exp 5x", out output));
            Assert.Contains("not in the correct format", output);
            Assert.Equal(1, _agent.Run("create -s " + _agent.Host + " -w 10", out output));
            Assert.Contains("[-w] option is valid only if [-rc] option is specified", output);

            string ts = Create(_agent, "db2");
            Assert.Contains(licence, _agent.Run("mount -s " + _agent.Host + " -t " + ts));
            Assert.Contains(licence, _agent.Run("remove -s " + _agent.Host + " -t " + ts));
            Assert.Contains(licence, _agent.Run("clean -s " + _agent.Host + " -t " + ts));
            // Mounts through RmsShared, since the mount command stops at the licence check and
            // unmount needs a mounted copy.
            Mount(_agent, ts, "db2");
            Assert.Contains(licence, _agent.Run("unmount -s " + _agent.Host + " -t " + ts));
        }
    }
}
