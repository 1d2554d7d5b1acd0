using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace StlToStep {
/// <summary>Thrown in strict mode when triangle faces remain; nothing is written then.</summary>
internal class IncompleteReconstructionException : Exception {
	public int TriangularFaces { get; private set; }
	public IncompleteReconstructionException(int triangularFaces)
		: base(triangularFaces + " driehoekvlakken over na de reconstructie; in de strenge modus wordt niets opgeslagen.") {
		TriangularFaces = triangularFaces;
	}
}

/// <summary>
/// Turns an STL mesh into a STEP AP214 B-rep: welds the mesh, merges flat triangles into faces,
/// rebuilds cylinders and cones from groups of faces, writes the text and checks it with
/// StepValidator before the file is written. All lengths are millimetres after scaling.
/// </summary>
internal class Converter {
	const double DefaultTolerance = 1e-4;
	// Neighbouring faces that meet at most this angle may lie on one cylinder or cone.
	static readonly double SmoothCos = Math.Cos(40 * Math.PI / 180);
	// Arcs are split so that none sweeps more than this, well under the 180 degrees STEP allows here.
	const double MaxArc = 170 * Math.PI / 180;

	readonly ConvertOptions opt;
	readonly Action<string> log;
	List<Vec3> pts;
	int[] tri;
	Vec3[] triNormal;
	double[] triArea;
	readonly Dictionary<long, int> half = new Dictionary<long, int>();

	public Converter(ConvertOptions opt, Action<string> log) { this.opt = opt; this.log = log ?? delegate { }; }

	/// <summary>A flat region of triangles found by the planar merge.</summary>
	class Region { public List<int> Tris = new List<int>(); public Vec3 Normal, Centroid, SeedNormal, SeedPoint; public double Area; public int[] Verts; }

	/// <summary>A fitted cylinder (Tan 0) or cone; the radius grows along Axis for a cone.</summary>
	class Surface { public Vec3 Origin, Axis; public double Radius, Tan; public bool Convex; public List<int> Regions; public bool Cone { get { return Tan > 0; } } }

	/// <summary>A face to write: a plane (Surf null) or part of a surface.</summary>
	class Face { public List<int> Tris = new List<int>(); public Surface Surf; public Vec3 N, P; public List<List<Half>> Loops = new List<List<Half>>(); public List<List<KeyValuePair<int, bool>>> Bounds = new List<List<KeyValuePair<int, bool>>>(); public List<bool> Outer = new List<bool>(); public double Tol; }
	struct Half { public int A, B, Other; }
	class Edge { public int Start, End; public bool Circle; public Vec3 Center, Axis; public double Radius, Tol; public Surface Source; }

	class Model {
		public List<Face> Faces = new List<Face>();
		public List<Edge> Edges = new List<Edge>();
		public Dictionary<int, Vec3> Moved = new Dictionary<int, Vec3>();
		public HashSet<Surface> Rejected = new HashSet<Surface>();
		public int[] FaceOf;
	}

	public ConvertResult Run(string input, string output) {
		List<Vec3> raw = StlReader.Read(input);
		var result = new ConvertResult { InputTriangles = raw.Count / 3 };
		if (result.InputTriangles == 0) throw new InvalidDataException("Het STL-bestand bevat geen driehoeken.");
		Weld(raw);
		log(string.Format("  {0} driehoeken, {1} hoekpunten na samenvoegen", tri.Length / 3, pts.Count));
		result.OpenEdges = CheckTopology();
		if (result.OpenEdges > 0 && !opt.AllowSurfaces)
			throw new InvalidDataException("Het mesh is niet gesloten: " + result.OpenEdges + " open randen, dus er kan geen solid van worden gemaakt.");
		result.Solid = result.OpenEdges == 0;

		List<Region> regions = MergePlanar();
		List<Surface> surfaces = opt.ReconstructCylinders ? FindSurfaces(regions) : new List<Surface>();
		Model model;
		while (true) {
			model = Build(regions, surfaces);
			if (model.Rejected.Count == 0) break;
			surfaces.RemoveAll(s => model.Rejected.Contains(s));
			log("  " + model.Rejected.Count + " ronding(en) wijken meer af dan de oppervlaktolerantie en blijven vlak");
		}

		string text = Write(model, input, output, result.Solid);
		StepValidator.ValidateText(text, result.Solid);

		result.Faces = model.Faces.Count;
		result.Edges = model.Edges.Count;
		result.Vertices = model.Edges.SelectMany(e => new[] { e.Start, e.End }).Distinct().Count();
		result.Cylinders = surfaces.Count;
		result.MeshVertices = Enumerable.Range(0, pts.Count).Select(i => Pos(model, i)).ToList();
		result.MeshTriangles = tri;
		result.MeshRegions = model.FaceOf;
		result.TriangleKinds = new byte[tri.Length / 3];
		foreach (Face f in model.Faces) {
			bool single = f.Surf == null && f.Tris.Count == 1;
			if (single) result.TriangularFaces++;
			foreach (int t in f.Tris) result.TriangleKinds[t] = f.Surf != null ? TriangleKind.Smooth : single ? TriangleKind.Facet : TriangleKind.Planar;
		}
		log(string.Format("  {0} vlakken, {1} randen, {2} hoekpunten; {3} cilinders/kegels, {4} driehoekvlakken; STEP gecontroleerd",
			result.Faces, result.Edges, result.Vertices, result.Cylinders, result.TriangularFaces));
		if (opt.RequireNoTriangles && result.TriangularFaces > 0) throw new IncompleteReconstructionException(result.TriangularFaces);
		string folder = Path.GetDirectoryName(Path.GetFullPath(output));
		if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
		File.WriteAllText(output, text, Encoding.ASCII);
		return result;
	}

	// ---- mesh ----

	long Key(int a, int b) { return (long)a * pts.Count + b; }

	/// <summary>Scales, merges corners at the same point and drops triangles without area.</summary>
	void Weld(List<Vec3> raw) {
		pts = new List<Vec3>();
		var map = new Dictionary<VKey, int>();
		var tris = new List<int>();
		var corner = new int[3];
		for (int i = 0; i + 2 < raw.Count; i += 3) {
			for (int c = 0; c < 3; c++) {
				Vec3 p = raw[i + c] * opt.Scale;
				var key = new VKey((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));
				if (!map.TryGetValue(key, out corner[c])) { corner[c] = pts.Count; map.Add(key, pts.Count); pts.Add(p); }
			}
			if (corner[0] == corner[1] || corner[1] == corner[2] || corner[0] == corner[2]) continue;
			if (Vec3.Cross(pts[corner[1]] - pts[corner[0]], pts[corner[2]] - pts[corner[0]]).Length < 1e-12) continue;
			tris.AddRange(corner);
		}
		tri = tris.ToArray();
		if (tri.Length == 0) throw new InvalidDataException("Het STL-bestand bevat alleen ontaarde driehoeken.");
		int n = tri.Length / 3;
		triNormal = new Vec3[n];
		triArea = new double[n];
		for (int t = 0; t < n; t++) {
			Vec3 c = Vec3.Cross(pts[tri[3 * t + 1]] - pts[tri[3 * t]], pts[tri[3 * t + 2]] - pts[tri[3 * t]]);
			triNormal[t] = c.Normalized();
			triArea[t] = c.Length / 2;
		}
	}

	/// <summary>Maps every directed edge to its triangle and returns the number of open edges.</summary>
	int CheckTopology() {
		for (int t = 0; t < tri.Length / 3; t++)
			for (int s = 0; s < 3; s++) {
				long k = Key(tri[3 * t + s], tri[3 * t + (s + 1) % 3]);
				if (half.ContainsKey(k)) throw new InvalidDataException("Het mesh is niet-manifold: een rand hoort bij meer dan twee driehoeken of twee driehoeken liggen tegengesteld.");
				half.Add(k, t);
			}
		int open = 0;
		foreach (long k in half.Keys) if (!half.ContainsKey(Key((int)(k % pts.Count), (int)(k / pts.Count)))) open++;
		return open;
	}

	int Neighbour(int t, int s) {
		int u;
		return half.TryGetValue(Key(tri[3 * t + (s + 1) % 3], tri[3 * t + s]), out u) ? u : -1;
	}

	/// <summary>
	/// Grows flat faces from seed triangles: a neighbour joins while its normal is within the
	/// angle tolerance of the seed's and its corners lie within the distance tolerance of the
	/// seed's plane. Without MergePlanar every triangle is its own face.
	/// </summary>
	List<Region> MergePlanar() {
		int n = tri.Length / 3;
		var regionOf = new int[n];
		for (int t = 0; t < n; t++) regionOf[t] = -1;
		double cosTol = Math.Cos(opt.AngleTolDeg * Math.PI / 180) - 1e-12;
		double distTol = opt.DistTol > 0 ? opt.DistTol : opt.MaxSurfaceTolerance;
		var regions = new List<Region>();
		var queue = new Queue<int>();
		for (int seed = 0; seed < n; seed++) {
			if (regionOf[seed] >= 0) continue;
			// Every corner of the face lies within the distance tolerance of the seed's plane, so that
			// plane is the one written.
			var region = new Region { SeedNormal = triNormal[seed], SeedPoint = pts[tri[3 * seed]] };
			regionOf[seed] = regions.Count;
			queue.Enqueue(seed);
			Vec3 sn = triNormal[seed], sp = pts[tri[3 * seed]];
			while (queue.Count > 0) {
				int t = queue.Dequeue();
				region.Tris.Add(t);
				if (!opt.MergePlanar) continue;
				for (int s = 0; s < 3; s++) {
					int u = Neighbour(t, s);
					if (u < 0 || regionOf[u] >= 0 || Vec3.Dot(triNormal[u], sn) < cosTol) continue;
					bool flat = true;
					for (int c = 0; c < 3; c++) if (Math.Abs(Vec3.Dot(pts[tri[3 * u + c]] - sp, sn)) > distTol) flat = false;
					if (!flat) continue;
					regionOf[u] = regions.Count;
					queue.Enqueue(u);
				}
			}
			Vec3 normal = new Vec3(), centroid = new Vec3();
			var verts = new HashSet<int>();
			foreach (int t in region.Tris) {
				normal += triNormal[t] * triArea[t];
				centroid += (pts[tri[3 * t]] + pts[tri[3 * t + 1]] + pts[tri[3 * t + 2]]) * (triArea[t] / 3);
				region.Area += triArea[t];
				for (int c = 0; c < 3; c++) verts.Add(tri[3 * t + c]);
			}
			region.Normal = normal.Normalized();
			region.Centroid = centroid * (1 / region.Area);
			region.Verts = verts.ToArray();
			regions.Add(region);
		}
		return regions;
	}

	// ---- cylinders and cones ----

	/// <summary>
	/// Finds groups of neighbouring faces that lie on one cylinder or cone. Seeds are tried from
	/// the smallest face up; a seed's first group takes neighbours of like size until it has enough
	/// distinct normals to fix a fit, then the group grows over every neighbour whose corners lie
	/// on the fitted surface within FitTolerance.
	/// </summary>
	List<Surface> FindSurfaces(List<Region> regions) {
		var regionOf = new int[tri.Length / 3];
		for (int r = 0; r < regions.Count; r++) foreach (int t in regions[r].Tris) regionOf[t] = r;
		var smooth = new List<int>[regions.Count];
		for (int r = 0; r < regions.Count; r++) smooth[r] = new List<int>();
		for (int t = 0; t < tri.Length / 3; t++)
			for (int s = 0; s < 3; s++) {
				int u = Neighbour(t, s);
				if (u < 0) continue;
				int a = regionOf[t], b = regionOf[u];
				if (a != b && Vec3.Dot(regions[a].Normal, regions[b].Normal) >= SmoothCos && !smooth[a].Contains(b)) smooth[a].Add(b);
			}
		var used = new bool[regions.Count];
		var found = new List<Surface>();
		foreach (int seed in Enumerable.Range(0, regions.Count).Where(r => smooth[r].Count > 0).OrderBy(r => regions[r].Area).ToList()) {
			if (used[seed]) continue;
			// The first group keeps to neighbours whose shared edge runs like the one to a chosen first
			// neighbour (along the axis of a cylinder, through the apex of a cone), so it does not
			// cross onto a neighbouring surface that meets this one at a circle. Each neighbour of the
			// seed is tried as that first one.
			List<int> group = null;
			HashSet<int> inGroup = null;
			Surface fit = null;
			foreach (int first in smooth[seed].Where(r => !used[r])) {
				Vec3 along = Vec3.Cross(regions[seed].Normal, regions[first].Normal).Normalized();
				group = new List<int> { seed };
				inGroup = new HashSet<int> { seed };
				for (int i = 0; i < group.Count && group.Count < 40 && DistinctNormals(regions, group) < 5; i++)
					foreach (int nb in smooth[group[i]]) {
						if (used[nb] || inGroup.Contains(nb) || regions[nb].Area > 4 * regions[seed].Area) continue;
						Vec3 edge = Vec3.Cross(regions[group[i]].Normal, regions[nb].Normal);
						if (edge.Length > 1e-9 && along.Length > 0 && Math.Abs(Vec3.Dot(edge.Normalized(), along)) < 0.7) continue;
						if (along.Length == 0) along = edge.Normalized();
						inGroup.Add(nb);
						group.Add(nb);
					}
				if (DistinctNormals(regions, group) < 4) continue;
				fit = Fit(regions, group, smooth);
				if (fit != null && group.All(r => Fits(fit, regions[r]))) break;
				fit = null;
			}
			if (fit == null) continue;
			for (int i = 0; i < group.Count; i++)
				foreach (int nb in smooth[group[i]])
					if (!used[nb] && !inGroup.Contains(nb) && Fits(fit, regions[nb])) { inGroup.Add(nb); group.Add(nb); }
			Surface refit = Fit(regions, group, smooth);
			if (refit != null && group.All(r => Fits(refit, regions[r]))) fit = refit;
			fit.Regions = group;
			foreach (int r in group) used[r] = true;
			found.Add(fit);
		}
		return found;
	}

	static int DistinctNormals(List<Region> regions, List<int> group) {
		var seen = new List<Vec3>();
		double cos1 = Math.Cos(Math.PI / 180);
		foreach (int r in group) if (seen.All(n => Vec3.Dot(n, regions[r].Normal) < cos1)) seen.Add(regions[r].Normal);
		return seen.Count;
	}

	/// <summary>Every corner of the face lies on the surface and its normal agrees with the surface's.</summary>
	bool Fits(Surface s, Region region) {
		foreach (int v in region.Verts) if (Deviation(s, pts[v]) > opt.FitTolerance) return false;
		return Vec3.Dot(SurfaceNormal(s, region.Centroid), region.Normal) * (s.Convex ? 1 : -1) > 0.8;
	}

	static double Deviation(Surface s, Vec3 p) { return Math.Abs(Signed(s, p)); }

	/// <summary>Outward from the axis, tilted against the axis for a cone, as StepValidator has it.</summary>
	static Vec3 SurfaceNormal(Surface s, Vec3 p) {
		Vec3 d = p - s.Origin;
		Vec3 u = (d - s.Axis * Vec3.Dot(d, s.Axis)).Normalized();
		double c = 1 / Math.Sqrt(1 + s.Tan * s.Tan);
		return u * c - s.Axis * (s.Tan * c);
	}

	/// <summary>
	/// The axis direction comes from the face normals (all square to a cylinder's axis, all at one
	/// angle to a cone's); centre, radius and cone angle from an algebraic circle fit of the
	/// corners, then refined by Gauss-Newton on the distances of the corners to the surface.
	/// </summary>
	Surface Fit(List<Region> regions, List<int> group, List<int>[] smooth) {
		double w = 0;
		Vec3 mean = new Vec3();
		foreach (int r in group) { mean += regions[r].Normal * regions[r].Area; w += regions[r].Area; }
		mean = mean * (1 / w);
		var cov = new double[3, 3];
		foreach (int r in group) {
			Vec3 d = regions[r].Normal - mean;
			double[] v = { d.X, d.Y, d.Z };
			for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) cov[i, j] += regions[r].Area * v[i] * v[j];
		}
		Vec3 axis = SmallestEigenvector(cov);
		// Faces of a boss turn their normals the way their centres move; those of a hole the other way.
		double turn = 0;
		var members = new HashSet<int>(group);
		foreach (int r in group) foreach (int nb in smooth[r]) if (members.Contains(nb)) turn += Vec3.Dot(regions[nb].Centroid - regions[r].Centroid, regions[nb].Normal - regions[r].Normal);
		bool convex = turn > 0;
		double c = 0;
		foreach (int r in group) c += Vec3.Dot(regions[r].Normal, axis) * regions[r].Area * (convex ? 1 : -1);
		c /= w;
		if (c > 0) { axis = axis * -1; c = -c; }
		double sin = Math.Min(0.99, -c);
		bool cone = sin > 0.002;
		double tan = cone ? sin / Math.Sqrt(1 - sin * sin) : 0;

		var verts = group.SelectMany(r => regions[r].Verts).Distinct().Select(v => pts[v]).ToList();
		Vec3 g = new Vec3();
		foreach (Vec3 p in verts) g += p;
		g = g * (1.0 / verts.Count);
		Vec3 u = Perpendicular(axis), v2 = Vec3.Cross(axis, u);
		// (x-cx)^2 + (y-cy)^2 = (R + t h)^2, linear in cx, cy, R and K = R^2 - cx^2 - cy^2.
		int m = cone ? 4 : 3;
		var ata = new double[m, m];
		var atb = new double[m];
		foreach (Vec3 p in verts) {
			Vec3 d = p - g;
			double x = Vec3.Dot(d, u), y = Vec3.Dot(d, v2), h = Vec3.Dot(d, axis);
			double[] row = cone ? new[] { 2 * x, 2 * y, 2 * tan * h, 1 } : new[] { 2 * x, 2 * y, 1 };
			double rhs = x * x + y * y - tan * tan * h * h;
			for (int i = 0; i < m; i++) { atb[i] += row[i] * rhs; for (int j = 0; j < m; j++) ata[i, j] += row[i] * row[j]; }
		}
		double[] sol = Solve(ata, atb);
		if (sol == null) return null;
		double radius = cone ? sol[2] : Math.Sqrt(Math.Max(0, sol[2] + sol[0] * sol[0] + sol[1] * sol[1]));
		var s = new Surface { Origin = g + u * sol[0] + v2 * sol[1], Axis = axis, Radius = radius, Tan = tan, Convex = convex };
		Refine(s, verts);
		if (!(s.Radius > 1e-6) || double.IsNaN(s.Tan) || s.Tan < 0 || s.Tan > 50) return null;
		return s;
	}

	/// <summary>Gauss-Newton on the corners' distances to the surface, with a numerical Jacobian.</summary>
	static void Refine(Surface s, List<Vec3> verts) {
		bool cone = s.Cone;
		int m = cone ? 6 : 5;
		double scale = Math.Max(1e-3, s.Radius);
		for (int iter = 0; iter < 12; iter++) {
			Vec3 u = Perpendicular(s.Axis), v = Vec3.Cross(s.Axis, u);
			Func<double[], Surface> make = q => new Surface {
				Axis = (s.Axis + u * q[0] + v * q[1]).Normalized(), Origin = s.Origin + u * q[2] + v * q[3],
				Radius = s.Radius + q[4], Tan = cone ? s.Tan + q[5] : 0 };
			var ata = new double[m, m];
			var atb = new double[m];
			var zero = new double[m];
			var steps = new double[m];
			for (int k = 0; k < m; k++) steps[k] = k < 2 || k == 5 ? 1e-7 : 1e-7 * scale;
			var probes = new Surface[m];
			for (int k = 0; k < m; k++) { var q = new double[m]; q[k] = steps[k]; probes[k] = make(q); }
			Surface baseSurf = make(zero);
			var row = new double[m];
			foreach (Vec3 p in verts) {
				double r0 = Signed(baseSurf, p);
				for (int k = 0; k < m; k++) row[k] = (Signed(probes[k], p) - r0) / steps[k];
				for (int i = 0; i < m; i++) { atb[i] -= row[i] * r0; for (int j = 0; j < m; j++) ata[i, j] += row[i] * row[j]; }
			}
			for (int i = 0; i < m; i++) ata[i, i] += 1e-12 * (1 + ata[i, i]);
			double[] delta = Solve(ata, atb);
			if (delta == null) return;
			Surface next = make(delta);
			s.Axis = next.Axis; s.Origin = next.Origin; s.Radius = next.Radius; s.Tan = next.Tan;
			if (Math.Abs(delta[0]) + Math.Abs(delta[1]) < 1e-13 && Math.Abs(delta[2]) + Math.Abs(delta[3]) + Math.Abs(delta[4]) < 1e-11 * scale) return;
		}
	}

	/// <summary>Distance to the surface, measured square to it; negative inside.</summary>
	static double Signed(Surface s, Vec3 p) {
		Vec3 d = p - s.Origin;
		double h = Vec3.Dot(d, s.Axis);
		return ((d - s.Axis * h).Length - (s.Radius + h * s.Tan)) / Math.Sqrt(1 + s.Tan * s.Tan);
	}

	static Vec3 Perpendicular(Vec3 n) {
		Vec3 helper = Math.Abs(n.X) < 0.6 ? new Vec3(1, 0, 0) : Math.Abs(n.Y) < 0.6 ? new Vec3(0, 1, 0) : new Vec3(0, 0, 1);
		Vec3 x = Vec3.Cross(helper, n).Normalized();
		// One correction step keeps the written directions square to 1e-8, as StepValidator demands.
		return (x - n * Vec3.Dot(x, n)).Normalized();
	}

	/// <summary>Jacobi rotations on a symmetric 3x3 matrix; returns the eigenvector of the smallest eigenvalue.</summary>
	static Vec3 SmallestEigenvector(double[,] a) {
		var vec = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
		for (int sweep = 0; sweep < 50; sweep++) {
			double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
			if (off < 1e-30) break;
			for (int p = 0; p < 2; p++)
				for (int q = p + 1; q < 3; q++) {
					if (Math.Abs(a[p, q]) < 1e-300) continue;
					double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
					double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
					double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
					for (int k = 0; k < 3; k++) {
						double akp = a[k, p], akq = a[k, q];
						a[k, p] = c * akp - s * akq; a[k, q] = s * akp + c * akq;
					}
					for (int k = 0; k < 3; k++) {
						double apk = a[p, k], aqk = a[q, k];
						a[p, k] = c * apk - s * aqk; a[q, k] = s * apk + c * aqk;
					}
					for (int k = 0; k < 3; k++) {
						double vkp = vec[k, p], vkq = vec[k, q];
						vec[k, p] = c * vkp - s * vkq; vec[k, q] = s * vkp + c * vkq;
					}
				}
		}
		int min = 0;
		for (int i = 1; i < 3; i++) if (a[i, i] < a[min, min]) min = i;
		return new Vec3(vec[0, min], vec[1, min], vec[2, min]).Normalized();
	}

	/// <summary>Gaussian elimination with partial pivoting; null for a singular system.</summary>
	static double[] Solve(double[,] a, double[] b) {
		int n = b.Length;
		var m = (double[,])a.Clone();
		var x = (double[])b.Clone();
		for (int col = 0; col < n; col++) {
			int piv = col;
			for (int r = col + 1; r < n; r++) if (Math.Abs(m[r, col]) > Math.Abs(m[piv, col])) piv = r;
			if (Math.Abs(m[piv, col]) < 1e-300) return null;
			for (int k = 0; k < n; k++) { double tmp = m[col, k]; m[col, k] = m[piv, k]; m[piv, k] = tmp; }
			double tb = x[col]; x[col] = x[piv]; x[piv] = tb;
			for (int r = col + 1; r < n; r++) {
				double f = m[r, col] / m[col, col];
				for (int k = col; k < n; k++) m[r, k] -= f * m[col, k];
				x[r] -= f * x[col];
			}
		}
		for (int r = n - 1; r >= 0; r--) {
			for (int k = r + 1; k < n; k++) x[r] -= m[r, k] * x[k];
			x[r] /= m[r, r];
		}
		return x.Any(double.IsNaN) ? null : x;
	}

	// ---- faces, loops and edges ----

	Vec3 Pos(Model model, int v) { Vec3 p; return model.Moved.TryGetValue(v, out p) ? p : pts[v]; }

	/// <summary>
	/// Builds the faces (a surface that turns far round its axis is split into parts of at most
	/// 120 degrees), their loops and the edges between them, and measures how far each face's
	/// boundary lies from its surface. Surfaces that deviate too far are returned as rejected.
	/// </summary>
	Model Build(List<Region> regions, List<Surface> surfaces) {
		var model = new Model();
		var inSurface = new bool[regions.Count];
		foreach (Surface s in surfaces) {
			foreach (int r in s.Regions) inSurface[r] = true;
			foreach (List<int> part in SplitByAngle(regions, s)) {
				var f = new Face { Surf = s };
				foreach (int r in part) f.Tris.AddRange(regions[r].Tris);
				model.Faces.Add(f);
			}
		}
		for (int r = 0; r < regions.Count; r++)
			if (!inSurface[r]) model.Faces.Add(new Face { Tris = regions[r].Tris, N = regions[r].SeedNormal, P = regions[r].SeedPoint });
		model.FaceOf = new int[tri.Length / 3];
		for (int f = 0; f < model.Faces.Count; f++) foreach (int t in model.Faces[f].Tris) model.FaceOf[t] = f;

		// Boundary loops: directed mesh edges whose other side belongs to another face (or none).
		foreach (Face face in model.Faces) {
			int self = model.FaceOf[face.Tris[0]];
			var next = new Dictionary<int, List<Half>>();
			foreach (int t in face.Tris)
				for (int s = 0; s < 3; s++) {
					int u = Neighbour(t, s), other = u < 0 ? -1 : model.FaceOf[u];
					if (other == self) continue;
					var h = new Half { A = tri[3 * t + s], B = tri[3 * t + (s + 1) % 3], Other = other };
					List<Half> list;
					if (!next.TryGetValue(h.A, out list)) next.Add(h.A, list = new List<Half>());
					list.Add(h);
				}
			while (next.Count > 0) {
				int start = next.Keys.First();
				var loop = new List<Half>();
				int at = start;
				do {
					List<Half> list = next[at];
					Half h = list[list.Count - 1];
					list.RemoveAt(list.Count - 1);
					if (list.Count == 0) next.Remove(at);
					loop.Add(h);
					at = h.B;
				} while (at != start && next.ContainsKey(at));
				face.Loops.Add(loop);
			}
		}

		// Edges: each run of a loop along one neighbouring face, split where it turns (lines) or
		// into arcs under 170 degrees (circles), made once and looked up from the other side.
		var edgeOf = new Dictionary<long, KeyValuePair<int, bool>>();
		// A loop of fewer than three runs needs its runs split so that it has three edges or more.
		var runsOf = new Dictionary<long, int>();
		foreach (Face face in model.Faces)
			foreach (List<Half> loop in face.Loops) {
				int runs = Math.Max(1, Enumerable.Range(0, loop.Count).Count(i => loop[i].Other != loop[(i + loop.Count - 1) % loop.Count].Other));
				foreach (Half h in loop) runsOf[Key(h.A, h.B)] = runs;
			}
		for (int fi = 0; fi < model.Faces.Count; fi++)
			foreach (List<Half> loop in model.Faces[fi].Loops) {
				int n = loop.Count, first = -1;
				for (int i = 0; i < n; i++) if (loop[i].Other != loop[(i + n - 1) % n].Other) { first = i; break; }
				bool closed = first < 0;
				if (closed) first = 0;
				for (int i = 0; i < n; ) {
					int begin = (first + i) % n;
					var verts = new List<int> { loop[begin].A };
					int len = 0;
					do { verts.Add(loop[(begin + len) % n].B); len++; } while (len < n && (closed || loop[(begin + len) % n].Other == loop[begin].Other));
					i += len;
					if (edgeOf.ContainsKey(Key(verts[0], verts[1]))) continue;
					int other = loop[begin].Other;
					int otherRuns;
					if (!runsOf.TryGetValue(Key(verts[1], verts[0]), out otherRuns)) otherRuns = 3;
					int minimum = closed ? 3 : Math.Min(runsOf[Key(verts[0], verts[1])], otherRuns) < 3 ? 2 : 1;
					MakeEdges(model, model.Faces[fi], other < 0 ? null : model.Faces[other], verts, minimum, edgeOf);
				}
			}

		// Oriented edges per loop, outer bound or hole by the validator's own measure.
		foreach (Face face in model.Faces) {
			foreach (List<Half> loop in face.Loops) {
				var bound = new List<KeyValuePair<int, bool>>();
				int n = loop.Count, shift = 0;
				while (shift < n && edgeOf[Key(loop[shift].A, loop[shift].B)].Key == edgeOf[Key(loop[(shift + n - 1) % n].A, loop[(shift + n - 1) % n].B)].Key) shift++;
				for (int i = 0; i < n; i++) {
					var e = edgeOf[Key(loop[(shift + i) % n].A, loop[(shift + i) % n].B)];
					if (bound.Count == 0 || bound[bound.Count - 1].Key != e.Key) bound.Add(e);
				}
				face.Bounds.Add(bound);
				face.Outer.Add(Orientation(model, face, loop) > 0);
			}
			if (face.Outer.Count(o => o) != 1 && face.Surf != null) model.Rejected.Add(face.Surf);
		}

		// Deviations of vertices and arc points from each face's surface, and of arc ends from their circles.
		foreach (Edge e in model.Edges) {
			if (!e.Circle) continue;
			foreach (int v in new[] { e.Start, e.End }) {
				Vec3 d = Pos(model, v) - e.Center;
				double h = Vec3.Dot(d, e.Axis);
				e.Tol = Math.Max(e.Tol, Math.Max(Math.Abs(h), Math.Abs((d - e.Axis * h).Length - e.Radius)));
			}
			if (e.Tol > opt.MaxSurfaceTolerance) model.Rejected.Add(e.Source);
		}
		foreach (Face face in model.Faces) {
			foreach (var bound in face.Bounds)
				foreach (var oe in bound)
					foreach (Vec3 p in EdgePoints(model, model.Edges[oe.Key]))
						face.Tol = Math.Max(face.Tol, face.Surf == null ? Math.Abs(Vec3.Dot(p - face.P, face.N)) : Deviation(face.Surf, p));
			if (face.Tol <= opt.MaxSurfaceTolerance) continue;
			if (face.Surf != null) model.Rejected.Add(face.Surf);
			else foreach (var bound in face.Bounds) foreach (var oe in bound) if (model.Edges[oe.Key].Source != null) model.Rejected.Add(model.Edges[oe.Key].Source);
		}
		return model;
	}

	/// <summary>Groups a surface's faces by their angle round its axis into parts of at most 120 degrees.</summary>
	List<List<int>> SplitByAngle(List<Region> regions, Surface s) {
		Vec3 u = Perpendicular(s.Axis), v = Vec3.Cross(s.Axis, u);
		var angle = new Dictionary<int, double>();
		foreach (int r in s.Regions) { Vec3 d = regions[r].Centroid - s.Origin; angle[r] = Math.Atan2(Vec3.Dot(d, v), Vec3.Dot(d, u)); }
		var sorted = s.Regions.OrderBy(r => angle[r]).ToList();
		// The part starts after the widest gap between neighbouring angles.
		int startIndex = 0;
		double widest = -1;
		for (int i = 0; i < sorted.Count; i++) {
			double gap = i == 0 ? angle[sorted[0]] + 2 * Math.PI - angle[sorted[sorted.Count - 1]] : angle[sorted[i]] - angle[sorted[i - 1]];
			if (gap > widest) { widest = gap; startIndex = i; }
		}
		double start = angle[sorted[startIndex]], span = 2 * Math.PI - widest;
		int parts = Math.Max(1, (int)Math.Ceiling(span / (2 * Math.PI / 3) - 1e-9));
		var result = new List<List<int>>();
		for (int i = 0; i < parts; i++) result.Add(new List<int>());
		foreach (int r in s.Regions) {
			double a = angle[r] - start;
			while (a < 0) a += 2 * Math.PI;
			result[Math.Min(parts - 1, (int)(a / (span / parts + 1e-12)))].Add(r);
		}
		result.RemoveAll(p => p.Count == 0);
		return result;
	}

	/// <summary>
	/// Makes the edges of one run between two faces. A run on a circle about a rebuilt surface's
	/// axis (a plane square to the axis, or a coaxial surface) becomes arcs with their ends placed
	/// on the circle; any other run becomes lines, joined where the mesh runs straight on.
	/// </summary>
	void MakeEdges(Model model, Face face, Face other, List<int> verts, int minimum, Dictionary<long, KeyValuePair<int, bool>> edgeOf) {
		Surface circleOf = CircleSurface(face, other, verts) ?? CircleSurface(other, face, verts);
		var cuts = new List<int> { 0 };
		Vec3 center = new Vec3(), axis = new Vec3();
		double radius = 0;
		if (circleOf != null) {
			axis = circleOf.Axis;
			double hs = 0;
			foreach (int v in verts) hs += Vec3.Dot(pts[v] - circleOf.Origin, axis);
			hs /= verts.Count;
			center = circleOf.Origin + axis * hs;
			radius = circleOf.Radius + hs * circleOf.Tan;
			foreach (int v in verts)
				if (!model.Moved.ContainsKey(v)) {
					Vec3 d = pts[v] - center;
					model.Moved[v] = center + (d - axis * Vec3.Dot(d, axis)).Normalized() * radius;
				}
			var swept = new double[verts.Count];
			for (int i = 1; i < verts.Count; i++) {
				Vec3 a = Pos(model, verts[i - 1]) - center, b = Pos(model, verts[i]) - center;
				swept[i] = swept[i - 1] + Math.Atan2(Vec3.Dot(Vec3.Cross(a, b), axis), Vec3.Dot(a, b));
			}
			double total = Math.Abs(swept[verts.Count - 1]);
			int pieces = Math.Max(minimum, (int)Math.Ceiling(total / MaxArc));
			for (int k = 1; k < pieces; k++) {
				double target = swept[verts.Count - 1] * k / pieces;
				int best = cuts[cuts.Count - 1] + 1;
				for (int i = best; i < verts.Count - 1; i++) if (Math.Abs(swept[i] - target) < Math.Abs(swept[best] - target)) best = i;
				if (best < verts.Count - 1) cuts.Add(best);
			}
		} else {
			for (int i = 0; i < verts.Count - 1; ) {
				int j = i + 1;
				while (j + 1 < verts.Count && Straight(verts, i, j + 1)) j++;
				if (j < verts.Count - 1) cuts.Add(j);
				i = j;
			}
			for (int k = 1; cuts.Count < minimum && k < verts.Count - 1; k++) if (!cuts.Contains(k)) { cuts.Add(k); cuts.Sort(); }
		}
		cuts.Add(verts.Count - 1);
		for (int c = 0; c + 1 < cuts.Count; c++) {
			var e = new Edge { Start = verts[cuts[c]], End = verts[cuts[c + 1]], Circle = circleOf != null, Center = center, Axis = axis, Radius = radius, Source = circleOf };
			int id = model.Edges.Count;
			model.Edges.Add(e);
			for (int i = cuts[c]; i < cuts[c + 1]; i++) {
				edgeOf[Key(verts[i], verts[i + 1])] = new KeyValuePair<int, bool>(id, true);
				edgeOf[Key(verts[i + 1], verts[i])] = new KeyValuePair<int, bool>(id, false);
			}
		}
	}

	/// <summary>The surface of face whose circle the run follows, or null.</summary>
	Surface CircleSurface(Face face, Face other, List<int> verts) {
		if (face == null || face.Surf == null || verts.Count < 2) return null;
		Surface s = face.Surf;
		double cos1 = Math.Cos(Math.PI / 180);
		if (other != null && other.Surf == s) return null;
		if (other != null && other.Surf == null && Math.Abs(Vec3.Dot(other.N, s.Axis)) < cos1) return null;
		if (other != null && other.Surf != null) {
			Surface o = other.Surf;
			if (Math.Abs(Vec3.Dot(o.Axis, s.Axis)) < cos1 || Vec3.Cross(o.Origin - s.Origin, s.Axis).Length > opt.FitTolerance) return null;
		}
		double h0 = Vec3.Dot(pts[verts[0]] - s.Origin, s.Axis);
		foreach (int v in verts) if (Math.Abs(Vec3.Dot(pts[v] - s.Origin, s.Axis) - h0) > opt.FitTolerance || Deviation(s, pts[v]) > opt.FitTolerance) return null;
		return s;
	}

	bool Straight(List<int> verts, int i, int j) {
		Vec3 a = pts[verts[i]], d = (pts[verts[j]] - a).Normalized();
		for (int k = i + 1; k < j; k++) if (Vec3.Cross(pts[verts[k]] - a, d).Length > 1e-6 || Vec3.Dot(pts[verts[k]] - a, d) <= 0) return false;
		return true;
	}

	/// <summary>
	/// The sign StepValidator gives a loop: its area against the plane normal, or for a curved
	/// face against the surface normals along it, turned for a hole in a surface.
	/// </summary>
	double Orientation(Model model, Face face, List<Half> loop) {
		Vec3 area = new Vec3(), normals = new Vec3();
		Vec3 apex = Pos(model, loop[0].A);
		foreach (Half h in loop) {
			area += Vec3.Cross(Pos(model, h.A) - apex, Pos(model, h.B) - apex);
			normals += face.Surf == null ? face.N : SurfaceNormal(face.Surf, Pos(model, h.A));
		}
		return Vec3.Dot(area, normals) * (face.Surf == null || face.Surf.Convex ? 1 : -1);
	}

	/// <summary>The points StepValidator checks on an edge: its start and, on an arc, the sampled points.</summary>
	IEnumerable<Vec3> EdgePoints(Model model, Edge e) {
		Vec3 p1 = Pos(model, e.Start);
		yield return p1;
		yield return Pos(model, e.End);
		if (!e.Circle) yield break;
		Vec3 a = p1 - e.Center, b = Pos(model, e.End) - e.Center;
		double sweep = Math.Atan2(Vec3.Dot(Vec3.Cross(a, b), e.Axis), Vec3.Dot(a, b));
		Vec3 x = a.Normalized(), y = Vec3.Cross(e.Axis, x);
		int steps = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 32)));
		for (int k = 1; k < steps; k++) yield return e.Center + x * (e.Radius * Math.Cos(sweep * k / steps)) + y * (e.Radius * Math.Sin(sweep * k / steps));
	}

	// ---- STEP text ----

	static string Num(double v) {
		string s = v.ToString("R", CultureInfo.InvariantCulture);
		if (s.IndexOf('E') < 0) return s.IndexOf('.') < 0 ? s + ".0" : s;
		return s.IndexOf('.') < 0 ? s.Replace("E", ".0E") : s;
	}

	/// <summary>A STEP string: quotes doubled, other than plain ASCII written as \X2\ hex.</summary>
	static string Str(string s) {
		var b = new StringBuilder("'");
		foreach (char c in s) {
			if (c == '\'') b.Append("''");
			else if (c == '\\') b.Append("\\\\");
			else if (c < 32 || c > 126) b.Append("\\X2\\").Append(((int)c).ToString("X4")).Append("\\X0\\");
			else b.Append(c);
		}
		return b.Append('\'').ToString();
	}

	/// <summary>A tolerance name where a deviation needs more than the default 1e-4 mm, else ''.</summary>
	string TolName(string kind, double dev, ref double uncertainty) {
		if (dev <= DefaultTolerance * 0.5) return "''";
		double x = Math.Min(opt.MaxSurfaceTolerance, Math.Max(DefaultTolerance, dev * 1.05 + 1e-9));
		uncertainty = Math.Max(uncertainty, x);
		return "'local_" + kind + "_tolerance_mm=" + Num(x) + "'";
	}

	string Write(Model model, string input, string output, bool solid) {
		var data = new StringBuilder();
		int id = 0;
		Func<string, int> add = s => { id++; data.Append('#').Append(id).Append('=').Append(s).Append(";\n"); return id; };
		Func<Vec3, int> point = p => add("CARTESIAN_POINT('',(" + Num(p.X) + "," + Num(p.Y) + "," + Num(p.Z) + "))");
		Func<Vec3, int> direction = p => add("DIRECTION('',(" + Num(p.X) + "," + Num(p.Y) + "," + Num(p.Z) + "))");
		Func<Vec3, Vec3, int> placement = (o, z) => { int po = point(o), pz = direction(z), px = direction(Perpendicular(z)); return add("AXIS2_PLACEMENT_3D(''," + "#" + po + ",#" + pz + ",#" + px + ")"); };
		string name = Str(Path.GetFileNameWithoutExtension(input));
		double uncertainty = DefaultTolerance;

		int appContext = add("APPLICATION_CONTEXT('automotive design')");
		add("APPLICATION_PROTOCOL_DEFINITION('international standard','automotive_design',2000,#" + appContext + ")");
		int productContext = add("PRODUCT_CONTEXT('',#" + appContext + ",'mechanical')");
		int product = add("PRODUCT(" + name + "," + name + ",'',(#" + productContext + "))");
		add("PRODUCT_RELATED_PRODUCT_CATEGORY('part',$,(#" + product + "))");
		int formation = add("PRODUCT_DEFINITION_FORMATION('','',#" + product + ")");
		int defContext = add("PRODUCT_DEFINITION_CONTEXT('part definition',#" + appContext + ",'design')");
		int definition = add("PRODUCT_DEFINITION('design','',#" + formation + ",#" + defContext + ")");
		int shape = add("PRODUCT_DEFINITION_SHAPE('','',#" + definition + ")");

		var vertexId = new Dictionary<int, int>();
		var edgeId = new int[model.Edges.Count];
		for (int i = 0; i < model.Edges.Count; i++) {
			Edge e = model.Edges[i];
			foreach (int v in new[] { e.Start, e.End })
				if (!vertexId.ContainsKey(v)) vertexId[v] = add("VERTEX_POINT('',#" + point(Pos(model, v)) + ")");
			Vec3 p1 = Pos(model, e.Start), p2 = Pos(model, e.End);
			string sense = ".T.";
			int curve;
			if (e.Circle) {
				curve = add("CIRCLE('',#" + placement(e.Center, e.Axis) + "," + Num(e.Radius) + ")");
				if (Vec3.Dot(Vec3.Cross(p1 - e.Center, p2 - e.Center), e.Axis) < 0) sense = ".F.";
			} else {
				int dir = direction((p2 - p1).Normalized());
				curve = add("LINE('',#" + point(p1) + ",#" + add("VECTOR('',#" + dir + "," + Num((p2 - p1).Length) + ")") + ")");
			}
			edgeId[i] = add("EDGE_CURVE(" + TolName("curve", e.Tol, ref uncertainty) + ",#" + vertexId[e.Start] + ",#" + vertexId[e.End] + ",#" + curve + "," + sense + ")");
		}
		var faceIds = new List<int>();
		foreach (Face f in model.Faces) {
			var bounds = new List<int>();
			// The outer bound comes first: StepValidator tests the holes against the first loop.
			foreach (int l in Enumerable.Range(0, f.Bounds.Count).OrderBy(i => f.Outer[i] ? 0 : 1)) {
				var oriented = f.Bounds[l].Select(oe => "#" + add("ORIENTED_EDGE('',*,*,#" + edgeId[oe.Key] + "," + (oe.Value ? ".T." : ".F.") + ")"));
				int loop = add("EDGE_LOOP('',(" + string.Join(",", oriented.ToList()) + "))");
				bounds.Add(add((f.Outer[l] ? "FACE_OUTER_BOUND" : "FACE_BOUND") + "('',#" + loop + ",.T.)"));
			}
			int surface;
			if (f.Surf == null) surface = add("PLANE('',#" + placement(f.P, f.N) + ")");
			else if (f.Surf.Cone) surface = add("CONICAL_SURFACE('',#" + placement(f.Surf.Origin, f.Surf.Axis) + "," + Num(f.Surf.Radius) + "," + Num(Math.Atan(f.Surf.Tan)) + ")");
			else surface = add("CYLINDRICAL_SURFACE('',#" + placement(f.Surf.Origin, f.Surf.Axis) + "," + Num(f.Surf.Radius) + ")");
			bool sense = f.Surf == null || f.Surf.Convex;
			faceIds.Add(add("ADVANCED_FACE(" + TolName("surface", f.Tol, ref uncertainty) + ",(" + string.Join(",", bounds.Select(b => "#" + b)) + "),#" + surface + "," + (sense ? ".T." : ".F.") + ")"));
		}
		string faces = "(" + string.Join(",", faceIds.Select(f => "#" + f)) + ")";
		int item = solid
			? add("MANIFOLD_SOLID_BREP(" + name + ",#" + add("CLOSED_SHELL(''," + faces + ")") + ")")
			: add("SHELL_BASED_SURFACE_MODEL(" + name + ",(#" + add("OPEN_SHELL(''," + faces + ")") + "))");
		int origin = add("AXIS2_PLACEMENT_3D('',#" + point(new Vec3()) + ",#" + direction(new Vec3(0, 0, 1)) + ",#" + direction(new Vec3(1, 0, 0)) + ")");
		int mm = add("(LENGTH_UNIT()NAMED_UNIT(*)SI_UNIT(.MILLI.,.METRE.))");
		int rad = add("(NAMED_UNIT(*)PLANE_ANGLE_UNIT()SI_UNIT($,.RADIAN.))");
		int sr = add("(NAMED_UNIT(*)SI_UNIT($,.STERADIAN.)SOLID_ANGLE_UNIT())");
		int accuracy = add("UNCERTAINTY_MEASURE_WITH_UNIT(LENGTH_MEASURE(" + Num(uncertainty) + "),#" + mm + ",'distance_accuracy_value','')");
		int context = add("(GEOMETRIC_REPRESENTATION_CONTEXT(3)GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT((#" + accuracy + "))GLOBAL_UNIT_ASSIGNED_CONTEXT((#" + mm + ",#" + rad + ",#" + sr + "))REPRESENTATION_CONTEXT('',''))");
		int rep = add((solid ? "ADVANCED_BREP_SHAPE_REPRESENTATION(" : "MANIFOLD_SURFACE_SHAPE_REPRESENTATION(") + name + ",(#" + item + ",#" + origin + "),#" + context + ")");
		add("SHAPE_DEFINITION_REPRESENTATION(#" + shape + ",#" + rep + ")");

		var text = new StringBuilder();
		text.Append("ISO-10303-21;\nHEADER;\n");
		text.Append("FILE_DESCRIPTION(('STEP AP214 uit STL'),'2;1');\n");
		text.Append("FILE_NAME(" + Str(Path.GetFileName(output)) + ",'" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "',(''),(''),'StlToStep','StlToStep','');\n");
		text.Append("FILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\nDATA;\n");
		text.Append(data);
		text.Append("ENDSEC;\nEND-ISO-10303-21;\n");
		return text.ToString();
	}
}
}
