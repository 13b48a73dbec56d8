using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

// Reads the zip archive that holds a new-format .cdr file.
public sealed class PackageArchive : IDisposable
{
    private ZipArchive zipArchive;
    private PackageArchive(ZipArchive archive)
    {
        this.zipArchive = archive;
    }
    public static PackageArchive Open(string path, FileAccess access)
    {
        FileStream stream = new FileStream(path, FileMode.Open, access, FileShare.Read);
        try
        {
            return new PackageArchive(new ZipArchive(stream, ZipArchiveMode.Read));
        }
        catch
        {
            // A file that is no zip throws here; the caller reports it, and the file is not left open.
            stream.Close();
            throw;
        }
    }
    public List<ArchiveEntry> ReadCentralDir()
    {
        List<ArchiveEntry> list = new List<ArchiveEntry>();
        foreach (ZipArchiveEntry entry in this.zipArchive.Entries)
        {
            ArchiveEntry item = new ArchiveEntry();
            item.FilenameInZip = entry.FullName;
            item.zipEntry = entry;
            list.Add(item);
        }
        return list;
    }
    public void ExtractFile(ArchiveEntry entry, Stream stream)
    {
        using (Stream source = entry.zipEntry.Open())
        {
            source.CopyTo(stream);
        }
    }
    public void Dispose()
    {
        // Closes the archive and, with it, the file.
        this.zipArchive.Dispose();
    }

    public sealed class ArchiveEntry
    {
        // The entry's path inside the archive.
        public string FilenameInZip;
        internal ZipArchiveEntry zipEntry;
    }
}
