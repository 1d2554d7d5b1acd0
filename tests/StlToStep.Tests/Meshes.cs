using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StlToStep.Tests {
/// <summary>Builds the test shapes as triangle lists and writes them as STL files.</summary>
static class Meshes {
	public static string TempDir() {
		string dir = Path.Combine(Path.GetTempPath(), "stltostep-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	static Vec3[] Oriented(Vec3 a, Vec3 b, Vec3 c, Vec3 outward) {
		return Vec3.Dot(Vec3.Cross(b - a, c - a), outward) > 0 ? new[] { a, b, c } : new[] { a, c, b };
	}

	static Vec3 Mid(params Vec3[] p) { return p.Aggregate(new Vec3(), (s, q) => s + q) * (1.0 / p.Length); }

	public static Vec3[] Ring(double r, double z, int n) {
		return Enumerable.Range(0, n).Select(i => new Vec3(r * Math.Cos(2 * Math.PI * i / n), r * Math.Sin(2 * Math.PI * i / n), z)).ToArray();
	}

	/// <summary>A convex solid between two rings: side quads as two triangles, caps as fans.</summary>
	public static List<Vec3[]> Loft(Vec3[] r1, Vec3[] r2) {
		var tris = new List<Vec3[]>();
		Vec3 c = Mid(r1.Concat(r2).ToArray());
		Action<Vec3, Vec3, Vec3> add = (a, b, d) => tris.Add(Oriented(a, b, d, Mid(a, b, d) - c));
		int n = r1.Length;
		for (int i = 0; i < n; i++) { int j = (i + 1) % n; add(r1[i], r1[j], r2[j]); add(r1[i], r2[j], r2[i]); }
		foreach (Vec3[] r in new[] { r1, r2 }) for (int i = 1; i < n - 1; i++) add(r[0], r[i], r[i + 1]);
		return tris;
	}

	public static List<Vec3[]> Cube(double s = 10) {
		Func<double, Vec3[]> square = z => new[] { new Vec3(0, 0, z), new Vec3(s, 0, z), new Vec3(s, s, z), new Vec3(0, s, z) };
		return Loft(square(0), square(s));
	}

	public static List<Vec3[]> Cylinder(double r1, double r2, double h, int n) { return Loft(Ring(r1, 0, n), Ring(r2, h, n)); }

	/// <summary>Box 30 x 20 x 10 along X with the edge at y = 20, z = 10 rounded, radius 3 in 8 segments.</summary>
	public static List<Vec3[]> FilletBox() {
		var profile = new List<double[]> { new[] { 0.0, 0 }, new[] { 20.0, 0 } };
		for (int k = 0; k <= 8; k++) profile.Add(new[] { 17 + 3 * Math.Cos(Math.PI / 2 * k / 8), 7 + 3 * Math.Sin(Math.PI / 2 * k / 8) });
		profile.Add(new[] { 0.0, 10 });
		return Loft(profile.Select(p => new Vec3(0, p[0], p[1])).ToArray(), profile.Select(p => new Vec3(30, p[0], p[1])).ToArray());
	}

	/// <summary>Plate 40 x 40 x 5 with a through hole of radius 5 in 48 segments at its centre.</summary>
	public static List<Vec3[]> Plate() {
		var tris = new List<Vec3[]>();
		var c = new Vec3(20, 20, 0);
		const int n = 48;
		Func<double, Vec3[]> hole = z => Ring(5, z, n).Select(p => p + c).ToArray();
		Func<double, Vec3[]> corners = z => new[] { new Vec3(40, 40, z), new Vec3(0, 40, z), new Vec3(0, 0, z), new Vec3(40, 0, z) };
		foreach (double z in new[] { 0.0, 5 }) {
			Vec3[] h = hole(z), k = corners(z);
			var up = new Vec3(0, 0, z > 0 ? 1 : -1);
			for (int i = 0; i < n; i++) {
				int q = i * 4 / n, prev = ((i + n - 1) % n) * 4 / n;
				tris.Add(Oriented(h[i], h[(i + 1) % n], k[q], up));
				if (q != prev) tris.Add(Oriented(h[i], k[q], k[prev], up));
			}
		}
		Vec3[] k0 = corners(0), k1 = corners(5), h0 = hole(0), h1 = hole(5);
		for (int i = 0; i < 4; i++) {
			int j = (i + 1) % 4;
			Vec3 outward = Mid(k0[i], k0[j]) - c;
			tris.Add(Oriented(k0[i], k0[j], k1[j], outward)); tris.Add(Oriented(k0[i], k1[j], k1[i], outward));
		}
		for (int i = 0; i < n; i++) {
			int j = (i + 1) % n;
			Vec3 inward = c - Mid(h0[i], h0[j]);
			tris.Add(Oriented(h0[i], h0[j], h1[j], inward)); tris.Add(Oriented(h0[i], h1[j], h1[i], inward));
		}
		return tris;
	}

	public static string WriteAscii(string path, IEnumerable<Vec3[]> tris) {
		var b = new StringBuilder("solid part\n");
		foreach (Vec3[] t in tris) {
			b.Append(" facet normal 0 0 0\n  outer loop\n");
			foreach (Vec3 p in t) b.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "   vertex {0:R} {1:R} {2:R}\n", p.X, p.Y, p.Z);
			b.Append("  endloop\n endfacet\n");
		}
		File.WriteAllText(path, b.Append("endsolid part\n").ToString());
		return path;
	}

	public static string WriteBinary(string path, IList<Vec3[]> tris, string header) {
		using (var w = new BinaryWriter(File.Create(path))) {
			w.Write(Encoding.ASCII.GetBytes(header.PadRight(80)));
			w.Write((uint)tris.Count);
			foreach (Vec3[] t in tris) {
				w.Write(new byte[12]);
				foreach (Vec3 p in t) { w.Write((float)p.X); w.Write((float)p.Y); w.Write((float)p.Z); }
				w.Write((ushort)0);
			}
		}
		return path;
	}
}
}
