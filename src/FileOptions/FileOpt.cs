/*
 * Helpers for locating the running executable, reading assembly identity and recursively copying a
 * directory tree.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace FileOptions
{
    public class FileOpt
    { 
       public static string GetProcessDir()
       {
           string filePath = GetProcessPath();
           // Keeps the trailing backslash, so "C:\app\tool.exe" gives "C:\app\". A path with no
           // backslash gives an empty string, since -1 + 1 is 0.
           int pos = filePath.LastIndexOf("\\") + 1;
           string fileDir = filePath.Substring(0, pos);
           return fileDir;
       }

       public static string GetProcessPath()
       {
           string processPath = Process.GetCurrentProcess().MainModule.FileName;

           return processPath;
       }

       public static string GetVersion(string filePath)
       {
           string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
           return ver;
       }

       public static string GetProductName()
       {
           // Uses the simple name of the entry assembly, the program that started the process.
           string product = Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name);
          
           return product;
       }


       /// <summary>
       /// Copies files with overwrite and recurses into subfolders. It returns false on any
       /// exception or failed subfolder, and a copy that stops partway is not rolled back.
       /// </summary>
       public static bool CopyDir(string srcPath, string dstPath)
       {
           bool ret = false;
           try
           {
               // Ensures a trailing separator so that child names can be appended directly. An
               // empty dstPath throws here and yields false.
               if (dstPath[dstPath.Length-1] != Path.DirectorySeparatorChar)
                   dstPath += Path.DirectorySeparatorChar;
               if (!Directory.Exists(dstPath)) 
                   Directory.CreateDirectory(dstPath);
               String[] files = Directory.GetFileSystemEntries(srcPath);
               foreach (string Element in files)
               {
                   if (Directory.Exists(Element))
                   {
                       if (!CopyDir(Element, dstPath + Path.GetFileName(Element)))
                           return false;
                   }
                   else
                   {
                       File.Copy(Element, dstPath + Path.GetFileName(Element), true);
                   }
               }
               ret = true;
           }
           catch (Exception)
           {
               ret = false;
           }
           return ret;
       }
    }
}
