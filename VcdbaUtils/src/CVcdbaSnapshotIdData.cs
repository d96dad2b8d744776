/*
 * Holds a single snapshot set ID string as a public field.
 */
using System;

public class CVcdbaSnapshotIdData
{
	public string SnapshotSetID;

	public CVcdbaSnapshotIdData()
	{

	}

	public void Dispose()
	{
		GC.SuppressFinalize(this);
	}
}
