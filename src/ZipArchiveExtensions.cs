/*
 * Adds an ExtractToDirectory overload that writes every zip entry under a target folder, creating
 * folders as it goes and passing the overwrite flag to each file it extracts.
 */
using System.IO;
using System.IO.Compression;

namespace MD11InstallManager
{
    public static class ZipArchiveExtensions
    {
        // .NET Framework's ExtractToDirectory cannot overwrite existing files
        public static void ExtractToDirectory(this ZipArchive archive, string destinationDirectoryName, bool overwrite)
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string path = Path.Combine(destinationDirectoryName, entry.FullName);
                if (entry.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    // A zip need not hold entries for parent folders, so each file's folder is
                    // created first.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, overwrite);
                }
            }
        }
    }
}
