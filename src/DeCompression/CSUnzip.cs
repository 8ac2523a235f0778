/*
 * Extracts a zip archive with SharpZipLib's ZipInputStream, reading entries in order and writing
 * each file entry's bytes under dir. Any entry whose resolved path falls outside dir is skipped,
 * so names such as ../x.txt are not written.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;


namespace DeCompression
{
    public class CSUnZip
    {
        /// <summary>
        /// 解压
        /// </summary>
        /// <param name="zip">zip文件路径</param>
        /// <param name="dir">文件目录</param>
        public static void UnZip(String zip, String dir)
        {
            //zip文件，出错时也关闭
            using (ZipInputStream Zstream = new ZipInputStream(File.OpenRead(zip)))
            {
                ZipEntry ent = null;
                while ((ent = Zstream.GetNextEntry()) != null)
                {
                    // dir is joined to ent.Name by plain concatenation, so it must end with a
                    // separator. For example, "C:\out\" plus "a/b.txt" gives "C:\out\a/b.txt", and
                    // GetDirectoryName of "C:\out\" is "C:\out", which the next line creates.
                    String directory = Path.GetDirectoryName(dir);
                    String fileName = Path.GetFileName(ent.Name);
                    Directory.CreateDirectory(directory);
                    // Directory entries such as "a/" have an empty file name and are skipped.
                    // Their folders are created when a file inside them is written.
                    if (fileName != String.Empty)
                    {
                        if (!IsUnderDir(dir, dir + ent.Name))
                        {
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(dir + ent.Name));
                        using (FileStream streamWriter = File.Create(dir + ent.Name))
                        {
                            int size = 2048;
                            byte[] data = new byte[2048];
                            while (true)
                            {
                                // ZipInputStream.Read returns 0 at the end of the current entry,
                                // not the end of the archive.
                                size = Zstream.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and appends a separator to the root so that
        /// "C:\out" does not match "C:\output\x". The comparison ignores case, and an empty dir is
        /// treated as the current directory.
        /// </summary>
        private static bool IsUnderDir(String dir, String path)
        {
            String root = Path.GetFullPath(String.IsNullOrEmpty(dir) ? "." : dir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            String full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
