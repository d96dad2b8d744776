/*
 * xUnit tests that drive backup, postbackup, restore and clone operations against the shared agent
 * fixture. They work both through command lines run by _agent.Run and through RmSqlObject methods,
 * with a fresh RmSqlObject created by RmSql on each call. Most tests first make a virtual copy
 * with VirtualCopyTests.Create and use the returned timestamp to address it in later commands,
 * registry keys and file paths. RecordJob writes the registry entries that postbackup later reads
 * and removes. The test that changes the registry install type sets it back in a finally block.
 */
using System.Collections;
using System.IO;
using Microsoft.Win32;
using rmsql.Helper;
using vcdbaPSlib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the "agent" collection, so these tests run one at a time against one shared Agent and
    /// see the repository and registry state other tests leave behind.
    /// </summary>
    [Collection("agent")]
    public class BackupTests
    {
        private readonly Agent _agent;
        public BackupTests(Agent agent) { _agent = agent; }

        /// <summary>
        /// Creates a new RmSqlObject for the agent's host on every call; the ref parameter receives
        /// the instance and nothing is cached between calls.
        /// </summary>
        private RmSqlObject RmSql()
        {
            RmSqlObject rmSql = null;
            RmsShared.CreateRmSqlObject(_agent.Host, ref rmSql);
            return rmSql;
        }

        /// <summary>Records a backup job of the copy as backup records it.</summary>
        public static void RecordJob(Agent agent, string database, string ts, bool retain, bool mount)
        {
            // The key path is the product key, BACKUP, the host, then (LOCAL)@@ with the
            // upper-cased database name, then the timestamp. CreateSubKey opens an existing key,
            // so recording the same job twice overwrites its values.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RmsShared.RegProdKey + @"\BACKUP\" + agent.Host + @"\(LOCAL)@@" + database.ToUpper() + @"\" + ts))
            {
                key.SetValue("createVC", true);
                key.SetValue("retain", retain);
                key.SetValue("mount", mount);
                key.SetValue("policy", "pol");
                key.SetValue("nbuserver", agent.Host);
                key.SetValue("nbuschedule", "full");
                key.SetValue("backuphost", agent.Host);
                // Forces the values out before any command that reads this key runs.
                key.Flush();
            }
        }

        /// <summary>
        /// Live data file of a database on the VV_SQL1 volume under _agent.StandIn. Tests overwrite
        /// it to see whether a restore brings back the copy's content.
        /// </summary>
        private string Live(string database)
        {
            return _agent.StandIn + "inserv/vv/VV_SQL1/MSSQL/" + database + ".mdf";
        }

        [Fact]
        public void BackupAndRestoreStopAtTheLicenceCheck()
        {
            string output;
            // Both commands exit with 1 before doing any work. With every option given, the
            // licence check fails; without -p, the option parser reports the missing option and
            // prints usage.
            Assert.Equal(1, _agent.Run("backup -s " + _agent.Host + " -d db1 -p pol -u full -M " + _agent.Host, out output));
            Assert.Contains("Recovery Manager license Checking...FAILED!!", output);
            Assert.Equal(1, _agent.Run("backup -s " + _agent.Host + " -d db1 -u full -M " + _agent.Host, out output));
            Assert.Contains("Required option [-p] is missing", output);
            Assert.Contains("USAGE:", output);
            string ts = VirtualCopyTests.Create(_agent, "db1");
            Assert.Equal(1, _agent.Run("restore -s " + _agent.Host + " -d db1 -t " + ts, out output));
            Assert.Contains("Recovery Manager license Checking...FAILED!!", output);
            // -clonedb is refused here because this is not a database file copy restore; -d is
            // left out as well.
            Assert.Equal(1, _agent.Run("restore -s " + _agent.Host + " -t " + ts + " -clonedb x", out output));
            Assert.Contains("[-clonedb] can only be specified for Database File Copy Restore", output);
        }

        [Fact]
        public void PostbackupCleansUpTheRecordedJob()
        {
            string ts = VirtualCopyTests.Create(_agent, "db1");
            string mountPoint = VirtualCopyTests.Mount(_agent, ts, "db1");
            RecordJob(_agent, "db1", ts, false, true);
            string output;
            // The job was recorded as not retained and mounted. After postbackup, the mount's
            // VV_SQL1 folder and the registry key are gone, listbackup still lists the timestamp,
            // and display no longer does.
            Assert.Equal(0, _agent.Run("postbackup -s " + _agent.Host + " -d db1 -t " + ts + " -r 0", out output));
            Assert.False(Directory.Exists(mountPoint + "/VV_SQL1"));
            // The registry is kept as folders under _agent.Root with lower-cased host and database
            // names. The key RecordJob wrote in upper case is therefore looked for here in lower
            // case.
            Assert.False(Directory.Exists(_agent.Root + "registry/LocalMachine/software/zentetra/rm_sql/backup/" + _agent.Host.ToLower() + "/(local)@@db1/" + ts));
            Assert.Contains(ts, _agent.Run("listbackup -s " + _agent.Host + " -d db1"));
            Assert.DoesNotContain(ts, _agent.Run("display -s " + _agent.Host));
        }

        [Fact]
        public void BackupImageRestoresIntoAnAlternateLocation()
        {
            string ts = VirtualCopyTests.Create(_agent, "db2");
            string mountPoint = VirtualCopyTests.Mount(_agent, ts, "db2");
            // CreateBackup returns 0 when the backup host is the agent's own host name.
            Assert.Equal(0u, RmSql().CreateBackup(_agent.Host, "(local)", "db2", ts, "pol", "full", _agent.Host));
            // The image folder name joins host, MSSQLSERVER, database and timestamp with
            // underscores. Its files list holds the path of db2.mdf inside the mounted copy.
            string image = _agent.StandIn + "netbackup/images/" + _agent.Host + "_MSSQLSERVER_db2_" + ts + "/";
            Assert.Contains(mountPoint + "/VV_SQL1/MSSQL/db2.mdf", File.ReadAllText(image + "files"));
            // Restoring to an alternate root puts each file at that root plus its full original
            // path, which is why the mount point path follows alt+ts in the check below.
            RmSql().RestoreBackup(_agent.Host, "(local)", "db2", ts, _agent.Host, _agent.Root + "alt" + ts);
            Assert.StartsWith("rows of db2", File.ReadAllText(_agent.Root + "alt" + ts + mountPoint + "/VV_SQL1/MSSQL/db2.mdf"));
            // Naming localhost as backup host instead of the agent's host name returns 48.
            Assert.Equal(48u, RmSql().CreateBackup(_agent.Host, "(local)", "db2", ts, "pol", "full", "localhost"));
        }

        [Fact]
        public void FileCopyRestoreAndClone()
        {
            string ts = VirtualCopyTests.Create(_agent, "db1");
            // The live file is changed first, so the StartsWith check proves the restore put the
            // copy's content back.
            File.WriteAllText(Live("db1"), "changed");
            VirtualCopyTests.Mount(_agent, ts, "db1");
            ArrayList files = null;
            // With an empty target folder and name, the file copy restore writes back over the
            // live files. The same files list is passed again for the clone.
            RmSql().RestoreFileCopy(_agent.Host, "(local)", "db1", ts, false, false, "", "", ref files);
            Assert.StartsWith("rows of db1", File.ReadAllText(Live("db1")));

            string clone = _agent.Root + "clone" + ts;
            // Given a folder and a new name, the restore writes into that folder under the new
            // name. The attach that follows registers the clone, so IsDatabaseExists finds it.
            RmSql().RestoreFileCopy(_agent.Host, "(local)", "db1", ts, false, false, clone, "db1clone" + ts, ref files);
            Smo.SMOAttachDb(RmsShared.log, _agent.Host, "(local)", "db1", "db1clone" + ts, clone);
            Assert.True(Smo.IsDatabaseExists(RmsShared.log, _agent.Host, "(local)", "db1clone" + ts));
            Assert.StartsWith("rows of db1", File.ReadAllText(clone + "/db1clone" + ts + ".mdf"));
            // Unmounts the copy mounted above; Console swallows whatever the unmount prints.
            InServTests.Console(() => RmsShared.UnMount(VirtualCopyTests.SqlObject(_agent), ts, _agent.Host, _agent.Host, "db1", "(local)"));
        }

        [Fact]
        public void CloneNumbersTheSecondaryFilesOfAllFilegroups()
        {
            string dir = _agent.StandIn + "inserv/vv/VV_SQL1/MSSQL/", instanceFile = _agent.StandIn + "sqlserver/MSSQLSERVER.xml";
            // Each file of database multi gets distinct content, so the checks can tell which
            // source file ended up under which clone name.
            foreach (string f in new[] { "multi.mdf", "multi_a.ndf", "multi_b.ndf", "multi_log.ldf" })
                File.WriteAllText(dir + f, "rows of " + f);
            // Adds multi to the instance's XML description: a primary file, one secondary file in
            // each of FG1 and FG2, and a log file.
            File.WriteAllText(instanceFile, File.ReadAllText(instanceFile).Replace("</SqlServer>", "<Database Name=\"multi\" Owner=\"sa\"><File>" + dir + "multi.mdf</File><File FileGroup=\"FG1\">" + dir +
                "multi_a.ndf</File><File FileGroup=\"FG2\">" + dir + "multi_b.ndf</File><File>" + dir + "multi_log.ldf</File></Database></SqlServer>"));
            string ts = VirtualCopyTests.Create(_agent, "multi");
            VirtualCopyTests.Mount(_agent, ts, "multi");
            string clone = _agent.Root + "clone" + ts;
            ArrayList files = null;
            RmSql().RestoreFileCopy(_agent.Host, "(local)", "multi", ts, false, false, clone, "copy" + ts, ref files);
            Smo.SMOAttachDb(RmsShared.log, _agent.Host, "(local)", "multi", "copy" + ts, clone);
            string attached = File.ReadAllText(instanceFile);
            // Secondary files are numbered across both filegroups, so the two .ndf files become _2
            // and _3. The content check confirms that _3 holds multi_b's data.
            Assert.Contains(clone + "\\copy" + ts + "_2.ndf", attached);
            Assert.Contains(clone + "\\copy" + ts + "_3.ndf", attached);
            Assert.Equal("rows of multi_b.ndf", File.ReadAllText(clone + "/copy" + ts + "_3.ndf"));
            InServTests.Console(() => RmsShared.UnMount(VirtualCopyTests.SqlObject(_agent), ts, _agent.Host, _agent.Host, "multi", "(local)"));
        }

        [Fact]
        public void PolicyCheckOnAMasterServerReadsItsSchedules()
        {
            // Setting the install type to master server makes the policy check read schedules. The
            // finally block sets it back to client for the other tests.
            using (RegistryKey nbu = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\VERITAS\NetBackup\CurrentVersion"))
            {
                nbu.SetValue("Install Type", "NetBackup Master Server");
                try
                {
                    // Schedule incr exists for policy pol and passes with 0. Schedule weekly does
                    // not, and ValidateNBUInstallation throws an RmException saying the pair does
                    // not exist.
                    Assert.Equal(0u, new SQLObject().ValidateNBUInstallation(_agent.Host, "pol", "incr", System.Environment.MachineName, true));
                    Assert.Contains("pair you specified do not exist", Assert.Throws<RM.Utils.RmException>(() =>
                        new SQLObject().ValidateNBUInstallation(_agent.Host, "pol", "weekly", System.Environment.MachineName, true)).Message);
                }
                finally { nbu.SetValue("Install Type", "NetBackup Client"); }
            }
        }

        [Fact]
        public void VolumeRestorePutsTheBaseBack()
        {
            string ts = VirtualCopyTests.Create(_agent, "db2");
            // The live file is changed first, so the check shows the volume restore brought back
            // the copy's content.
            File.WriteAllText(Live("db2"), "changed");
            RmSql().RestoreVolume(_agent.Host, "(local)", "db2", ts, false);
            Assert.StartsWith("rows of db2", File.ReadAllText(Live("db2")));
        }
    }
}
