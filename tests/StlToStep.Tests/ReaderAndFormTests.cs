using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace StlToStep.Tests {
public class StlReaderTests {
	[Fact]
	public void AsciiAndBinaryGiveTheSameCorners() {
		string dir = Meshes.TempDir();
		List<Vec3[]> cube = Meshes.Cube();
		List<Vec3> ascii = StlReader.Read(Meshes.WriteAscii(Path.Combine(dir, "a.stl"), cube));
		List<Vec3> binary = StlReader.Read(Meshes.WriteBinary(Path.Combine(dir, "b.stl"), cube, "solid but binary"));
		Assert.Equal(36, ascii.Count);
		Assert.Equal(cube.SelectMany(t => t), ascii);
		Assert.Equal(ascii, binary);
	}

	[Fact]
	public void DamagedFilesThrow() {
		string dir = Meshes.TempDir();
		string binary = Meshes.WriteBinary(Path.Combine(dir, "b.stl"), Meshes.Cube(), "binary");
		File.WriteAllBytes(binary, File.ReadAllBytes(binary).Take(84 + 50 * 11 + 20).ToArray());
		Assert.Throws<InvalidDataException>(() => StlReader.Read(binary));
		string ascii = Meshes.WriteAscii(Path.Combine(dir, "a.stl"), Meshes.Cube());
		File.WriteAllText(ascii, File.ReadAllText(ascii).Replace("endsolid part", ""));
		Assert.Throws<InvalidDataException>(() => StlReader.Read(ascii));
		File.WriteAllText(ascii, "solid x\n facet normal 0 0 1\n outer loop\n vertex 0 0 zero\n");
		Assert.Throws<InvalidDataException>(() => StlReader.Read(ascii));
	}
}

public class OutputPlannerTests {
	[Fact]
	public void SubfoldersAreMirroredInTheChosenFolder() {
		string dir = Meshes.TempDir();
		Directory.CreateDirectory(Path.Combine(dir, "a"));
		string one = Meshes.WriteAscii(Path.Combine(dir, "a", "x.stl"), Meshes.Cube()), two = Meshes.WriteAscii(Path.Combine(dir, "y.stl"), Meshes.Cube());
		List<OutputJob> jobs = OutputPlanner.Plan(new[] { two, one, one }, Path.Combine(dir, "out"));
		Assert.Equal(new[] { Path.Combine(dir, "out", "a", "x.step"), Path.Combine(dir, "out", "y.step") }, jobs.Select(j => j.Output));
		Assert.Throws<ArgumentException>(() => OutputPlanner.Plan(new[] { one, two }, Path.Combine(dir, "one.step")));
	}
}

public class MainFormTests {
	[Fact]
	public void StartsWithTheGivenFilesAndTheSystemTheme() {
		string dir = Meshes.TempDir();
		string stl = Meshes.WriteAscii(Path.Combine(dir, "part.stl"), Meshes.Cube());
		File.WriteAllText(Path.Combine(dir, "notes.txt"), "no STL");
		try {
			using (var form = new MainForm(new[] { stl, Path.Combine(dir, "notes.txt") }, () => true)) {
				Assert.True(Theme.IsDark);
				Assert.Equal(Theme.Background, form.BackColor);
				var list = Find<System.Windows.Forms.ListBox>(form).Single();
				Assert.Equal(new[] { stl }, list.Items.Cast<FileEntry>().Select(e => e.Path));
				Assert.Equal(Theme.Card, list.BackColor);
				Theme.SetDark(false);
				Assert.NotEqual(Theme.Background, form.BackColor);
			}
		} finally { Theme.SetDark(false); }
	}

	[Fact]
	public void DroppedFoldersAddTheirStlFilesOnly() {
		string dir = Meshes.TempDir();
		string stl = Meshes.WriteAscii(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "parts", "sub")).FullName, "part.stl"), Meshes.Cube());
		File.WriteAllText(Path.Combine(dir, "notes.txt"), "no STL");
		using (var form = new WindowJobs(() => false)) {
			form.Drop(Path.Combine(dir, "parts"), Path.Combine(dir, "notes.txt"));
			Assert.Equal(new[] { stl }, form.Files());
		}
	}

	[Fact]
	public void RemovingAndClearingKeepTheStatusLineInStep() {
		string dir = Meshes.TempDir();
		string one = Meshes.WriteAscii(Path.Combine(dir, "one.stl"), Meshes.Cube()), two = Meshes.WriteAscii(Path.Combine(dir, "two.stl"), Meshes.Cube());
		using (var form = new WindowJobs(() => false, one, two)) {
			form.Press("Verwijderen");
			Assert.Equal(new[] { two }, form.Files());
			Assert.Equal("1 bestand klaar om te converteren", form.Status().Text);
			form.Press("Lijst leegmaken");
			Assert.Empty(form.Files());
			Assert.Equal("Nog geen bestanden toegevoegd", form.Status().Text);
			Assert.False(form.Button("Converteren naar STEP").Enabled);
		}
	}

	[Fact]
	public void ThemeFollowsASystemSettingChange() {
		bool dark = false;
		try {
			using (var form = new WindowJobs(() => dark)) {
				Assert.False(Theme.IsDark);
				dark = true;
				form.SettingChanged();
				Assert.True(Theme.IsDark);
				Assert.Equal(Theme.Background, form.BackColor);
			}
		} finally { Theme.SetDark(false); }
	}

	/// <summary>Reaches the window's protected handlers the way the running program calls them.</summary>
	class WindowJobs : MainForm {
		public WindowJobs(Func<bool> dark, params string[] files) : base(files, dark) { }

		public void Drop(params string[] paths) {
			OnDragDrop(new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
		}

		public RoundButton Button(string text) { return Find<RoundButton>(this).Single(b => b.Text == text); }

		public void Press(string text) { InvokeOnClick(Button(text), EventArgs.Empty); }

		public Label Status() { return Find<Label>(Button("Converteren naar STEP").Parent).Single(); }

		public IEnumerable<string> Files() { return Find<ListBox>(this).Single().Items.Cast<FileEntry>().Select(e => e.Path); }

		public void SettingChanged() {
			Message setting = Message.Create(Handle, 0x1A, IntPtr.Zero, IntPtr.Zero);
			WndProc(ref setting);
			Application.DoEvents();
		}
	}

	static IEnumerable<T> Find<T>(System.Windows.Forms.Control c) {
		foreach (System.Windows.Forms.Control child in c.Controls) {
			if (child is T) yield return (T)(object)child;
			foreach (T t in Find<T>(child)) yield return t;
		}
	}
}
}
