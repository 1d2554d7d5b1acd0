using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace StlToStep.Tests {
public class ConverterTests {
	readonly string dir = Meshes.TempDir();
	readonly List<string> log = new List<string>();

	ConvertResult Convert(string name, List<Vec3[]> mesh, ConvertOptions opt = null) {
		string input = Meshes.WriteAscii(Path.Combine(dir, name + ".stl"), mesh);
		return new Converter(opt ?? new ConvertOptions(), log.Add).Run(input, Path.Combine(dir, name + ".step"));
	}

	string Step(string name) { return File.ReadAllText(Path.Combine(dir, name + ".step")); }

	static int Count(string text, string entity) { return Regex.Matches(text, "=" + entity + "\\(").Count; }

	[Fact]
	public void CubeBecomesAValidSolidWithSixFaces() {
		ConvertResult r = Convert("cube", Meshes.Cube());
		Assert.Equal(new[] { 6, 12, 8, 0, 12 }, new[] { r.Faces, r.Edges, r.Vertices, r.TriangularFaces, r.InputTriangles });
		Assert.True(r.Solid);
		string text = Step("cube");
		Assert.Contains("FILE_SCHEMA(('AUTOMOTIVE_DESIGN'))", text);
		Assert.Equal(1, Count(text, "CLOSED_SHELL"));
		StepValidator.Validate(Path.Combine(dir, "cube.step"), true);
		Assert.All(log, line => Assert.StartsWith("  ", line));
	}

	[Fact]
	public void BinaryInchCubeIsScaledToMillimetres() {
		string input = Meshes.WriteBinary(Path.Combine(dir, "cube.stl"), Meshes.Cube(), "solid header of a binary file");
		ConvertResult r = new Converter(new ConvertOptions { Scale = 25.4 }, null).Run(input, Path.Combine(dir, "out", "sub", "cube.step"));
		Assert.Equal(6, r.Faces);
		Assert.Equal(254, r.MeshVertices.Max(v => v.Z), 4);
		Assert.Contains("(254.0,254.0,254.0)", File.ReadAllText(Path.Combine(dir, "out", "sub", "cube.step")));
	}

	[Fact]
	public void WithoutMergingEveryTriangleIsAFacetFace() {
		ConvertResult r = Convert("cube", Meshes.Cube(), new ConvertOptions { MergePlanar = false });
		Assert.Equal(new[] { 12, 18, 12 }, new[] { r.Faces, r.Edges, r.TriangularFaces });
		Assert.All(r.TriangleKinds, k => Assert.Equal(TriangleKind.Facet, k));
	}

	[Fact]
	public void StrictModeWritesNothingWhileTriangleFacesRemain() {
		var ex = Assert.Throws<IncompleteReconstructionException>(() => Convert("cube", Meshes.Cube(), new ConvertOptions { MergePlanar = false, RequireNoTriangles = true }));
		Assert.Equal(12, ex.TriangularFaces);
		Assert.False(File.Exists(Path.Combine(dir, "cube.step")));
	}

	[Fact]
	public void OpenMeshIsRefusedUnlessSurfacesAreAllowed() {
		List<Vec3[]> open = Meshes.Cube().Where(t => !t.All(p => p.Z == 10)).ToList();
		var ex = Assert.Throws<InvalidDataException>(() => Convert("open", open));
		Assert.Contains("4 open randen", ex.Message);
		Assert.False(File.Exists(Path.Combine(dir, "open.step")));
		ConvertResult r = Convert("open", open, new ConvertOptions { AllowSurfaces = true });
		Assert.False(r.Solid);
		Assert.Equal(4, r.OpenEdges);
		Assert.Equal(1, Count(Step("open"), "OPEN_SHELL"));
	}

	[Fact]
	public void NonManifoldAndUnreadableInputFail() {
		List<Vec3[]> twice = Meshes.Cube();
		twice.Add(twice[0]);
		Assert.Throws<InvalidDataException>(() => Convert("twice", twice));
		string text = Path.Combine(dir, "text.stl");
		File.WriteAllText(text, "Dit is geen STL-bestand, alleen tekst die lang genoeg is voor een kop van tachtig tekens.");
		Assert.Throws<InvalidDataException>(() => new Converter(new ConvertOptions(), null).Run(text, Path.Combine(dir, "text.step")));
		Assert.False(File.Exists(Path.Combine(dir, "text.step")));
	}

	[Fact]
	public void CylinderIsRebuiltWithCircularCapEdges() {
		ConvertResult r = Convert("cylinder", Meshes.Cylinder(10, 10, 20, 64));
		Assert.Equal(1, r.Cylinders);
		Assert.Equal(0, r.TriangularFaces);
		string text = Step("cylinder");
		Assert.Equal(2, Count(text, "PLANE"));
		Assert.True(Count(text, "CYLINDRICAL_SURFACE") >= 2);
		Assert.True(Count(text, "CIRCLE") >= 6);
		Assert.Equal(128, r.TriangleKinds.Count(k => k == TriangleKind.Smooth));
		r = Convert("flat", Meshes.Cylinder(10, 10, 20, 64), new ConvertOptions { ReconstructCylinders = false });
		Assert.Equal(66, r.Faces);
		Assert.Equal(0, r.Cylinders);
	}

	[Fact]
	public void FrustumBecomesACone() {
		ConvertResult r = Convert("frustum", Meshes.Cylinder(10, 5, 10, 48));
		Assert.Equal(1, r.Cylinders);
		Match cone = Regex.Match(Step("frustum"), @"CONICAL_SURFACE\('',#\d+,[^,]+,([^)]+)\)");
		Assert.Equal(Math.Atan(0.5), double.Parse(cone.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 6);
	}

	[Fact]
	public void HoleIsAReversedCylinderInsideFacesWithAnInnerBound() {
		ConvertResult r = Convert("plate", Meshes.Plate());
		Assert.Equal(1, r.Cylinders);
		string text = Step("plate");
		Assert.Equal(2, Count(text, "FACE_BOUND"));
		var curved = new HashSet<string>(Regex.Matches(text, @"#(\d+)=CYLINDRICAL_SURFACE").Cast<Match>().Select(m => m.Groups[1].Value));
		var senses = Regex.Matches(text, @"ADVANCED_FACE\('[^']*',\([^)]*\),#(\d+),(\.[TF]\.)\)").Cast<Match>().Where(m => curved.Contains(m.Groups[1].Value)).Select(m => m.Groups[2].Value).ToList();
		Assert.NotEmpty(senses);
		Assert.All(senses, s => Assert.Equal(".F.", s));
	}

	[Fact]
	public void FilletBecomesACylinderAndItsFlatNeighboursStayPlanes() {
		ConvertResult r = Convert("fillet", Meshes.FilletBox());
		Assert.Equal(1, r.Cylinders);
		Assert.Equal(7, r.Faces);
		Assert.Equal(6, Count(Step("fillet"), "PLANE"));
		Assert.Equal(16, r.TriangleKinds.Count(k => k == TriangleKind.Smooth));
	}

	[Fact]
	public void ChamferIsNotACylinder() {
		var profile = new[] { new Vec3(0, 0, 0), new Vec3(0, 20, 0), new Vec3(0, 20, 8), new Vec3(0, 18, 10), new Vec3(0, 0, 10) };
		ConvertResult r = Convert("chamfer", Meshes.Loft(profile, profile.Select(p => p + new Vec3(30, 0, 0)).ToArray()));
		Assert.Equal(0, r.Cylinders);
		Assert.Equal(7, r.Faces);
	}
}
}
