/*
 * Shows a CorelDRAW file's preview image and metadata in a WPF window, and can register itself as
 * a shell verb for .cdr files. LoadFile is the main path. It asks CdrReader about the header.
 * Package files are then read through PackageArchive: the thumbnail entry goes to PreviewImage and
 * metadata.xml is spread over three labels and InfoTree, with AddXmlNode building nested items.
 * The other branch builds a bitmap from a DISP block. iPreview and sFileName carry state from
 * LoadFile to the paging methods, which reopen the archive on each step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;

namespace CDRviewerX
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public sealed partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
			// The file passed at startup is loaded only after the window has loaded.
			Loaded += new RoutedEventHandler(MainWindow_Loaded);
		}

		void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// The Properties indexer gives null for an absent key, so a start without that entry
			// leaves the window empty.
			if (Application.Current.Properties["ArgFilePath"] == null)
			{
				return;
			}
			sFileName = Application.Current.Properties["ArgFilePath"].ToString();
			PathTextBox.Text = sFileName;
			LoadFile(sFileName);
		}

		/// <summary>
		/// Path of the file last loaded; the paging methods reopen the archive from it.
		/// </summary>
		string sFileName = String.Empty;
		string sFileType = String.Empty;
		/// <summary>
		/// -1 means paging is off, 0 means the package thumbnail is shown, and n ≥ 1 means page n
		/// is shown.
		/// </summary>
		int iPreview = -1;

		private void OpenButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				OpenFileDialog ofd = new OpenFileDialog();
				ofd.DefaultExt = "cdr";
				ofd.Filter = "CorelDRAW 文件 (*.cdr)|*.cdr";
				// ShowDialog returns false on cancel, which keeps the current file and view.
				if (ofd.ShowDialog().Value == false)
				{
					return;
				}
				PathTextBox.Text = ofd.FileName;
				sFileName = ofd.FileName;
				// LoadFile only adds to InfoTree, so entries from the previous file are removed
				// here.
				InfoTree.Items.Clear();
				LoadFile(ofd.FileName);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "CDR 查看器", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Maps one XML element onto tree items. An element whose only child is text becomes a leaf
		/// "name = text", or just the text for li and Name. A Bag adds no item of its own, so its
		/// children join the parent. Any other element gets an item headed by its local name. Nodes
		/// with no children add nothing. Example: Keywords holding a Bag with li "a" and li "b"
		/// gives item Keywords with leaves "a" and "b".
		/// </summary>
		private void AddXmlNode(XmlNode xmlNode, TreeViewItem parentItem)
		{
			if (xmlNode.ChildNodes.Count == 1)
			{
				if (xmlNode.ChildNodes[0].NodeType == XmlNodeType.Text)
				{
					if (xmlNode.LocalName == "li" || xmlNode.LocalName == "Name")
					{
						parentItem.Items.Add(xmlNode.InnerText);
					}
					else
					{
						parentItem.Items.Add(xmlNode.LocalName + " = " + xmlNode.InnerText);
					}
				}
				else if (xmlNode.ChildNodes[0].NodeType == XmlNodeType.Element)
				{
					if (xmlNode.LocalName == "Bag")
					{
						AddXmlNode(xmlNode.ChildNodes[0], parentItem);
					}
					else
					{
						TreeViewItem newChild = new TreeViewItem();
						newChild.Header = xmlNode.LocalName;
						parentItem.Items.Add(newChild);
						AddXmlNode(xmlNode.ChildNodes[0], newChild);
					}
				}
			}
			else if (xmlNode.ChildNodes.Count > 1)
			{
				if (xmlNode.LocalName == "Bag")
				{
					foreach (XmlNode newNode in xmlNode.ChildNodes)
					{
						AddXmlNode(newNode, parentItem);
					}
				}
				else
				{
					TreeViewItem newChild = new TreeViewItem();
					newChild.Header = xmlNode.LocalName;
					parentItem.Items.Add(newChild);
					foreach (XmlNode newNode in xmlNode.ChildNodes)
					{
						AddXmlNode(newNode, newChild);
					}
				}
			}
		}

		private BitmapImage LoadBitmap(byte[] data)
		{
			BitmapImage newPreview = new BitmapImage();
			// StreamSource must be set between BeginInit and EndInit for the image to decode from
			// the array.
			newPreview.BeginInit();
			newPreview.StreamSource = new MemoryStream(data);
			newPreview.EndInit();
			return newPreview;
		}

		private void LoadFile(string filePath)
		{
		if (File.Exists(filePath) == false)
		{
			return;
		}
		try
		{
			// Reset first so paging stays disabled unless a thumbnail entry is found below, and so
			// no preview or label of the previous file stays on screen.
			iPreview = -1;
			PreviewImage.Source = null;
			PreviewCaption.Text = String.Empty;
			VersionText.Text = String.Empty;
			ProgramText.Text = String.Empty;
			AuthorText.Text = String.Empty;

			CdrReader reader = new CdrReader();
			// The using closes the file also when a read below throws.
			using (reader.OpenFile(filePath))
			{
			// A zero result takes the package branch: the reader is closed and the same path is
			// reopened as an archive.
			if (reader.ReadCdrHeader() == 0)
			{
				reader.CloseFile();

				using (PackageArchive archive = PackageArchive.Open(filePath, FileAccess.Read))
				{
				List<PackageArchive.ArchiveEntry> list = archive.ReadCentralDir();

				foreach (PackageArchive.ArchiveEntry item in list)
				{
					// The loop does not break, so if several entries match, the last one in
					// directory order is the one left on screen.
					if (System.IO.Path.GetFileName(item.FilenameInZip) == "thumbnail.bmp" || System.IO.Path.GetFileName(item.FilenameInZip) == "thumbnail.png")
					{
						MemoryStream thumbnail = new MemoryStream();
						archive.ExtractFile(item, thumbnail);
						PreviewImage.Source = LoadBitmap(thumbnail.ToArray());
						PreviewCaption.Text = "缩略图";
						// Enables paging; ShowNextPage will look for page1 next.
						iPreview = 0;
					}
					if (System.IO.Path.GetFileName(item.FilenameInZip) == "metadata.xml")
					{
						MemoryStream metadata = new MemoryStream();
						archive.ExtractFile(item, metadata);
						XmlDocument xmlDocument = new XmlDocument();
						// With no resolver, the parser does not fetch external resources named in
						// the XML.
						xmlDocument.XmlResolver = null;
						xmlDocument.Load(new MemoryStream(metadata.ToArray()));
						// Fixed path: second top-level node (index 1), then its first child twice.
						// If the layout differs, a null or missing node throws, and the outer
						// catch reports it.
						XmlNode metaRoot = xmlDocument.ChildNodes[1].ChildNodes[0].ChildNodes[0];
						foreach (XmlNode node in metaRoot.ChildNodes)
						{
							// Element without children: shown only when it has text.
							if (node.ChildNodes.Count == 0)
							{
								if (node.InnerText.Length > 0)
								{
									InfoTree.Items.Add(node.LocalName + " = " + node.InnerText);
								}
							}
							else if (node.ChildNodes.Count == 1)
							{
								if (node.ChildNodes[0].NodeType == XmlNodeType.Text)
								{
									switch (node.LocalName)
									{
										// These keys are dropped on purpose; the break keeps them
										// out of the default branch that lists them in the tree.
										case "ProductId":
											break;
										case "AppVersion":
											break;
										case "Platform":
											break;
										case "Locale":
											break;
										case "Language":
											break;
										case "DocID":
											break;
										case "PageWidth":
											break;
										case "PageHeight":
											break;
										case "Author":
											AuthorText.Text = "作者: " + node.InnerText;
											break;
										case "LastAuthor":
											// Appends, so this relies on Author appearing earlier
											// in the metadata. Otherwise the text is added to an
											// empty label.
											AuthorText.Text += " / " + node.InnerText;
											break;
										case "CoreVersion":
											// A value shorter than two characters throws here, and
											// the remaining metadata is not shown.
											VersionText.Text = "文件版本: " + node.InnerText.Substring(0, 2);
											break;
										case "ProductName":
											ProgramText.Text = "创建程序: " + node.InnerText;
											break;
										case "BuildNumber":
											// Appends, so the build number follows the product
											// name only if ProductName came first.
											ProgramText.Text += " (" + node.InnerText + ")";
											break;
										default:
											InfoTree.Items.Add(node.LocalName + " = " + node.InnerText);
											break;
									}
								}
								else if (node.ChildNodes[0].NodeType == XmlNodeType.Element)
								{
									// Element with one element child: a top-level item, then
									// AddXmlNode, which may flatten a Bag into it.
									TreeViewItem newRoot = new TreeViewItem();
									newRoot.Header = node.LocalName;
									InfoTree.Items.Add(newRoot);
									AddXmlNode(node.ChildNodes[0], newRoot);
								}
							}
							else if (node.ChildNodes.Count > 1)
							{
								TreeViewItem newRoot = new TreeViewItem();
								newRoot.Header = node.LocalName;
								InfoTree.Items.Add(newRoot);
								foreach (XmlNode xn in node.ChildNodes)
								{
									AddXmlNode(xn, newRoot);
								}
							}
						}
					}
				}
				}
			}
			else
			{
				// Branch for a non-zero header result; iPreview stays -1, so the paging keys and
				// buttons do nothing.
				int uVer;
				int uSize;
				reader.ReadHeaderPair(out uVer, out uSize);
				reader.FourCcToString(uVer);
				reader.ReadBlock(out uVer, uSize);
				// Integer division: 1350 gives "13".
				VersionText.Text = "文件版本: " + (uVer / 100).ToString();

				reader.ReadHeaderPair(out uVer, out uSize);
				// The second block's four-character code picks whether a preview can be built.
				string sSecondType = reader.FourCcToString(uVer);
				if (sSecondType == "DISP")
				{
					reader.ReadBlock(out uVer, uSize);
					// The new buffer is 10 bytes longer than Payload, because the source is copied
					// from offset 2 to offset 12. For a 100-byte Payload the buffer is 110 bytes,
					// and 98 bytes fill positions 12 through 109.
					byte[] newPreview = new byte[reader.Payload.Length + 10];
					newPreview[0] = 0x42;
					newPreview[1] = 0x4D;
					newPreview[2] = 0xEE;
					newPreview[3] = 0x04;
					for (int i = 4; i < 10; i++)
					{
						newPreview[i] = 0;
					}
					newPreview[10] = 62;
					newPreview[11] = 0;
					Array.Copy(reader.Payload, 2, newPreview, 12, reader.Payload.Length - 2);
					PreviewImage.Source = LoadBitmap(newPreview);
					PreviewCaption.Text = "old thumbnail";
					AuthorText.Text = "作者:";
					ProgramText.Text = "程序:";
				}
				else
				{
					// With no preview, this note in the tree is all the user sees.
					InfoTree.Items.Add("无预览");
				}
				reader.CloseFile();
			}
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.ToString(), "CDR 查看器", MessageBoxButton.OK, MessageBoxImage.Hand);
		}
		}

		/// <summary>
		/// Steps back one image. Index 1 returns to the thumbnail, and at 0 or -1 nothing happens.
		/// If no entry matches, iPreview is unchanged.
		/// </summary>
		private void ShowPreviousPage()
		{
			try
			{
				if (iPreview == -1)
				{
					return;
				}
				if (iPreview == 0)
				{
					return;
				}
				int newIndex = iPreview - 1;
				string fileNameBmp;
				if (newIndex == 0)
				{
					fileNameBmp = "thumbnail.bmp";
				}
				else
				{
					// Invariant culture keeps the digits ASCII in any locale, so "page2.bmp"
					// matches the entry name.
					fileNameBmp = "page" + newIndex.ToString(CultureInfo.InvariantCulture) + ".bmp";
				}
				string fileNamePng;
				if (newIndex == 0)
				{
					fileNamePng = "thumbnail.png";
				}
				else
				{
					fileNamePng = "page" + newIndex.ToString(CultureInfo.InvariantCulture) + ".png";
				}
				using (PackageArchive archive = PackageArchive.Open(sFileName, FileAccess.Read))
				{
				List<PackageArchive.ArchiveEntry> list = archive.ReadCentralDir();
				foreach (PackageArchive.ArchiveEntry item in list)
				{
					if (System.IO.Path.GetFileName(item.FilenameInZip) == fileNameBmp || System.IO.Path.GetFileName(item.FilenameInZip) == fileNamePng)
					{
						MemoryStream thumbnail = new MemoryStream();
						archive.ExtractFile(item, thumbnail);
						PreviewImage.Source = LoadBitmap(thumbnail.ToArray());
						// The caption uses the bmp name; "page2.bmp" and "page2.png" both give
						// "page2".
						PreviewCaption.Text = System.IO.Path.GetFileNameWithoutExtension(fileNameBmp);
						iPreview = newIndex;
						break;
					}
				}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "CDR 查看器", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Steps forward with no upper bound: when page n+1 is absent, nothing matches, so iPreview
		/// and the image stay as they are.
		/// </summary>
		private void ShowNextPage()
		{
			try
			{
				if (iPreview == -1)
				{
					return;
				}
				int newIndex = iPreview + 1;
				string fileNameBmp = "page" + newIndex.ToString(CultureInfo.InvariantCulture) + ".bmp";
				string fileNamePng = "page" + newIndex.ToString(CultureInfo.InvariantCulture) + ".png";
				using (PackageArchive archive = PackageArchive.Open(sFileName, FileAccess.Read))
				{
				List<PackageArchive.ArchiveEntry> list = archive.ReadCentralDir();
				foreach (PackageArchive.ArchiveEntry item in list)
				{
					if (System.IO.Path.GetFileName(item.FilenameInZip) == fileNameBmp || System.IO.Path.GetFileName(item.FilenameInZip) == fileNamePng)
					{
						MemoryStream thumbnail = new MemoryStream();
						archive.ExtractFile(item, thumbnail);
						PreviewImage.Source = LoadBitmap(thumbnail.ToArray());
						PreviewCaption.Text = System.IO.Path.GetFileNameWithoutExtension(fileNameBmp);
						iPreview = newIndex;
						break;
					}
				}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "CDR 查看器", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		private void PreviousButton_Click(object sender, RoutedEventArgs e)
		{
			ShowPreviousPage();
		}

		private void NextButton_Click(object sender, RoutedEventArgs e)
		{
			ShowNextPage();
		}

		private void RegisterButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The default value of HKCR\.cdr names the class key under which the verb is
				// added.
				RegistryKey extApp = Registry.ClassesRoot.OpenSubKey(".cdr\\");
				if (extApp == null)
				{
					return;
				}
				string appGroup;
				using (extApp)
				{
				// GetValue gives null when .cdr has no default value, and ToString then throws
				// into the catch below.
				appGroup = extApp.GetValue(null).ToString();
				}
				extApp = Registry.ClassesRoot.CreateSubKey(appGroup + "\\shell\\使用 CDRviewerX 查看\\command\\");
				if (extApp == null)
				{
					return;
				}
				using (extApp)
				{
				string assemblyLocation = Assembly.GetExecutingAssembly().Location;
				// Quoting both the program path and %1 keeps paths with spaces as single
				// arguments; Explorer puts the file in for %1, and MainWindow_Loaded reads it.
				extApp.SetValue(null, "\"" + assemblyLocation + "\" \"%1\"");
				}
				MessageBox.Show("添加成功", "CDR 查看器", MessageBoxButton.OK);
			}
			catch (Exception ex)
			{
				// Writing under HKCR usually needs elevation, hence the hint.
				MessageBox.Show(ex.Message + "\n提示: 请以管理员方式运行", "CDR 查看器", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}

		private void LinkImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Nothing sets sFileType, and an empty name makes Process.Start throw.
			if (sFileType.Length == 0)
			{
				return;
			}
			System.Diagnostics.Process.Start(sFileType);
		}

		/// <summary>
		/// PageUp and PageDown page like the buttons; Escape closes the window.
		/// </summary>
		private void RootWindow_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Close();
			}
			if (e.Key == Key.PageUp)
			{
				ShowPreviousPage();
			}
			if (e.Key == Key.PageDown)
			{
				ShowNextPage();
			}
		}
	}
}
