/*
 * Holds an Exchange server and computer name as public fields.
 */
using System;

public class CVcdbaClusterData
{
	public string ExchangeServer;
	public string ComputerName;

	public CVcdbaClusterData()
	{

	}

	public void Dispose()
	{
		GC.SuppressFinalize(this);
	}
}
