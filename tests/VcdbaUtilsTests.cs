/*
 * Tests of CVcdbaDirectory sorting and cleanup and of BackupRepository.MarshalString. The
 * directory tests each use a fresh temporary folder made by Folder. No collection fixture is
 * attached, so none of these tests needs an Agent.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

namespace Tests
{
    public class VcdbaUtilsTests
    {
        private static string Folder()
        {
            // A GUID in the name gives each test its own folder, and the trailing slash lets
            // callers append names directly.
            string folder = Path.Combine(Path.GetTempPath(), "vcdba-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void SortOrdersByLastAccessTime()
        {
            string folder = Folder();
            string[] names = { "b", "c", "a" };
            // Access days are b=3, c=1 and a=2, so sorting oldest first gives c, a, b.
            int[] days = { 3, 1, 2 };
            for (int i = 0; i < names.Length; i++)
            {
                File.WriteAllText(folder + names[i], names[i]);
                File.SetLastAccessTime(folder + names[i], new DateTime(2020, 1, days[i]));
            }
            ArrayList files = new ArrayList(new DirectoryInfo(folder).GetFiles());
            new CVcdbaDirectory(folder).Sort(files);
            Assert.Equal(new[] { "c", "a", "b" }, Array.ConvertAll(files.ToArray(), f => ((FileInfo)f).Name));
        }

        [Fact]
        public void DeleteFamilyIfOnlyChildRemovesTheParentOfAnOnlyChild()
        {
            string folder = Folder();
            Directory.CreateDirectory(folder + "only/child");
            Directory.CreateDirectory(folder + "pair/child");
            Directory.CreateDirectory(folder + "pair/sibling");

            // only/child has no sibling, so its parent is removed too and true is returned.
            // pair/child has a sibling, so only the child itself is deleted.
            Assert.True(new CVcdbaDirectory(folder + "only/child").DeleteFamilyIfOnlyChild());
            Assert.False(Directory.Exists(folder + "only"));

            new CVcdbaDirectory(folder + "pair/child").DeleteFamilyIfOnlyChild();
            Assert.False(Directory.Exists(folder + "pair/child"));
            Assert.True(Directory.Exists(folder + "pair/sibling"));
        }

        [Fact]
        public unsafe void MarshalStringHandsTheWideCopyToTheCaller()
        {
            ushort* copy = null;
            // MarshalString puts a UTF-16 copy in unmanaged memory. The test reads it back and
            // then frees it with FreeHGlobal.
            BackupRepository.MarshalString("db1", ref copy);
            Assert.Equal("db1", System.Runtime.InteropServices.Marshal.PtrToStringUni((IntPtr)copy));
            System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)copy);
        }
    }
}
