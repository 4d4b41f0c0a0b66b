/*
 * Tests the ExtractToDirectory extension against an archive built in memory, extracting into a
 * unique temporary folder that Dispose deletes. The test first writes an existing file, then
 * checks that a directory entry becomes an empty folder, that the existing file is replaced, and
 * that a file several folders deep is written with its parent folders created.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace MD11InstallManager.Tests
{
    public class ZipArchiveExtensionsTests : IDisposable
    {
        private readonly string directory = Path.Combine(Path.GetTempPath(), "MD11Tests." + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// The arguments alternate between entry name and entry text, so an odd count would index
        /// past the end.
        /// </summary>
        private static ZipArchive MakeArchive(params string[] namesAndTexts)
        {
            MemoryStream stream = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the writing archive is disposed,
            // which writes out the zip directory. The stream is then rewound and opened again for
            // reading.
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    using (Stream entry = archive.CreateEntry(namesAndTexts[i]).Open())
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
                        entry.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            stream.Position = 0;
            return new ZipArchive(stream, ZipArchiveMode.Read);
        }

        [Fact]
        public void ExtractsNestedEntriesAndReplacesExistingFiles()
        {
            Directory.CreateDirectory(Path.Combine(directory, "SimObjects"));
            File.WriteAllText(Path.Combine(directory, "SimObjects", "aircraft.cfg"), "old");

            // The trailing slash on "SimObjects/Empty/" makes it a directory entry; its empty text
            // only gives it zero bytes.
            using (ZipArchive zip = MakeArchive("SimObjects/Empty/", "", "SimObjects/aircraft.cfg", "new", "SimObjects/Airplanes/MD11/panel.cfg", "panel"))
            {
                zip.ExtractToDirectory(directory, true);
            }

            Assert.True(Directory.Exists(Path.Combine(directory, "SimObjects", "Empty")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(directory, "SimObjects", "aircraft.cfg")));
            Assert.Equal("panel", File.ReadAllText(Path.Combine(directory, "SimObjects", "Airplanes", "MD11", "panel.cfg")));
        }
    }
}
