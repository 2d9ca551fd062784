/*
 * Test helpers: small disc images made by genisoimage from folders the tests fill, and a user's
 * answer to the next modal window (message box or file dialog) that a click opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Ui {
	public static string TempDir() {
		string dir = Path.Combine(Path.GetTempPath(), "isotest" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>Letters from a fixed seed, so no file starts with bytes that read as a directory record.</summary>
	public static byte[] Letters(int length, int seed) {
		Random r = new Random(seed);
		return Enumerable.Range(0, length).Select(i => (byte)('A' + r.Next(26))).ToArray();
	}

	/// <summary>
	/// Writes the files ("DIR/NAME" in a subfolder) into an empty folder, each name listed in links
	/// as a hard link to the file before it; genisoimage then makes dir/name from that folder.
	/// </summary>
	public static string MakeIso(string dir, string name, string options, Dictionary<string, byte[]> files, params string[] links) {
		string src = Path.Combine(dir, name + "_files"), last = null;
		foreach (KeyValuePair<string, byte[]> f in files) {
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(src, f.Key)));
			if (links.Contains(f.Key))
				Run("ln", "\"" + Path.Combine(src, last) + "\" \"" + Path.Combine(src, f.Key) + "\"");
			else
				File.WriteAllBytes(Path.Combine(src, f.Key), f.Value);
			last = f.Key;
		}
		string iso = Path.Combine(dir, name);
		Run("genisoimage", "-quiet " + options + " -o \"" + iso + "\" \"" + src + "\"");
		return iso;
	}

	public static void Run(string file, string args) {
		Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
		p.WaitForExit();
		Assert.Equal(0, p.ExitCode);
	}

	static Timer pending;

	/// <summary>Acts on the next window that opens, from a timer that ticks inside its modal loop; an earlier wait that saw no window ends.</summary>
	public static void OnNextDialog(Action<Form> answer) {
		Form[] before = Application.OpenForms.Cast<Form>().ToArray();
		if (pending != null) pending.Dispose();
		Timer t = pending = new Timer { Interval = 100 };
		t.Tick += (s, e) => {
			Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible);
			if (dialog == null) return;
			t.Dispose();
			answer(dialog);
		};
		t.Start();
	}

	/// <summary>Reads the next message box's text into said and clicks its OK.</summary>
	public static void ClickOkOnNextMessage(List<string> said) {
		OnNextDialog(box => {
			said.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
			Click(box, "OK");
		});
	}

	/// <summary>Clicks the form's button, then in the file dialog it opens types path as the file name and clicks Open, or clicks Cancel when path is null.</summary>
	public static void Browse(Form form, string button, string path) {
		OnNextDialog(dialog => {
			if (path != null)
				dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
			Click(dialog, path != null ? "Open" : "Cancel");
		});
		Get<Button>(form, button).PerformClick();
	}

	public static void Click(Form form, string text) {
		form.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
	}

	public static T Get<T>(Form form, string name) where T : Control {
		return (T)form.Controls.Find(name, true)[0];
	}
}
