/*
 * Repository tests covering display, update clean, listbackup, repository moves, analyze and
 * setvc. Each is driven through _agent.Run, with virtual copies made by VirtualCopyTests.Create.
 * Backup records for listbackup are written directly with RmSqlObject.UpdateBackup. The move test
 * moves the data folder away and then back to _agent.Root, so later tests find it where it was.
 */
using System.IO;
using rmsql.Helper;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    [Collection("agent")]
    public class RepositoryTests
    {
        private readonly Agent _agent;
        public RepositoryTests(Agent agent) { _agent = agent; }

        /// <summary>
        /// Creates a new RmSqlObject for the agent's host on every call, with nothing cached.
        /// </summary>
        private RmSqlObject RmSql()
        {
            RmSqlObject rmSql = null;
            RmsShared.CreateRmSqlObject(_agent.Host, ref rmSql);
            return rmSql;
        }

        [Fact]
        public void DisplayAndUpdateClean()
        {
            string ts = VirtualCopyTests.Create(_agent, "db2");
            // The db2 copy lives on VV_SQL1, so its snapshot name is VV_SQL1_ro plus the
            // timestamp. Display for db1 does not list it.
            Assert.Contains("- Snapshot: VV_SQL1_ro_" + ts, _agent.Run("display -s " + _agent.Host + " -t " + ts));
            Assert.Contains("[999] is NOT found in the repository", _agent.Run("display -s " + _agent.Host + " -t 999"));
            Assert.DoesNotContain(ts, _agent.Run("display -s " + _agent.Host + " -d db1"));
            Assert.Contains("Removed virtual copy [" + ts + "]", _agent.Run("update clean -s " + _agent.Host + " -d db2 -t " + ts));
            Assert.DoesNotContain(ts, _agent.Run("display -s " + _agent.Host));
        }

        [Fact]
        public void ListbackupShowsRecordedBackups()
        {
            RmSql().UpdateBackup("BKHOST", "(local)", "db1", "121426093015", "MASTER1", "pol");
            // A record with an empty database name is still counted, so BKHOST ends up with two
            // backups.
            RmSql().UpdateBackup("BKHOST", "(local)", "", "121426093016", "MASTER1", "pol");
            string output = _agent.Run("listbackup -s BKHOST");
            Assert.Contains("121426093015", output);
            Assert.Contains("121426093016", output);
            Assert.Contains("There are 2 backups found.", output);
            Assert.Contains("Backup Master Server: [MASTER1]", _agent.Run("listbackup -s BKHOST -t 121426093015"));
            string result;
            Assert.Equal(1, _agent.Run("listbackup -s NOBACKUPHOST", out result));
            Assert.Contains("No backup record", result);
        }

        [Fact]
        public void RepositoryShowsAndMovesTheDataFolder()
        {
            string policy = _agent.Host + "/" + _agent.Host + "_MOVETEST_Policy.xml";
            _agent.Run("policy -s " + _agent.Host + " -i MOVETEST -n 3");
            // Backslashes become slashes before comparing, so the check holds whichever separator
            // the agent prints.
            Assert.Contains("Current Repository Location: " + _agent.Data, _agent.Run("repository").Replace('\\', '/'));
            string output;
            // The target is quoted and written with backslashes. The Data folder moves under it,
            // the old folder disappears, and moving back to _agent.Root restores the original
            // layout.
            Assert.True(0 == _agent.Run("repository -a '" + (_agent.Root + "moved").Replace('/', '\\') + "'", out output), output);
            Assert.Contains("Moved repository from " + _agent.Data, output.Replace('\\', '/'));
            Assert.True(File.Exists(_agent.Root + "moved/Data/" + policy));
            Assert.False(Directory.Exists(_agent.Data));
            Assert.True(0 == _agent.Run("repository -a '" + _agent.Root.Replace('/', '\\') + "'", out output), output);
            Assert.True(File.Exists(_agent.Data + policy));
        }

        [Fact]
        public void AnalyzeFindsAndSyncsOutOfSyncCopies()
        {
            string ts = VirtualCopyTests.Create(_agent, "db1");
            // Removing the snapshot directly from the volume state leaves the repository entry
            // without a volume. Analyze reports it, and -sync -f drops it from the repository.
            RM.InFormCLI.InFormCliNet.RemoveVV("VV_SQL1_ro_" + ts);
            string output = _agent.Run("analyze -s " + _agent.Host);
            Assert.Contains("found in the repository but not in the InServ:\n[VV_SQL1_ro_" + ts + "]", output);
            _agent.Run("analyze -s " + _agent.Host + " -sync -f");
            Assert.DoesNotContain(ts, _agent.Run("display -s " + _agent.Host));
        }

        [Fact]
        public void SetvcChangesTheExpirationUnderAnExpirationPolicy()
        {
            string ts = VirtualCopyTests.Create(_agent, "db1");
            string output;
            // A numeric global policy (-n and -in) makes setvc -exp fail with 1. Switching the
            // global policy to -exp 48h lets the same call pass.
            _agent.Run("policy -s " + _agent.Host + " -n 10 -in 10");
            Assert.Equal(1, _agent.Run("setvc -s " + _agent.Host + " -d db1 -t " + ts + " -exp 2d", out output));
            Assert.Contains("The global policy type is numeric", output);
            _agent.Run("policy -s " + _agent.Host + " -exp 48h");
            Assert.Equal(0, _agent.Run("setvc -s " + _agent.Host + " -d db1 -t " + ts + " -exp 2d", out output));
            // -exp 2d is stored on the snapshot as Expiration 48, the value in hours.
            Assert.Contains("Name=\"VV_SQL1_ro_" + ts + "\" Type=\"ro\" Parent=\"VV_SQL1\" Expiration=\"48\"", File.ReadAllText(_agent.StandIn + "inserv/inserv.xml"));
            Assert.DoesNotContain("- ExpirationTime: --", _agent.Run("display -s " + _agent.Host + " -t " + ts));
            // A timestamp with no record makes setvc exit with 1.
            Assert.Equal(1, _agent.Run("setvc -s " + _agent.Host + " -d db1 -t 010101010101 -exp 2d", out output));
            Assert.Contains("No record found for the given timestamp.", output);
        }
    }
}
