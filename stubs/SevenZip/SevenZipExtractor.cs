// Stand-in for the SevenZip library, which no registry serves: the extractor hands the work to
// SharpCompress, which reads 7z and zip in managed code, so no 7z.dll ships.
using System;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace SevenZip
{
    public abstract class SevenZipBase
    {
        protected static string s_sLibraryPath = "";

        public static void SetLibraryPath(string sLibraryPath)
        {
            s_sLibraryPath = sLibraryPath;
        }
    }

    public sealed class SevenZipExtractor : SevenZipBase, IDisposable
    {
        readonly IArchive m_archive;

        // throws when the file is no archive
        public SevenZipExtractor(string sArchiveFullName)
        {
            m_archive = ArchiveFactory.Open(sArchiveFullName);
        }

        public void ExtractArchive(string sDirectory)
        {
            Directory.CreateDirectory(sDirectory);
            foreach (IArchiveEntry entry in m_archive.Entries.Where(e => !e.IsDirectory))
            {
                entry.WriteToDirectory(sDirectory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
            }
        }

        public void Dispose()
        {
            m_archive.Dispose();
        }
    }
}
