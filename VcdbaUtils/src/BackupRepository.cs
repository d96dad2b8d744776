/*
 * Prints console tables of backups from the XmlDocument held in xmldoc, in one of two layouts:
 * Servers/Server/StorageGroup or MailboxDatabases/MailboxDatabase. Each row is built by walking up
 * from a Backup node to its ancestors and picking values by child position. The static
 * MarshalString overloads copy a managed string into native memory through NativeRuntime.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;

internal class BackupRepository
{
	/// <summary>
	/// Created empty in the constructor, and both listing methods query it.
	/// </summary>
	XmlDocument xmldoc;
	string strRepPath;

	public BackupRepository()
	{
		this.xmldoc = new XmlDocument();
	}

	public void listBackup()
	{
		XmlNode root = xmldoc.DocumentElement;
		XmlNodeList backups = root.SelectNodes("/Servers/Server/StorageGroup/Snapshot/Backup");
		Console.WriteLine("\nSnapshot Timestamp  Backup Timestamp  Exchange Server  Storage Group  Master Server");
		Console.WriteLine("------------------  ----------------  ---------------  -------------  -------------");
		foreach (XmlNode backup in backups)
		{
			// Columns are taken by position: the first child of Snapshot, Backup, Server and
			// StorageGroup, then the fourth child of Backup for the master server, so each Backup
			// needs at least four children.
			Console.WriteLine("{0,-18:c}  {1,-16:c}  {2,-15:c}  {3,-13:c}  {4,-13}", backup.ParentNode.FirstChild.InnerText, backup.FirstChild.InnerText, backup.ParentNode.ParentNode.ParentNode.FirstChild.InnerText, backup.ParentNode.ParentNode.FirstChild.InnerText, backup.FirstChild.NextSibling.NextSibling.NextSibling.InnerText);
		}
	}

	public void listBackupMDB()
	{
		XmlNode root = this.xmldoc.DocumentElement;
		XmlNodeList backups = root.SelectNodes("/MailboxDatabases/MailboxDatabase/Snapshot/Backup");
		Console.WriteLine("\nSnapshot Timestamp  Backup Timestamp  Mailbox Database  Master Server");
		Console.WriteLine("------------------  ----------------  --------------------  -------------");
		foreach (XmlNode backup in backups)
		{
			// Same positional walk with one fewer level: the database name is the first child of
			// MailboxDatabase.
			Console.WriteLine("{0,-18:c}  {1,-16:c}  {2,-20:c}  {3,-13:c}", backup.ParentNode.FirstChild.InnerText, backup.FirstChild.InnerText, backup.ParentNode.ParentNode.FirstChild.InnerText, backup.FirstChild.NextSibling.NextSibling.NextSibling.InnerText);
		}
	}

	/// <summary>
	/// Copies the string as UTF-16 into a malloc'd buffer the caller then owns; size is (length +
	/// 1) * 2 bytes, so "abc" takes 8 bytes including the terminator.
	/// </summary>
	public unsafe static void MarshalString(string s, ref ushort* os)
	{
		IntPtr hglobal = Marshal.StringToHGlobalUni(s);
		ushort* chars = (ushort*) hglobal.ToPointer();
		int length = s.Length;
		uint size;
		if (length <= int.MaxValue)
		{
			size = (uint) ((length + 1) * 2);
		}
		else
		{
			size = uint.MaxValue;
		}
		os = (ushort*) NativeRuntime.malloc(size);
		NativeRuntime.wcscpy(os, chars);
		// The temporary HGlobal copy is freed only after wcscpy has finished reading from it.
		Marshal.FreeHGlobal(hglobal);
	}

	/// <summary>
	/// ANSI variant: a temporary HGlobal copy is handed to NativeRuntime.AssignString and freed
	/// afterwards.
	/// </summary>
	public unsafe static void MarshalString(string s, std.NativeString* os)
	{
		IntPtr hglobal = Marshal.StringToHGlobalAnsi(s);
		sbyte* chars = (sbyte*) hglobal.ToPointer();
		NativeRuntime.AssignString(os, chars);
		Marshal.FreeHGlobal(hglobal);
	}

	public string get_strRepPath()
	{
		return this.strRepPath;
	}
}
