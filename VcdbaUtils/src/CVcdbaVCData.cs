/*
 * Holds the public fields of one VC record: its origin and mount host, status, backup settings,
 * log file prefix and verify status, plus two parallel groups of volume, mount and snapshot
 * details suffixed 1 and 2. Every field starts at its default, since the constructor is empty.
 */
using System;

public class CVcdbaVCData
{
	public string Name;
	public string FileType;
	public string OriginHost;
	public int InServSerial;
	public string VCMountHost;
	public string VCStatus;
	public string BkupMechanism;
	public string BkupType;
	public string BkupMountStatus;
	public string LogFilePrefix;
	public string VV1Name;
	public string VV1Type;
	public string VV1Path;
	public string VV1VVid;
	public string VV1MountPoint;
	public string VV1Mountpath;
	public string SV1name;
	public int SV1LunNbr;
	public string SnapshotID1;
	public string VV2Name;
	public string VV2Type;
	public string VV2Path;
	public string VV2VVid;
	public string VV2MountPoint;
	public string VV2Mountpath;
	public string SV2name;
	public string SnapType;
	public int SV2LunNbr;
	public string SnapshotID2;
	public int VerifyStatus;

	public CVcdbaVCData()
	{

	}

	public void Dispose()
	{
		GC.SuppressFinalize(this);
	}
}
