/*
 * Holds the basic vector maths, a grid-snapped vertex key for dictionaries, an STL reader and the
 * per-file list row. StlReader.Read first tests the binary layout by exact file size, then falls
 * back to ASCII text only when it begins with "solid" and contains no NUL bytes, and throws
 * InvalidDataException otherwise. Both parsers return a flat list of corners, three per triangle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace StlToStep {
/// <summary>A 3D point or direction in millimetres; new Vec3() is the origin.</summary>
internal struct Vec3 {
	public readonly double X, Y, Z;
	public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }
	public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
	/// <summary>A zero vector stays zero, so callers can test Length == 0 afterwards.</summary>
	public Vec3 Normalized() { double l = Length; return l > 0 ? new Vec3(X / l, Y / l, Z / l) : new Vec3(); }
	public static double Dot(Vec3 a, Vec3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
	public static Vec3 Cross(Vec3 a, Vec3 b) { return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
	public static Vec3 operator +(Vec3 a, Vec3 b) { return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
	public static Vec3 operator -(Vec3 a, Vec3 b) { return new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
	public static Vec3 operator *(Vec3 a, double s) { return new Vec3(a.X * s, a.Y * s, a.Z * s); }
}

/// <summary>A vertex position snapped to a grid; equal values are equal dictionary keys.</summary>
internal struct VKey : IEquatable<VKey> {
	readonly long x, y, z;
	public VKey(long x, long y, long z) { this.x = x; this.y = y; this.z = z; }
	public bool Equals(VKey o) { return x == o.x && y == o.y && z == o.z; }
	public override bool Equals(object o) { return o is VKey && Equals((VKey)o); }
	/// <summary>
	/// The coordinates are multiplied by large constants and XOR-ed; unchecked lets the products
	/// wrap instead of throwing on overflow.
	/// </summary>
	public override int GetHashCode() { unchecked { return (int)(x * 73856093L ^ y * 19349663L ^ z * 83492791L); } }
}

/// <summary>Reads ASCII and binary STL into triangle corners, three per triangle in file order.</summary>
internal static class StlReader {
	public static List<Vec3> Read(string path) {
		byte[] data = File.ReadAllBytes(path);
		// A binary file has an 80-byte header followed by a 4-byte triangle count.
		if (data.Length >= 84) {
			// 50L makes the product a long, so a huge count cannot wrap around; for example, 2
			// triangles need exactly 84 + 100 = 184 bytes.
			uint count = BitConverter.ToUInt32(data, 80);
			// A binary file whose header happens to start with "solid" is recognised by its size.
			if (data.Length == 84 + 50L * count) return ReadBinary(data, count);
		}
		string text = Encoding.ASCII.GetString(data);
		// Text holds no NUL bytes; a binary file whose header starts with "solid" mostly does.
		if (text.TrimStart().StartsWith("solid", StringComparison.OrdinalIgnoreCase) && Array.IndexOf(data, (byte)0) < 0) return ReadAscii(text);
		// A NUL byte with a mismatched size points to a truncated binary file rather than bad
		// text.
		if (data.Length >= 84 && Array.IndexOf(data, (byte)0) >= 0)
			throw new InvalidDataException("Beschadigd of afgebroken binair STL-bestand: de lengte past niet bij het aantal driehoeken.");
		throw new InvalidDataException("Geen geldig STL-bestand: geen ASCII-STL en de lengte past niet bij een binair STL-bestand.");
	}

	static List<Vec3> ReadBinary(byte[] data, uint count) {
		var result = new List<Vec3>((int)count * 3);
		for (long t = 0; t < count; t++) {
			// Each 50-byte record holds a 12-byte normal, three 12-byte corners and a 2-byte
			// trailer; the extra 12 skips the normal.
			int o = (int)(84 + 50 * t + 12);
			for (int c = 0; c < 3; c++, o += 12) {
				var p = new Vec3(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8));
				// Testing the sum catches a NaN or infinity in any coordinate, because opposite
				// infinities add up to NaN.
				if (double.IsNaN(p.X + p.Y + p.Z) || double.IsInfinity(p.X + p.Y + p.Z)) throw new InvalidDataException("Ongeldige coördinaat in driehoek " + (t + 1) + ".");
				result.Add(p);
			}
		}
		return result;
	}

	static List<Vec3> ReadAscii(string text) {
		var result = new List<Vec3>();
		string[] words = text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		// The scan starts at word 1, past "solid". inFacet is 0 outside a facet, 1 after "facet",
		// and goes up by one per vertex.
		int i = 1, inFacet = 0;
		bool ended = false;
		while (i < words.Length && !ended) {
			// Words that are not keywords, such as "normal", "outer", "loop" and the normal's
			// numbers, fall through and are ignored.
			string w = words[i++].ToLowerInvariant();
			if (w == "facet") { if (inFacet != 0) throw Broken("facet zonder endfacet"); inFacet = 1; }
			else if (w == "vertex") {
				if (inFacet == 0 || i + 3 > words.Length) throw Broken("vertex buiten een facet");
				double[] v = new double[3];
				for (int c = 0; c < 3; c++)
					if (!double.TryParse(words[i++], NumberStyles.Float, CultureInfo.InvariantCulture, out v[c]) || double.IsNaN(v[c]) || double.IsInfinity(v[c])) throw Broken("ongeldig getal '" + words[i - 1] + "'");
				result.Add(new Vec3(v[0], v[1], v[2]));
				inFacet++;
			}
			else if (w == "endfacet") { if (inFacet != 4) throw Broken("facet zonder precies drie hoekpunten"); inFacet = 0; }
			else if (w == "endsolid") ended = true;
		}
		if (inFacet != 0 || !ended) throw Broken("bestand is afgebroken (endsolid ontbreekt)");
		return result;
	}

	static Exception Broken(string why) { return new InvalidDataException("Beschadigd ASCII STL-bestand: " + why + "."); }
}

/// <summary>One row of the file list.</summary>
internal class FileEntry {
	public string Path;
	public FileState State = FileState.Waiting;
	public string Detail = "Klaar om te converteren";
	public PreviewMesh Result;
	public PreviewMesh Source;
	public bool Loading;
}
}
