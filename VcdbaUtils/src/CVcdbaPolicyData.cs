/*
 * Holds the iMaxVC count and the bDeleteOldVC flag as public fields.
 */
using System;

public class CVcdbaPolicyData
{
	public int iMaxVC;
	public  bool bDeleteOldVC;

	public CVcdbaPolicyData()
	{

	}

	public void Dispose()
	{
		GC.SuppressFinalize(this);
	}
}
