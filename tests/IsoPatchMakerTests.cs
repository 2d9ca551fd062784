/*
 * Drives the IsoPatchMaker form end to end. Each test builds an old and a new disc image with
 * genisoimage through Ui, fills the two path boxes, clicks the make-patch button and collects any
 * message box text. ReadPatch then walks patch.dnr and checks every stored piece against the bytes
 * the test put into newFiles, so the assertions compare short token strings per path. Each test
 * gets its own form and temporary folder, and Dispose removes both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ISOGEN;
using Xunit;

public class IsoPatchMakerTests : IDisposable {
	readonly string dir = Ui.TempDir();
	readonly IsoPatchMaker form = new IsoPatchMaker();
	readonly Dictionary<string, byte[]> newFiles = new Dictionary<string, byte[]>();

	public IsoPatchMakerTests() {
		form.Show();
	}

	public void Dispose() {
		form.Dispose();
		Directory.Delete(dir, true);
	}

	/// <summary>Clicks 生成补丁 on the two paths and returns the messages shown.</summary>
	List<string> MakePatch(string oldIso, string newIso) {
		Ui.Get<TextBox>(form, "txtOldIso").Text = oldIso;
		Ui.Get<TextBox>(form, "txtNewIso").Text = newIso;
		List<string> said = new List<string>();
		// The timer is armed before the click because the message box is modal, and PerformClick
		// returns only after OK is clicked.
		Ui.ClickOkOnNextMessage(said);
		Ui.Get<Button>(form, "btnMakePatch").PerformClick();
		return said;
	}

	static int BigEndian(byte[] p, int at) {
		// Reads four bytes as a big-endian int, so 00 00 01 F4 gives 500; the head field at offset
		// 4 is read little-endian instead.
		return p[at] << 24 | p[at + 1] << 16 | p[at + 2] << 8 | p[at + 3];
	}

	/// <summary>
	/// Reads patch.dnr into each path's record, as "FF", "FB D FC" and the like (D for an offset and
	/// size of stored data), checking each stored piece against the new file's bytes at that point.
	/// </summary>
	Dictionary<string, string> ReadPatch() {
		byte[] p = File.ReadAllBytes(Path.Combine(dir, "patch.dnr"));
		Assert.Equal("DNR@", Encoding.ASCII.GetString(p, 0, 4));
		// head is both where the record stream must end, checked after the loop, and the base that
		// stored offsets count from; done is the byte position reached in the current file.
		int head = BitConverter.ToInt32(p, 4), at = 8, done = 0;
		Dictionary<string, string> records = new Dictionary<string, string>();
		string name = null;
		// FD ends the stream; FA starts a path's record, FE is followed by another path, FB
		// advances one 2048-byte sector, FC advances by a four-byte count, and other bytes such as
		// FF, F0 and F1 are kept as plain tokens.
		for (int b = p[at++]; b != 0xFD; b = p[at++]) {
			string token = b.ToString("X2");
			if (b == 0xFA || b == 0xFE) {
				string path = Encoding.ASCII.GetString(p, at + 1, p[at]);
				at += 1 + p[at];
				if (b == 0xFE) token += " " + path;
				else {
					Assert.DoesNotContain(path, records.Keys);
					name = path;
					records[name] = "";
					done = 0;
					continue;
				}
			}
			else if (b == 0xFB) done += 2048;
			else if (b == 0xFC) { done += BigEndian(p, at); at += 4; }
			else if (b == 0x00) {
				// A data piece takes eight bytes: its 0x00 marker is the top byte of the offset,
				// so reading starts at at - 1, then four bytes of size follow, and at += 7 steps
				// past the rest.
				int offset = BigEndian(p, at - 1), size = BigEndian(p, at + 3);
				Assert.Equal(newFiles[name.Substring(1).Replace('\\', '/')].Skip(done).Take(size), p.Skip(head + offset).Take(size));
				done += size;
				at += 7;
				token = "D";
			}
			records[name] = (records[name] + " " + token).Trim();
		}
		Assert.Equal(head, at);
		return records;
	}

	[Fact]
	public void PatchRecordsEachFileOfTheNewImage() {
		Dictionary<string, byte[]> oldFiles = new Dictionary<string, byte[]> {
			{ "SAME.BIN", Ui.Letters(5000, 1) }, { "CHG.BIN", Ui.Letters(6144, 2) }, { "SHORT.BIN", Ui.Letters(5000, 3) },
			{ "GROW.BIN", Ui.Letters(3000, 4) }, { "EMPTY.BIN", Ui.Letters(100, 5) }, { "SUB/SAME.BIN", Ui.Letters(10, 8) } };
		byte[] changed = (byte[])oldFiles["CHG.BIN"].Clone();
		changed[3000] = (byte)'a';
		newFiles["SAME.BIN"] = oldFiles["SAME.BIN"];
		newFiles["CHG.BIN"] = changed;
		newFiles["SHORT.BIN"] = oldFiles["SHORT.BIN"].Take(3000).ToArray();
		newFiles["GROW.BIN"] = oldFiles["GROW.BIN"].Concat(Ui.Letters(4000, 6)).ToArray();
		newFiles["EMPTY.BIN"] = new byte[0];
		newFiles["NEW.BIN"] = Ui.Letters(3000, 7);
		newFiles["SUB/SAME.BIN"] = Ui.Letters(10, 9);
		string oldIso = Ui.MakeIso(dir, "old.iso", "", oldFiles);
		string newIso = Ui.MakeIso(dir, "new.iso", "-XA", newFiles);

		Assert.Equal(new[] { "补丁制作完毕" }, MakePatch(oldIso, newIso));

		Dictionary<string, string> records = ReadPatch();
		Assert.Equal(newFiles.Keys.Select(k => "\\" + k.Replace('/', '\\')).OrderBy(k => k), records.Keys.OrderBy(k => k));
		// Each path is matched whole: \SAME.BIN is not compared with \SUB\SAME.BIN.
		Assert.Equal("FF", records["\\SAME.BIN"]);
		Assert.Equal("D", records["\\SUB\\SAME.BIN"]);
		// Byte 3000 of the 6144-byte file lies in its second sector (2048 to 4095), so only that
		// sector is stored, between two unchanged ones.
		Assert.Equal("FB D FB", records["\\CHG.BIN"]);
		// The new SHORT.BIN is the first 3000 bytes of the old one, so its first sector is kept
		// and FC advances over the rest with no stored data.
		Assert.Equal("FB FC", records["\\SHORT.BIN"]);
		Assert.Equal("FB D", records["\\GROW.BIN"]);
		Assert.Equal("F0", records["\\EMPTY.BIN"]);
		Assert.Equal("F1 D", records["\\NEW.BIN"]);
		// A successful run leaves neither Head.bin nor Data.bin in the patch's folder, and it
		// closes the form.
		Assert.False(File.Exists(Path.Combine(dir, "Head.bin")));
		Assert.False(File.Exists(Path.Combine(dir, "Data.bin")));
		Assert.True(form.IsDisposed);
	}

	[Fact]
	public void EntriesSharingASectorAreStoredOnceAndLinked() {
		byte[] a = Ui.Letters(3000, 1), b = Ui.Letters(3000, 2), b2 = (byte[])b.Clone();
		b2[2999] = (byte)'a';
		Dictionary<string, byte[]> oldFiles = new Dictionary<string, byte[]> { { "A1.BIN", a }, { "B1.BIN", b2 }, { "SUB/B1.BIN", b } };
		newFiles["A1.BIN"] = a;
		newFiles["A2.BIN"] = a;
		newFiles["B1.BIN"] = b;
		newFiles["B2.BIN"] = b;
		string oldIso = Ui.MakeIso(dir, "old.iso", "", oldFiles);
		string newIso = Ui.MakeIso(dir, "new.iso", "", newFiles, "A2.BIN", "B2.BIN");

		MakePatch(oldIso, newIso);

		Dictionary<string, string> records = ReadPatch();
		// The old image holds A1 as it is, but B1 with another last byte (its SUB\B1.BIN is another file).
		Assert.Equal("FF", records["\\A1.BIN"]);
		// A2 is a hard link to A1 in the new image, so its record holds only FE and the path of
		// A1.
		Assert.Equal("FE \\A1.BIN", records["\\A2.BIN"]);
		Assert.Equal("FB D", records["\\B1.BIN"]);
		Assert.Equal("FE \\B1.BIN", records["\\B2.BIN"]);
	}

	[Fact]
	public void AnOldPathThatIsNoDiscImageGivesAMessageAndNoPatch() {
		newFiles["NEW.BIN"] = Ui.Letters(10, 1);
		string newIso = Ui.MakeIso(dir, "new.iso", "", newFiles);
		string junk = Path.Combine(dir, "junk.iso");
		File.WriteAllBytes(junk, Ui.Letters(10000, 2));

		Assert.Equal(new[] { "不是标准的PSPISO镜像!" }, MakePatch(junk, newIso));
		Assert.False(File.Exists(Path.Combine(dir, "patch.dnr")));
		Assert.False(form.IsDisposed);
	}

	[Fact]
	public void BrowseFillsEachPathAndCancelClearsIt() {
		string iso = Path.Combine(dir, "x.iso");
		File.WriteAllText(iso, "x");
		foreach (string side in new[] { "Old", "New" }) {
			Ui.Browse(form, "btnBrow" + side + "Iso", iso);
			Assert.Equal(iso, Ui.Get<TextBox>(form, "txt" + side + "Iso").Text);
			Ui.Browse(form, "btnBrow" + side + "Iso", null);
			Assert.Equal("", Ui.Get<TextBox>(form, "txt" + side + "Iso").Text);
		}
	}
}
