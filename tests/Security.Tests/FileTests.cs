/*
 * Checks two file helpers on fresh temporary folders. CSUnZip.UnZip must recreate nested folders
 * from entry names and must not write an entry whose name climbs out of the target.
 * FileOpt.CopyDir must copy files in subfolders too.
 */
using System.IO;
using DeCompression;
using FileOptions;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Security.Tests
{
    public class FileTests
    {
        [Fact]
        public void UnZipCreatesSubfoldersAndSkipsClimbingEntries()
        {
            string root = TestFiles.NewDir();
            string zip = Path.Combine(root, "a.zip");
            using (ZipOutputStream zs = new ZipOutputStream(File.Create(zip)))
            {
                foreach (string name in new[] { "top.txt", "sub/deep/inner.txt", "../escape.txt" })
                {
                    zs.PutNextEntry(new ZipEntry(name));
                    // Each entry holds its own name as text, so reading a file back shows which
                    // entry landed there.
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(name);
                    zs.Write(data, 0, data.Length);
                }
            }
            // Ends with a separator because the test joins it to file names by plain
            // concatenation.
            string dir = Path.Combine(root, "out") + Path.DirectorySeparatorChar;

            CSUnZip.UnZip(zip, dir);

            Assert.Equal("top.txt", File.ReadAllText(dir + "top.txt"));
            Assert.Equal("sub/deep/inner.txt", File.ReadAllText(Path.Combine(dir, "sub", "deep", "inner.txt")));
            // Written as named, ../escape.txt would land in root beside out.
            Assert.False(File.Exists(Path.Combine(root, "escape.txt")));
        }

        [Fact]
        public void CopyDirCopiesSubfolders()
        {
            string src = TestFiles.NewDir();
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "a");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "b");
            string dst = Path.Combine(TestFiles.NewDir(), "copy");

            Assert.True(FileOpt.CopyDir(src, dst));
            Assert.Equal("a", File.ReadAllText(Path.Combine(dst, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(dst, "sub", "b.txt")));
        }
    }
}
