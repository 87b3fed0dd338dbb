/*
 * Checks the layout file helpers against the folder given by an Install. Listing keeps only .json
 * files, keyed by base name. Reading a missing name fails with a status, while deleting one still
 * succeeds. Writing creates name.json, and names that climb out of the folder with ".." are
 * refused by read, delete and write.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace QooxdooLayoutService.Tests
{
    public class FileServiceListenerTests
    {
        private readonly string dir;

        public FileServiceListenerTests()
        {
            dir = new Install().JsonDir;
            // xUnit builds a new instance for each test, so this constructor runs before every
            // test and points the shared static DirJsons at this instance's JsonDir.
            Program.GLOBAL_CONTEXT.DirJsons = dir + "/";
        }

        [Fact]
        public void ListsJsonLayoutsAndHandlesMissingOnes()
        {
            string status;
            string content;
            Dictionary<string, bool> names;
            File.WriteAllText(Path.Combine(dir, "form.json"), "{}");
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "");

            Assert.True(FileServiceListener.GetFiles(out status, out names));
            // notes.txt is left out of the keys and form.json appears as "form", so the listing
            // filters on the extension and drops it from each key.
            Assert.Equal(new[] { "form" }, names.Keys);

            Assert.False(FileServiceListener.FileContentRead(out status, out content, "missing"));
            Assert.Equal("Not found: 'missing'", status);
            Assert.True(FileServiceListener.FileDelete(out status, "missing"));
            Assert.True(FileServiceListener.FileContentWrite(out status, "created", "{}"));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(dir, "created.json")));
        }

        [Fact]
        public void RefusesNamesOutsideTheLayoutsFolder()
        {
            string status;
            string content;
            // This is the file that "../x" plus ".json" would reach from dir, since it sits in
            // dir's parent folder.
            string outside = Path.Combine(Path.GetDirectoryName(dir), "x.json");
            File.WriteAllText(outside, "{}");

            Assert.False(FileServiceListener.FileContentRead(out status, out content, "../x"));
            Assert.Contains("Layout name outside of layout directory: '../x'", status);
            Assert.False(FileServiceListener.FileDelete(out status, "../x"));
            Assert.False(FileServiceListener.FileContentWrite(out status, "../x", "changed"));
            // The unchanged content shows that the refused write left the outside file alone.
            Assert.Equal("{}", File.ReadAllText(outside));
        }
    }
}
