/*
 * Applies an update package to a server update folder by reading two paths from the console,
 * collecting every file under the package folder as a path relative to it, and matching each one
 * against the File entries in UpdateList.xml. A matched file is backed up into a new timestamped
 * folder and has the last segment of its version raised by one, while an unmatched file gets a new
 * entry. Either way the package copy then overwrites the server file, and the XML is saved once at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Updater
{
    internal class Program
    {
        private static void Main()
        {
            Console.WriteLine("服务器更新文件夹路径(默认当前路径):");
            var serverPath = Console.ReadLine();
            if (string.IsNullOrEmpty(serverPath)) serverPath = AppDomain.CurrentDomain.BaseDirectory;

            Console.WriteLine("更新包文件:");
            var fromPath = Console.ReadLine();
            var filePaths = new List<string>();
            // ReadLine returns null only when input has ended, so an empty answer still goes on to
            // the scan.
            if (fromPath != null)
            {
                var fullPaths = new List<string>();
                // DirSearch fills fullPaths in place with absolute file paths from the whole tree.
                DirSearch(fromPath, ref fullPaths);

                filePaths.AddRange(fullPaths
                    .Select(filePath =>
                    {
                        // Removes the package root and then its leading separator, for example
                        // "C:\pkg\bin\a.dll" with root "C:\pkg" gives "\bin\a.dll" and then
                        // "bin\a.dll".
                        var relativePath = filePath.Replace(fromPath, string.Empty);
                        return relativePath.Substring(1, relativePath.Length - 1);
                    }));
            }
            var xmlPath = Path.Combine(serverPath, "UpdateList.xml");

            var xmldoc = new XmlDocument();
            xmldoc.Load(xmlPath);

            // The folder name is a twelve-digit timestamp from two-digit year down to seconds, so
            // each run backs up into its own folder.
            var backDir = Directory.CreateDirectory(Path.Combine(serverPath, DateTime.Now.ToString("yyMMddHHmmss")));
            Console.WriteLine("创建备份根文件夹{0}", backDir);

            var changed = 0;
            var added = 0;
            foreach (var filePath in filePaths)
            {
                // Matches on the Name attribute with an exact, case-sensitive comparison against
                // the relative path.
                var curNode = xmldoc.SelectNodes("/AutoUpdater/Files/File")
                    ?.Cast<XmlNode>()
                    .FirstOrDefault(fileNode => fileNode.Attributes?["Name"]?.Value == filePath);
                if (curNode != null)
                {
                    if (curNode.Attributes != null)
                    {
                        try
                        {
                            var backPath = Path.Combine(backDir.FullName, filePath);
                            // The file path is wrapped in DirectoryInfo only to reach its parent
                            // folder, which must exist before File.Copy can write the backup.
                            var backDirectory = new DirectoryInfo(backPath);
                            if (backDirectory.Parent != null)
                                if (!Directory.Exists(backDirectory.Parent.FullName))
                                {
                                    Directory.CreateDirectory(backDirectory.Parent.FullName);
                                    Console.WriteLine("创建备份文件夹{0}", backDirectory.Parent.FullName);
                                }

                            var serverFilePath = Path.Combine(serverPath, filePath);
                            File.Copy(serverFilePath, backPath, true);
                            Console.WriteLine("备份文件");
                            Console.WriteLine(serverFilePath);
                            Console.WriteLine("↓");
                            Console.WriteLine(backPath);
                        }
                        catch (Exception ex)
                        {
                            // A failed backup prints the error and waits for Enter, then the
                            // version bump and overwrite still go ahead.
                            Console.WriteLine("备份文件失败{0}", ex);
                            Console.ReadLine();
                        }

                        try
                        {
                            var version = curNode.Attributes["Ver"].Value;
                            var vers = version.Split('.');
                            var last = vers[vers.Length - 1];
                            int.TryParse(last, out var lastNum);
                            vers[vers.Length - 1] = (lastNum + 1).ToString();
                            curNode.Attributes["Ver"].Value = string.Join(".", vers);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("修改版本号失败{0}", ex);
                            Console.ReadLine();
                        }
                    }

                    // Counted even when the backup or the version bump failed.
                    changed++;
                }
                else
                {
                    try
                    {
                        var filesNode = xmldoc.SelectSingleNode("/AutoUpdater/Files");
                        var node = xmldoc.CreateElement("File");
                        node.SetAttribute("Ver", "1.0.0.0");
                        node.SetAttribute("Name", filePath);
                        // With no Files element nothing is appended, but the file is still counted
                        // as added and copied.
                        filesNode?.AppendChild(node);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("创建新文件节点失败{0}", ex);
                        Console.ReadLine();
                    }

                    added++;
                }

                try
                {
                    var copyPath = Path.Combine(fromPath, filePath);
                    var serverFilePath = Path.Combine(serverPath, filePath);
                    // Creates any missing folders on the server side so that new files in new
                    // subfolders can be copied.
                    Directory.CreateDirectory(Path.GetDirectoryName(serverFilePath));
                    File.Copy(copyPath, serverFilePath, true);
                    Console.WriteLine("覆盖文件");
                    Console.WriteLine(copyPath);
                    Console.WriteLine("↓");
                    Console.WriteLine(serverFilePath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("覆盖文件失败{0}", ex);
                    Console.ReadLine();
                }
            }

            try
            {
                xmldoc.Save(xmlPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存XML文件失败{0}", ex);
                Console.ReadLine();
            }

            // Printed even if some earlier steps or the save failed.
            Console.WriteLine("更新成功");
            Console.WriteLine("更新了{0}文件", changed);
            Console.WriteLine("添加了{0}文件", added);
            Console.ReadLine();
        }

        /// <summary>
        /// On the first call, while the list is still empty, it adds the top-level files, and after
        /// that it adds each subdirectory's files before recursing into it. Because the recursive
        /// call sees a non-empty list, it skips re-adding those files. An exception prints its
        /// message and leaves the rest of that level unscanned, keeping whatever was already
        /// collected.
        /// </summary>
        private static void DirSearch(string baseDir, ref List<string> filePaths)
        {
            try
            {
                if (!filePaths.Any())
                    filePaths.AddRange(Directory.GetFiles(baseDir));
                foreach (var d in Directory.GetDirectories(baseDir))
                {
                    filePaths.AddRange(Directory.GetFiles(d));
                    DirSearch(d, ref filePaths);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
