using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

namespace Updater.Tests
{
    public class ProgramTests
    {
        private readonly string _server;
        private readonly string _package;

        public ProgramTests()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            _server = Directory.CreateDirectory(Path.Combine(root, "srv")).FullName;
            _package = Directory.CreateDirectory(Path.Combine(root, "pkg")).FullName;
            File.WriteAllText(Path.Combine(_server, "UpdateList.xml"),
                "<AutoUpdater><Files><File Name=\"a.dll\" Ver=\"1.0.0.9\" /></Files></AutoUpdater>");
            File.WriteAllText(Path.Combine(_package, "a.dll"), "new");
        }

        private string Run()
        {
            var output = new StringWriter();
            // The program reads two lines in this order, server path then package path, so input
            // must be redirected before the entry point is invoked.
            Console.SetIn(new StringReader(_server + "\n" + _package + "\n"));
            Console.SetOut(output);
            Assembly.Load("Updater").EntryPoint.Invoke(null, null);
            return output.ToString();
        }

        private string Ver(string name)
        {
            var xml = new XmlDocument();
            xml.Load(Path.Combine(_server, "UpdateList.xml"));
            // Yields null when no File entry has that name; nested files are listed under their
            // relative path, such as sub\b.dll.
            return xml.SelectSingleNode($"/AutoUpdater/Files/File[@Name='{name}']")?.Attributes["Ver"].Value;
        }

        [Fact]
        public void UpdatesListedFileAndAddsNewOne()
        {
            File.WriteAllText(Path.Combine(_server, "a.dll"), "old");
            Directory.CreateDirectory(Path.Combine(_package, "sub"));
            File.WriteAllText(Path.Combine(_package, "sub", "b.dll"), "b");

            var output = Run();

            Assert.Equal("new", File.ReadAllText(Path.Combine(_server, "a.dll")));
            // The backup folder's name is not known, so it is found by elimination as the only
            // directory besides the added sub folder.
            var backup = Assert.Single(Directory.GetDirectories(_server), d => Path.GetFileName(d) != "sub");
            Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "a.dll")));
            Assert.Equal("1.0.0.10", Ver("a.dll"));
            Assert.Equal("1.0.0.0", Ver(Path.Combine("sub", "b.dll")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(_server, "sub", "b.dll")));
            Assert.Contains("更新了1文件", output);
            Assert.Contains("添加了1文件", output);
        }

        [Fact]
        public void ListedFileMissingOnServerIsStillUpdated()
        {
            // The server has no a.dll here, so the backup fails, yet the file is still copied and
            // its version bumped.
            var output = Run();

            Assert.Contains("备份文件失败", output);
            Assert.Equal("1.0.0.10", Ver("a.dll"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_server, "a.dll")));
        }
    }
}
