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
    public static PackageArchive smethod_2(string path, FileAccess access)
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
    public List<PackageArchive.ArchiveEntry> method_3()
    {
        List<PackageArchive.ArchiveEntry> list = new List<PackageArchive.ArchiveEntry>();
        foreach (ZipArchiveEntry entry in this.zipArchive.Entries)
        {
            PackageArchive.ArchiveEntry item = new PackageArchive.ArchiveEntry();
            item.string_0 = entry.FullName;
            item.zipEntry = entry;
            list.Add(item);
        }
        return list;
    }
    public void method_5(PackageArchive.ArchiveEntry entry, Stream stream)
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
        public string string_0;
        internal ZipArchiveEntry zipEntry;
    }
}
