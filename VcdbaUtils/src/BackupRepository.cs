using System;
using System.Xml;
using System.Runtime.InteropServices;

internal class BackupRepository
{
	XmlDocument xmldoc;
	string strRepPath;

	public BackupRepository()
	{
		this.xmldoc = new XmlDocument();
	}

	public void listBackup()
	{
		XmlNode n;
		System.Collections.IEnumerator enumerator;
		XmlNodeList l;
		XmlNode r = null;
		l = null;
		enumerator = null;
		n = null;
		// DocumentElement is null until xmldoc has been loaded, so calling this on an empty
		// document throws.
		r = xmldoc.DocumentElement;
		// If nothing matches, only the header lines are printed.
		l = r.SelectNodes("/Servers/Server/StorageGroup/Snapshot/Backup");
		Console.WriteLine("\nSnapshot Timestamp  Backup Timestamp  Exchange Server  Storage Group  Master Server");
		Console.WriteLine("------------------  ----------------  ---------------  -------------  -------------");
		enumerator = l.GetEnumerator();
		while (enumerator.MoveNext() == true)
		{
			n = (System.Xml.XmlNode) enumerator.Current;
			// Columns are found by child position, not by name. The Snapshot's first child is the
			// snapshot timestamp, the Backup's first child is the backup timestamp and its fourth
			// is the master server. The ":c" specifier has no effect on string arguments.
			Console.WriteLine("{0,-18:c}  {1,-16:c}  {2,-15:c}  {3,-13:c}  {4,-13}", n.ParentNode.FirstChild.InnerText, n.FirstChild.InnerText, n.ParentNode.ParentNode.ParentNode.FirstChild.InnerText, n.ParentNode.ParentNode.FirstChild.InnerText, n.FirstChild.NextSibling.NextSibling.NextSibling.InnerText);
		}
	}

	public void listBackupMDB()
	{
		XmlNode n;
		System.Collections.IEnumerator enumerator;
		XmlNodeList l;
		XmlNode r = null;
		l = null;
		enumerator = null;
		n = null;
		r = this.xmldoc.DocumentElement;
		l = r.SelectNodes("/MailboxDatabases/MailboxDatabase/Snapshot/Backup");
		Console.WriteLine("\nSnapshot Timestamp  Backup Timestamp  Mailbox Database  Master Server");
		Console.WriteLine("------------------  ----------------  --------------------  -------------");
		enumerator = l.GetEnumerator();
		while (enumerator.MoveNext() == true)
		{
			n = (System.Xml.XmlNode) enumerator.Current;
			// Same positional layout as listBackup, with the mailbox database name taken from the
			// MailboxDatabase's first child.
			Console.WriteLine("{0,-18:c}  {1,-16:c}  {2,-20:c}  {3,-13:c}", n.ParentNode.FirstChild.InnerText, n.FirstChild.InnerText, n.ParentNode.ParentNode.FirstChild.InnerText, n.FirstChild.NextSibling.NextSibling.NextSibling.InnerText);
		}
	}

	public unsafe static void MarshalString(string s, ref ushort* os)
	{
		int length;
		ushort* chars;
		IntPtr buffer;
		// The HGlobal copy is only a source for wcscpy and is freed at the end, once the
		// characters are in the malloc'd buffer.
		IntPtr hglobal = Marshal.StringToHGlobalUni(s);
		chars = (ushort*) ((void*) hglobal);
		length = s.Length;
		uint size;
		// The size covers the characters plus the terminator, two bytes each. For example, 5
		// characters give (5 + 1) * 2 = 12 bytes.
		if (length <= 2147483647)
		{
			size = (uint) ((length + 1) * 2);
		}
		else
		{
			size = (uint) 4294967295L;
		}
		os = (ushort*) Module1.malloc(size);
		Module1.wcscpy(os, chars);
		buffer = new IntPtr(((void*) chars));
		Marshal.FreeHGlobal(buffer);
	}

	public unsafe static void MarshalString(string s, std.NativeString* os)
	{
		sbyte* chars;
		IntPtr buffer;
		IntPtr hglobal = Marshal.StringToHGlobalAnsi(s);
		chars = (sbyte*) ((void*) hglobal);
		Module1.AssignString(os, chars);
		buffer = new IntPtr(((void*) chars));
		Marshal.FreeHGlobal(buffer);
	}

	public string get_strRepPath()
	{
		string r;
		r = this.strRepPath;
		return r;
	}
}
