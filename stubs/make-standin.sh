#!/bin/sh
# Makes a sample state for the stand-ins (see README, "Stand-ins") in the folder $1 (default
# $RMSQL_STANDIN): an InServ array with two base volumes, a default SQL Server instance with db1
# and db2 on VV_SQL1, a named instance INST1 with sales and hr on VV_SQL2, and a NetBackup client
# install (its registry key under $MONO_REGISTRY_PATH) whose master server, this host, has the
# policy pol with the schedules full and incr.
set -e
S=${1:-$RMSQL_STANDIN}
U=$(whoami)
V=$S/inserv/vv
mkdir -p "$S/sqlserver" "$V/VV_SQL1/MSSQL" "$V/VV_SQL2/INST1"
for f in VV_SQL1/MSSQL/db1 VV_SQL1/MSSQL/db2 VV_SQL2/INST1/sales VV_SQL2/INST1/hr; do
  echo "rows of $(basename $f)" > "$V/$f.mdf"
  echo "log of $(basename $f)" > "$V/${f}_log.ldf"
  truncate -s 512K "$V/$f.mdf"
done
cat > "$S/sqlserver/MSSQLSERVER.xml" <<XML
<SqlServer Version="10.0.1600" Edition="Developer Edition" ProductLevel="RTM" Sysadmins="$U">
  <Database Name="master" Owner="sa"><File>$S/system/master.mdf</File></Database>
  <Database Name="db1" Owner="$U"><File>$V/VV_SQL1/MSSQL/db1.mdf</File><File>$V/VV_SQL1/MSSQL/db1_log.ldf</File></Database>
  <Database Name="db2" Owner="sa"><File>$V/VV_SQL1/MSSQL/db2.mdf</File><File>$V/VV_SQL1/MSSQL/db2_log.ldf</File></Database>
</SqlServer>
XML
cat > "$S/sqlserver/INST1.xml" <<XML
<SqlServer Version="10.50.1600" Edition="Standard Edition" ProductLevel="SP1" Sysadmins="$U">
  <Database Name="sales" Owner="$U"><File>$V/VV_SQL2/INST1/sales.mdf</File><File>$V/VV_SQL2/INST1/sales_log.ldf</File></Database>
  <Database Name="hr" Owner="$U"><File>$V/VV_SQL2/INST1/hr.mdf</File><File>$V/VV_SQL2/INST1/hr_log.ldf</File></Database>
</SqlServer>
XML
cat > "$S/inserv/inserv.xml" <<XML
<InServ Serial="1300123" Version="2.3.1">
  <VV Id="1" Name="VV_SQL1" Type="base" Parent="" Expiration="0" Host="" MountPoint="" RcGroup="" />
  <VV Id="2" Name="VV_SQL2" Type="base" Parent="" Expiration="0" Host="" MountPoint="" RcGroup="" />
</InServ>
XML
NB=$S/netbackup
mkdir -p "$NB/policies" "$NB/install/NetBackup/bin/admincmd"
hostname > "$NB/masters"
printf 'full\nincr\n' > "$NB/policies/pol"
HERE=$(cd "$(dirname "$0")" && pwd)
cp "$HERE/netbackup/bpclntcmd.exe" "$NB/install/NetBackup/bin/"
cp "$HERE/netbackup/bpplsched.exe" "$NB/install/NetBackup/bin/admincmd/"
if [ -n "$MONO_REGISTRY_PATH" ]; then
  K=$MONO_REGISTRY_PATH/LocalMachine/software/veritas/netbackup/currentversion
  mkdir -p "$K"
  cat > "$K/values.xml" <<XML
<values>
<value name="Install Type" type="string">NetBackup Client</value>
<value name="INSTALLDIR" type="string">$NB/install/</value>
</values>
XML
fi
echo "Stand-in state made in $S"
