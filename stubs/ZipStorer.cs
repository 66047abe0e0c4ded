// Stand-in for the ZipStorer library, which no registry here serves: only the members that
// AbstractServerStarterWorker.Unzip and KonsolenTest call, handing the work on to the
// framework's ZipArchive.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.IO.Compression
{
    public class ZipStorer : IDisposable
    {
        public class ZipFileEntry
        {
            public string FilenameInZip;

            internal ZipArchiveEntry Entry;
        }

        private readonly ZipArchive archive;

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);

        private ZipStorer(ZipArchive archive)
        {
            this.archive = archive;
        }

        public static ZipStorer Open(string filename, FileAccess access)
        {
            return new ZipStorer(new ZipArchive(new FileStream(filename, FileMode.Open, access), ZipArchiveMode.Read));
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            List<ZipFileEntry> entries = new List<ZipFileEntry>();
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                entries.Add(new ZipFileEntry { FilenameInZip = entry.FullName, Entry = entry });
            }
            return entries;
        }

        /// <summary>
        /// A directory entry (its name ends with a slash) creates the folder; a file entry
        /// creates its missing parent folders and overwrites an existing file.
        /// </summary>
        public bool ExtractFile(ZipFileEntry entry, string filename)
        {
            if (entry.FilenameInZip.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(filename);
                return true;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            using (Stream input = entry.Entry.Open())
            using (FileStream output = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                input.CopyTo(output);
            }
            // An archive made on Unix holds the file's mode in the upper half of the external
            // attributes; restoring it keeps an updated java.exe stand-in executable here.
            int mode = (entry.Entry.ExternalAttributes >> 16) & 0x1FF;
            if (mode != 0 && Path.DirectorySeparatorChar == '/')
            {
                chmod(filename, mode);
            }
            return true;
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
