/*
 * Tests of SQL Server discovery and access checks: listhost, xml registration of instances,
 * VerifySqlConfig, GetVolumeMountPoint and SqlAccessCheck. Instances and databases come from XML
 * files in the sqlserver folder under _agent.StandIn. The access test writes its own NOADMIN
 * instance file and deletes it in finally.
 */
using System.IO;
using Xunit;

namespace Tests
{
    [Collection("agent")]
    public class SqlServerTests
    {
        private readonly Agent _agent;
        public SqlServerTests(Agent agent) { _agent = agent; }

        [Fact]
        public void ListhostListsBothInstances()
        {
            string output = _agent.Run("listhost");
            Assert.Contains("<<" + _agent.Host + ">>", output);
            // The default instance shows as the host alone and the named instance as host\INST1.
            Assert.Contains("<<" + _agent.Host + "\\INST1>>", output);
            Assert.Contains("2 SQL servers found.", output);
        }

        [Fact]
        public void XmlRegistersInstancesAndRefusesUnknownOnes()
        {
            string output;
            Assert.Equal(0, _agent.Run("xml -s " + _agent.Host, out output));
            Assert.Contains("Successfully registered server [" + _agent.Host + "]", output);
            // xml writes one tree file per instance in the host's data folder, named with (LOCAL)
            // for the default instance and with the instance name otherwise.
            string tree = File.ReadAllText(_agent.Data + _agent.Host + "/" + _agent.Host + "_(LOCAL)_SQLTree.xml");
            Assert.Contains("<DbName>db1</DbName>", tree);
            Assert.Contains("<Size>0.500", tree);
            Assert.Contains("<Owner>sa</Owner>", tree);
            Assert.Equal(0, _agent.Run("xml -s " + _agent.Host + " -i INST1", out output));
            Assert.Contains("<DbName>sales</DbName>", File.ReadAllText(_agent.Data + _agent.Host + "/" + _agent.Host + "_INST1_SQLTree.xml"));

            // An unknown instance and an unreachable host both give a nonzero exit code, each with
            // its own message.
            Assert.NotEqual(0, _agent.Run("xml -s " + _agent.Host + " -i NOSUCH", out output));
            Assert.Contains("Failed to connect", output);
            Assert.NotEqual(0, _agent.Run("xml -s nosuchhost", out output));
            Assert.Contains("can NOT be reached", output);
        }

        [Fact]
        public void VerifySqlConfigFindsDatabases()
        {
            // VerifySqlConfig returns 3 for a database the instance lacks, 0 for DB1 (the case
            // differs from db1), and 1 for an unknown host.
            Assert.Equal(3u, vcdbaPSlib.SmoUtils.VerifySqlConfig(_agent.Root + "t.log", _agent.Host, "", "nosuchdb"));
            Assert.Equal(0u, vcdbaPSlib.SmoUtils.VerifySqlConfig(_agent.Root + "t.log", _agent.Host, "", "DB1"));
            Assert.Equal(1u, vcdbaPSlib.SmoUtils.VerifySqlConfig(_agent.Root + "t.log", "otherhost", "", "db1"));
        }

        [Fact]
        public void VolumeMountPointIsTheVvFolderOrTheRoot()
        {
            string vv = _agent.StandIn + "inserv/vv/";
            // The mount point is the upper-cased VV folder holding the file, the same for every
            // file on that volume. A file outside the vv folder yields the root /.
            string hr = rmsql.Helper.Smo.GetVolumeMountPoint(_agent.Host, vv + "VV_SQL2/INST1/hr.mdf");
            Assert.Equal((vv + "VV_SQL2/").ToUpper(), hr);
            Assert.Equal(hr, rmsql.Helper.Smo.GetVolumeMountPoint(_agent.Host, vv + "VV_SQL2/INST1/sales_log.ldf"));
            Assert.Equal((vv + "VV_SQL1/").ToUpper(), rmsql.Helper.Smo.GetVolumeMountPoint(_agent.Host, vv + "VV_SQL1/MSSQL/db1.mdf"));
            Assert.Equal("/", rmsql.Helper.Smo.GetVolumeMountPoint(_agent.Host, _agent.StandIn + "system/master.mdf"));
        }

        [Fact]
        public void SqlAccessCheckNeedsSysadminOrOwner()
        {
            string file = _agent.StandIn + "sqlserver/NOADMIN.xml";
            // Sysadmins is empty, so only ownership grants access: mine is owned by the current
            // user and theirs by sa.
            File.WriteAllText(file, "<SqlServer Sysadmins=\"\"><Database Name=\"mine\" Owner=\"" + System.Environment.UserName + "\"/><Database Name=\"theirs\" Owner=\"sa\"/></SqlServer>");
            try
            {
                // For NOADMIN, no database gives 1, an owned database 0 and a foreign one 3. The
                // default instance with no database gives 0.
                Assert.Equal(1u, vcdbaPSlib.SmoUtils.SqlAccessCheck(_agent.Root + "t.log", _agent.Host, "NOADMIN", ""));
                Assert.Equal(0u, vcdbaPSlib.SmoUtils.SqlAccessCheck(_agent.Root + "t.log", _agent.Host, "NOADMIN", "mine"));
                Assert.Equal(3u, vcdbaPSlib.SmoUtils.SqlAccessCheck(_agent.Root + "t.log", _agent.Host, "NOADMIN", "theirs"));
                Assert.Equal(0u, vcdbaPSlib.SmoUtils.SqlAccessCheck(_agent.Root + "t.log", _agent.Host, "", ""));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
