/*
 * Checks backup-job reporting and cleanup, deletion of backup records and repository migration by
 * running rmsql.exe against the shared agent and asserting on its exit codes and output. Every
 * test shares one Agent, so records and files one test leaves behind are visible to the others.
 * The migrate test therefore restores the repository location and deletes the folder it created in
 * a finally block.
 */
using System.IO;
using rmsql.Helper;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    [Collection("agent")]
    public class BackupJobTests
    {
        private readonly Agent _agent;
        public BackupJobTests(Agent agent) { _agent = agent; }

        [Fact]
        public void BkupstatusListsAndJobcleanRemovesAJob()
        {
            // Makes a virtual copy of db2 and records a job for that timestamp, so bkupstatus has
            // a job to list.
            string ts = VirtualCopyTests.Create(_agent, "db2");
            BackupTests.RecordJob(_agent, "db2", ts, true, false);
            string output = _agent.Run("bkupstatus -s " + _agent.Host + " -d db2");
            Assert.Contains(ts + "  pol", output);
            // A timestamp that matches no job makes jobclean exit with 1, and the job stays in
            // place for the next call.
            Assert.Equal(1, _agent.Run("jobclean -s " + _agent.Host + " -d db2 -t 010101010101", out output));
            Assert.Equal(0, _agent.Run("jobclean -s " + _agent.Host + " -d db2 -t " + ts, out output));
            Assert.Contains("No backup job is running", _agent.Run("bkupstatus -s " + _agent.Host + " -d db2"));
            Assert.DoesNotContain(ts, _agent.Run("display -s " + _agent.Host));
        }

        [Fact]
        public void DeletebackupRemovesARecord()
        {
            RmSqlObject rmSql = null;
            RmsShared.CreateRmSqlObject(_agent.Host, ref rmSql);
            // Writes the record straight into the repository for host DELHOST, with no backup run,
            // so listbackup can show it.
            rmSql.UpdateBackup("DELHOST", "(local)", "db1", "121426093017", _agent.Host, "pol");
            Assert.Contains("121426093017", _agent.Run("listbackup -s DELHOST"));
            string output;
            Assert.Equal(0, _agent.Run("deletebackup -s DELHOST -d db1 -t 121426093017", out output));
            Assert.DoesNotContain("121426093017", _agent.Run("listbackup -s DELHOST"));
            // Once the record has been removed, a second delete of the same timestamp fails with
            // exit code 1.
            Assert.Equal(1, _agent.Run("deletebackup -s DELHOST -d db1 -t 121426093017", out output));
            Assert.Contains("No record found for the given timestamp.", output);
        }

        [Fact]
        public void MigrateMovesThePreviousRepository()
        {
            Assert.Contains("No previous Data file Location found", _agent.Run("migrate"));
            // The old location is the install path with /RM/ changed to /VCDBA/, for example
            // .../install/VCDBA/SQL/Data/OLDSRV/.
            string old = Agent.Install.Replace("/RM/", "/VCDBA/") + "Data/OLDSRV/";
            Directory.CreateDirectory(old);
            File.WriteAllText(old + "OLDSRV_RCSQLServerRepository.xml", "<SQLServerRepository/>");
            try
            {
                string output;
                Assert.Equal(0, _agent.Run("migrate", out output));
                Assert.Contains("with previous installation moved", output);
                Assert.True(File.Exists(Agent.Install + "Data/OLDSRV/OLDSRV_RCSQLServerRepository.xml"));
                Assert.False(Directory.Exists(old));
            }
            finally
            {
                // Points the repository back at this Agent's root, written with backslashes. Mono
                // maps these because the Agent sets MONO_IOMAP to all.
                _agent.Run("repository -a '" + _agent.Root.Replace('/', '\\') + "'");
                // ".../install/RM/SQL/" becomes ".../install/VCDBA/SQL/", and dropping "/SQL/"
                // leaves ".../install/VCDBA". That whole tree is deleted.
                Directory.Delete(Agent.Install.Replace("/RM/", "/VCDBA/").Replace("/SQL/", ""), true);
            }
        }
    }
}
