/*
 * Holds the master server name, policy, full schedule and the bRemoveVC flag as public fields.
 */
using System;

public class CVcdbaNBUConfigData
{
	public string MasterSrvrName;
	public string NBUPolicy;
	public string NBUFullSchedule;
	public bool bRemoveVC;

	public CVcdbaNBUConfigData()
	{

	}

	public void Dispose()
	{
		GC.SuppressFinalize(this);
	}
}
