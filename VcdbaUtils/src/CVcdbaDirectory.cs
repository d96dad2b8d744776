/*
 * Wraps one folder path and offers two operations: ordering a list of FileInfo by last access
 * time, and a recursive delete that may also remove the parent folder.
 */
using System;
using System.IO;
using System.Collections;

public class CVcdbaDirectory
{
	string m_sDirPath;
	DirectoryInfo m_di;

	/// <summary>
	/// The folder that DeleteFamilyIfOnlyChild works on.
	/// </summary>
	public CVcdbaDirectory(string dirPath)
	{
		m_sDirPath = dirPath;
		m_di = new DirectoryInfo(dirPath);
	}

	/// <summary>
	/// Bubble sort in place, oldest access first; for times 3,1,2 the first pass swaps twice and
	/// gives 1,2,3. Items must be FileInfo or the cast throws.
	/// </summary>
	public void Sort(ArrayList foundFiles)
	{
		int count;
		FileInfo current;
		FileInfo next;
		count = foundFiles.Count;
		if (count != 0)
		{
			for (int pass = 0; pass < count; pass++)
			{
				for (int i = 0; i < count - 1; i++)
				{
					current = (FileInfo) foundFiles[i];
					next = (FileInfo) foundFiles[i + 1];
					if (current.LastAccessTime > next.LastAccessTime)
					{
						foundFiles[i] = next;
						foundFiles[i + 1] = current;
					}
				}
			}
		}
	}

	public bool DeleteFamilyIfOnlyChild()
	{
		bool hasSiblings;
		bool hasFiles;
		FileInfo[] dirFiles;
		DirectoryInfo[] childDirs;
		DirectoryInfo parent = this.m_di.Parent;
		if (parent != null)
		{
			hasFiles = false;
			hasSiblings = false;
			childDirs = parent.GetDirectories();
			dirFiles = parent.GetFiles();
			// More than one subfolder means there is another folder besides this one, counting
			// this one as present.
			if (childDirs.Length > 1)
			{
				hasSiblings = true;
			}
			if (dirFiles.Length > 0)
			{
				hasFiles = true;
			}
			if (hasSiblings == false && hasFiles == false)
			{
				// The parent is removed along with this folder unless it is the drive root, in
				// which case only this folder goes.
				if (String.Compare(parent.Name, parent.Root.Name) != 0)
				{
					parent.Delete(true);
				}
				else
				{
					this.m_di.Delete(true);
				}
			}
			else if (String.Compare(this.m_di.Name, this.m_di.Root.Name) != 0)
			{
				this.m_di.Delete(true);
			}
		}
		else if (String.Compare(this.m_di.Name, this.m_di.Root.Name) != 0)
		{
			this.m_di.Delete(true);
		}
		// Always true; a failed delete throws rather than returning false.
		return true;
	}

	public void Dispose()
	{
		GC.SuppressFinalize(this);
	}
}
