/*
 * Checks that the built app carries the compiled main window as a resource, and that
 * PackageArchive lists zip entries in their stored order, returns each entry's exact bytes, lets
 * go of the file on dispose and lets InvalidDataException from a non-zip file reach the caller.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Resources;
using System.Text;
using Xunit;

public class ViewerTests
{
	[Fact]
	public void StartupUriResourceIsBuiltIntoTheApp()
	{
		// App.InitializeComponent sets StartupUri "MainWindow.xaml", which opens this resource.
		using (Stream stream = typeof(PackageArchive).Assembly.GetManifestResourceStream("CDRviewerX.g.resources"))
		using (ResourceReader reader = new ResourceReader(stream))
		{
			IDictionaryEnumerator entries = reader.GetEnumerator();
			bool found = false;
			while (entries.MoveNext())
			{
				// The key is matched in lower case, as it is stored in the compiled resources.
				found |= (string)entries.Key == "mainwindow.baml";
			}
			Assert.True(found);
		}
	}

	[Fact]
	public void PackageArchiveListsAndExtractsEveryEntry()
	{
		string path = Path.GetTempFileName();
		string[] names = { "metadata/metadata.xml", "metadata/thumbnails/thumbnail.bmp", "previews/page1.png" };
		using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Update))
		{
			foreach (string name in names)
			{
				using (Stream entry = zip.CreateEntry(name).Open())
				{
					// The 500 repeated characters give each entry a body that deflate shrinks, so
					// the round trip tests decompression.
					byte[] data = Encoding.UTF8.GetBytes("content of " + name + new string('x', 500));
					entry.Write(data, 0, data.Length);
				}
			}
		}
		using (PackageArchive archive = PackageArchive.Open(path, FileAccess.Read))
		{
			var list = archive.ReadCentralDir();
			// Order matters: entries must come back in the order they were written.
			Assert.Equal(names, list.Select(item => item.FilenameInZip));
			foreach (PackageArchive.ArchiveEntry item in list)
			{
				// A fresh stream per entry keeps each comparison to that entry's bytes alone.
				MemoryStream output = new MemoryStream();
				archive.ExtractFile(item, output);
				Assert.Equal("content of " + item.FilenameInZip + new string('x', 500), Encoding.UTF8.GetString(output.ToArray()));
			}
		}
		// Dispose has closed the file, so nothing holds it any longer.
		using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
		{
		}
		File.Delete(path);
	}

	[Fact]
	public void PackageArchiveRejectsAFileThatIsNoZip()
	{
		string path = Path.GetTempFileName();
		File.WriteAllText(path, "not a zip archive");
		Assert.Throws<InvalidDataException>(() => PackageArchive.Open(path, FileAccess.Read));
		// Deleting only works because Open closed its stream before rethrowing.
		File.Delete(path);
	}
}
