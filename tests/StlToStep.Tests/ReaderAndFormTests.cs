using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

	static IEnumerable<T> Find<T>(System.Windows.Forms.Control c) {
		foreach (System.Windows.Forms.Control child in c.Controls) {
			if (child is T) yield return (T)(object)child;
			foreach (T t in Find<T>(child)) yield return t;
		}
	}
}
}
