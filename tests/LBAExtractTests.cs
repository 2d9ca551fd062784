/*
 * Tests the LBAExtract Form1 on small genisoimage images. The tests check the listed sector, size
 * and record offset of each file, the directory spans from extractDirInfo, the handling of files
 * that are not disc images, and how drag-and-drop and the browse dialog fill the path box and
 * enable export.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LBAExtract;
using Xunit;

public class LBAExtractTests : IDisposable {
	readonly string dir = Ui.TempDir();
	readonly Form1 form = new Form1();
	readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

	public LBAExtractTests() {
		form.Show();
	}

	public void Dispose() {
		form.Dispose();
		Directory.Delete(dir, true);
	}

	/// <summary>A root file with a hard link to it, an empty file, and a subdirectory with a three-sector file.</summary>
	string Image(string options) {
		files["A.BIN"] = Ui.Letters(5, 1);
		files["A2.BIN"] = files["A.BIN"];
		files["EMPTY.BIN"] = new byte[0];
		files["SUB/B.TXT"] = Ui.Letters(5000, 2);
		return Ui.MakeIso(dir, "game.iso", options, files, "A2.BIN");
	}

	/// <summary>Each line's sector and size hold the file's bytes, its offset holds that sector, and the lines come sorted.</summary>
	void CheckList(string iso, IList lines) {
		byte[] image = File.ReadAllBytes(iso);
		// Lines have the form SECTOR|SIZE|OFFSET|PATH, with the first three as eight uppercase hex
		// digits; the paths must come in this order, and an ordinal sort of the whole lines must
		// not change it.
		Assert.Equal(new[] { "\\A.BIN", "\\A2.BIN", "\\EMPTY.BIN", "\\SUB\\B.TXT" }, lines.Cast<string>().Select(l => l.Split('|')[3]));
		Assert.Equal(lines.Cast<string>().OrderBy(l => l, StringComparer.Ordinal), lines.Cast<string>());
		foreach (string line in lines) {
			string[] parts = line.Split('|');
			Assert.All(parts.Take(3), p => Assert.Matches("^[0-9A-F]{8}$", p));
			int sector = Convert.ToInt32(parts[0], 16), size = Convert.ToInt32(parts[1], 16), offset = Convert.ToInt32(parts[2], 16);
			// A file's bytes start at sector * 2048, so sector 24 gives byte 49152; size limits
			// the comparison, so EMPTY.BIN compares nothing.
			Assert.Equal(files[parts[3].Substring(1).Replace('\\', '/')], image.Skip(sector * 2048).Take(size));
			// offset is a byte position in the image whose four little-endian bytes hold the
			// sector again.
			Assert.Equal(sector, BitConverter.ToInt32(image, offset));
		}
	}

	[Fact]
	public void ExportWritesTheSortedListBesideTheImage() {
		string iso = Image("");
		Ui.Get<TextBox>(form, "txtISO").Text = iso;
		Ui.Get<Button>(form, "btnExtract").Enabled = true;
		List<string> said = new List<string>();
		Ui.ClickOkOnNextMessage(said);
		Ui.Get<Button>(form, "btnExtract").PerformClick();
		Assert.Equal(new[] { "game_LBA.TXT导出完毕！" }, said);
		string text = File.ReadAllText(Path.Combine(dir, "game_LBA.TXT"));
		// Every line ends with CRLF, the last one included, so the final two characters are cut
		// before splitting.
		Assert.EndsWith("\r\n", text);
		CheckList(iso, text.Substring(0, text.Length - 2).Split(new[] { "\r\n" }, StringSplitOptions.None));
	}

	/// <summary>The export test reads plain 34-byte records; this one reads 48-byte XA records.</summary>
	[Fact]
	public void ExtractLBAReadsXARecords() {
		string iso = Image("-XA");
		CheckList(iso, form.extractLBA(iso));
	}

	[Fact]
	public void ExtractDirInfoGivesWhereEachDirectorysEntriesStartAndEnd() {
		string iso = Image("");
		// Sector 16 holds the primary volume descriptor; its root directory record starts at byte
		// 156, and the root's extent sector is the little-endian int two bytes into that record.
		int root = BitConverter.ToInt32(File.ReadAllBytes(iso), 16 * 2048 + 156 + 2);
		Dictionary<string, Form1.DirInfo> info = form.extractDirInfo(iso);
		// For the root, 68 + 40 + 42 + 44 + 36 = 230 gives the end, and 2048 - 230 = 1818 gives
		// the rest checked below.
		Assert.Equal(new[] { "\\", "\\SUB\\" }, info.Keys);
		// Past "." and ".." (34 bytes each): records of 40, 42, 44 and 36 bytes at the root, one of
		// 40 in SUB; each gap runs to the next sector, where the next directory or the data begins.
		Assert.Equal(new[] { root * 2048 + 68, root * 2048 + 230, 1818 }, new[] { info["\\"].nStartPosition, info["\\"].nEndPosition, info["\\"].nRest });
		// SUB's entries are in the sector after the root's: 2048 + 68 = 2116 is its start, one
		// 40-byte record ends it at 2156, and 2048 - 108 = 1940 is left.
		Assert.Equal(new[] { root * 2048 + 2116, root * 2048 + 2156, 1940 }, new[] { info["\\SUB\\"].nStartPosition, info["\\SUB\\"].nEndPosition, info["\\SUB\\"].nRest });
	}

	[Fact]
	public void AFileThatIsNoDiscImageGivesAMessageAndDisablesExport() {
		string junk = Path.Combine(dir, "junk.iso");
		File.WriteAllBytes(junk, Ui.Letters(10000, 3));
		List<string> said = new List<string>();
		Ui.ClickOkOnNextMessage(said);
		// Both the direct call and the export click show the message; the click also disables
		// export and writes no list.
		Assert.Null(form.extractLBA(junk));
		Ui.Get<TextBox>(form, "txtISO").Text = junk;
		Ui.Get<Button>(form, "btnExtract").Enabled = true;
		Ui.ClickOkOnNextMessage(said);
		Ui.Get<Button>(form, "btnExtract").PerformClick();
		Assert.Equal(new[] { "不是标准的PSPISO镜像!", "不是标准的PSPISO镜像!" }, said);
		Assert.False(Ui.Get<Button>(form, "btnExtract").Enabled);
		Assert.False(File.Exists(Path.Combine(dir, "junk_LBA.TXT")));
	}

	void Drop(string path) {
		DragEventArgs e = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
		// OnDragEnter and OnDragDrop are protected, so they are called by reflection; the enter
		// step must accept every file drop, and the drop step does the filtering.
		typeof(Control).GetMethod("OnDragEnter", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { e });
		Assert.Equal(DragDropEffects.All, e.Effect);
		typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { e });
	}

	[Fact]
	public void ADroppedIsoFillsThePathAndOtherFilesAreIgnored() {
		string iso = Image("");
		string other = Path.Combine(dir, "readme.txt");
		File.WriteAllText(other, "x");
		Drop(other);
		Drop(Path.Combine(dir, "missing.iso"));
		Assert.Equal("", Ui.Get<TextBox>(form, "txtISO").Text);
		Assert.False(Ui.Get<Button>(form, "btnExtract").Enabled);
		Drop(iso);
		Assert.Equal(iso, Ui.Get<TextBox>(form, "txtISO").Text);
		Assert.True(Ui.Get<Button>(form, "btnExtract").Enabled);
	}

	[Fact]
	public void BrowseFillsThePathAndCancelClearsIt() {
		string iso = Image("");
		Ui.Browse(form, "btnBrow", iso);
		Assert.Equal(iso, Ui.Get<TextBox>(form, "txtISO").Text);
		Assert.True(Ui.Get<Button>(form, "btnExtract").Enabled);
		Ui.Browse(form, "btnBrow", null);
		Assert.Equal("", Ui.Get<TextBox>(form, "txtISO").Text);
		Assert.False(Ui.Get<Button>(form, "btnExtract").Enabled);
	}
}
