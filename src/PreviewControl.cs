using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace StlToStep {
/// <summary>
/// An interactive 3D preview: rotate the model by dragging, zoom by scrolling. The mesh is drawn
/// with a flat shader onto a bitmap, so the preview behaves identically with or without a graphics
/// card and needs no extra library. After a conversion the reconstructed triangles are shown,
/// colored by how they were rebuilt.
/// </summary>
internal class PreviewControl : Control {
	static readonly Color NeutralColor = Color.FromArgb(150, 166, 200);
	static readonly Color PlanarColor = Color.FromArgb(178, 186, 204);
	static readonly Color SmoothColor = Color.FromArgb(76, 128, 245);
	static readonly Color FacetColor = Color.FromArgb(242, 140, 40);

	PreviewMesh mesh;
	double azimuth = -55, elevation = 28, zoom = 1;
	Point dragStart;
	bool dragging;
	double dragAz, dragEl;
	Bitmap frame;
	public string Message = "Kies een bestand om een 3D-voorbeeld te zien";
	public string Title = "";

	public PreviewControl() {
		DoubleBuffered = true;
		SetStyle(ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
		Cursor = Cursors.SizeAll;
	}

	public PreviewMesh Mesh {
		get { return mesh; }
		set {
			mesh = value;
			DropFrame();
			Invalidate();
		}
	}

	public void ResetView() {
		azimuth = -55; elevation = 28; zoom = 1;
		DropFrame();
		Invalidate();
	}

	public void RefreshTheme() { DropFrame(); Invalidate(); }

	/// <summary>Releases the cached frame, so the next paint renders a new one.</summary>
	void DropFrame() { if (frame != null) frame.Dispose(); frame = null; }

	protected override void OnMouseDown(MouseEventArgs e) {
		Focus();
		dragging = true; dragStart = e.Location; dragAz = azimuth; dragEl = elevation;
		base.OnMouseDown(e);
	}
	protected override void OnMouseMove(MouseEventArgs e) {
		if (dragging && mesh != null) {
			azimuth = dragAz - (e.X - dragStart.X) * 0.5;
			// Elevation stays within ±89 degrees so the view never becomes parallel to the Z axis,
			// where the right vector from the cross product would vanish.
			elevation = Math.Max(-89, Math.Min(89, dragEl + (e.Y - dragStart.Y) * 0.5));
			DropFrame(); Invalidate();
		}
		base.OnMouseMove(e);
	}
	protected override void OnMouseUp(MouseEventArgs e) { dragging = false; DropFrame(); Invalidate(); base.OnMouseUp(e); }
	protected override void OnMouseWheel(MouseEventArgs e) {
		// Each wheel notch scales zoom by 1.15 either way, kept between 0.3 and 12.
		zoom = Math.Max(0.3, Math.Min(12, zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15)));
		DropFrame(); Invalidate(); base.OnMouseWheel(e);
	}
	protected override void OnDoubleClick(EventArgs e) { ResetView(); base.OnDoubleClick(e); }
	/// <summary>
	/// Only drops the frame; the ResizeRedraw style triggers the repaint.
	/// </summary>
	protected override void OnResize(EventArgs e) { DropFrame(); base.OnResize(e); }

	protected override void OnPaint(PaintEventArgs e) {
		var g = e.Graphics;
		using (var bg = new LinearGradientBrush(ClientRectangle, Theme.PreviewTop, Theme.PreviewBottom, 90f))
			g.FillRectangle(bg, ClientRectangle);
		if (mesh == null || Width < 20 || Height < 20) {
			TextRenderer.DrawText(g, Message, Theme.Body, ClientRectangle, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
			return;
		}
		if (frame == null) {
			// Large meshes are rendered at half resolution while dragging and scaled up by
			// DrawImage; releasing the mouse clears the frame so a full-size one is drawn.
			int scale = dragging && mesh.T.Length > 60000 ? 2 : 1; // simplify the redraw while dragging
			frame = Render(Math.Max(1, Width / scale), Math.Max(1, Height / scale));
		}
		g.InterpolationMode = InterpolationMode.Bilinear;
		g.DrawImage(frame, ClientRectangle);
		Theme.Smooth(g);
		if (Title.Length > 0) TextRenderer.DrawText(g, Title, Theme.Bold, new Point(12, 10), Theme.Text);
		DrawLegend(g);
		TextRenderer.DrawText(g, "slepen = draaien · scrollen = zoomen · dubbelklik = reset", Theme.Small, new Rectangle(0, Height - 24, Width - 12, 20), Theme.Muted, TextFormatFlags.Right);
	}

	/// <summary>
	/// The legend is drawn atop the model only after a conversion: it says how the triangles were
	/// rebuilt, which is exactly what the colors mean, so before a conversion there is nothing to
	/// say.
	/// </summary>
	void DrawLegend(Graphics g) {
		if (!mesh.Converted) return;
		var items = new List<KeyValuePair<Color, string>> {
			new KeyValuePair<Color, string>(PlanarColor, "vlak / niet herkend"),
			new KeyValuePair<Color, string>(SmoothColor, mesh.Smooth + " gladde rondingen"),
			new KeyValuePair<Color, string>(FacetColor, mesh.Facets + " driehoekvlakken")
		};
		int x = 12, top = 34;
		foreach (var it in items) {
			var textSize = TextRenderer.MeasureText(it.Value, Theme.Small);
			float w = textSize.Width + 30, h = 22;
			RectangleF box = new RectangleF(x, top, w, h);
			using (var path = Theme.Rounded(box, h / 2))
			using (var brush = new SolidBrush(Color.FromArgb(225, Theme.Card))) g.FillPath(brush, path);
			using (var dot = new SolidBrush(it.Key)) g.FillEllipse(dot, x + 8, top + 6, 10, 10);
			TextRenderer.DrawText(g, it.Value, Theme.Small, new Point(x + 22, top + 4), Theme.Text);
			x += (int)w + 6;
		}
	}

	Bitmap Render(int w, int h) {
		var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
		var pixels = new int[w * h];
		var zb = new float[w * h];
		for (int i = 0; i < zb.Length; i++) zb[i] = float.MinValue;
		double az = azimuth * Math.PI / 180, el = elevation * Math.PI / 180;
		var view = new Vec3(Math.Cos(el) * Math.Cos(az), Math.Cos(el) * Math.Sin(az), Math.Sin(el));
		var right = Vec3.Cross(new Vec3(0, 0, 1), view).Normalized();
		// Fallback for a zero right vector, only reachable if the view lines up with Z.
		if (right.Length == 0) right = new Vec3(1, 0, 0);
		var up = Vec3.Cross(view, right);
		var light = (view * 0.8 + up * 0.5 + right * 0.25).Normalized();
		// frame the model
		int n = mesh.P.Length / 3;
		// Assumes the mesh has at least one vertex; At(0) indexes P directly.
		Vec3 min = mesh.At(0), mx = min;
		for (int i = 1; i < n; i++) { var p = mesh.At(i); min = new Vec3(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z)); mx = new Vec3(Math.Max(mx.X, p.X), Math.Max(mx.Y, p.Y), Math.Max(mx.Z, p.Z)); }
		var mid = (min + mx) * 0.5;
		// Half the bounding-box diagonal; the floor keeps a single-point mesh from dividing by
		// zero.
		double scale = Math.Max(1e-9, (mx - min).Length / 2.0);
		// The model's half-diagonal fills 42% of the width or half the height, whichever is
		// smaller, times zoom; for a 500x400 bitmap and scale 10, f is 20 pixels per unit at zoom
		// 1.
		double f = Math.Min(w * 0.84, h) * 0.5 / scale * zoom;
		var sx = new float[n]; var sy = new float[n]; var sdepth = new float[n];
		for (int i = 0; i < n; i++) {
			var p = mesh.At(i) - mid;
			sx[i] = (float)(w / 2.0 + Vec3.Dot(p, right) * f);
			// Screen Y grows downward, so up is subtracted; the extra 10 pixels nudge the model
			// below the title.
			sy[i] = (float)(h / 2.0 + 10 - Vec3.Dot(p, up) * f);
			sdepth[i] = (float)Vec3.Dot(p, view);
		}
		int tris = mesh.T.Length / 3;
		for (int t = 0; t < tris; t++) {
			int i0 = mesh.T[3 * t], i1 = mesh.T[3 * t + 1], i2 = mesh.T[3 * t + 2];
			var nrm = Vec3.Cross(mesh.At(i1) - mesh.At(i0), mesh.At(i2) - mesh.At(i0)).Normalized();
			double facing = Vec3.Dot(nrm, view);
			// The absolute value lights back faces like front faces, so triangles with inverted
			// winding do not render black.
			double ambient = Math.Abs(Vec3.Dot(nrm, light));
			// The highlight applies only to faces turned toward the viewer.
			double rim = Math.Pow(Math.Max(0, Vec3.Dot(nrm, (light + view).Normalized())), 24) * (facing > 0 ? 0.35 : 0);
			byte kind = mesh.Kind[t];
			var tint = kind == TriangleKind.Smooth ? SmoothColor : kind == TriangleKind.Facet ? FacetColor :
				kind == 255 ? NeutralColor : PlanarColor;
			double shade = 0.42 + 0.58 * ambient;
			int red = Clamp(tint.R * shade + 255 * rim), green = Clamp(tint.G * shade + 255 * rim), blue = Clamp(tint.B * shade + 255 * rim);
			int fill = unchecked((int)0xFF000000) | red << 16 | green << 8 | blue;
			// The outline is the fill color at 40% brightness.
			int edgeLine = unchecked((int)0xFF000000) | (red * 2 / 5) << 16 | (green * 2 / 5) << 8 | (blue * 2 / 5);
			Raster(pixels, zb, w, h, sx[i0], sy[i0], sdepth[i0], sx[i1], sy[i1], sdepth[i1], sx[i2], sy[i2], sdepth[i2], fill, edgeLine,
				mesh.Feature[3 * t], mesh.Feature[3 * t + 1], mesh.Feature[3 * t + 2]);
		}
		var data = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
		// Each pixel is an ARGB int matching Format32bppArgb, and rows are copied back to back, so
		// this relies on the stride being exactly 4 * w.
		System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
		b.UnlockBits(data);
		return b;
	}

	static int Clamp(double v) { return v < 0 ? 0 : v > 255 ? 255 : (int)v; }

	/// <summary>
	/// Scanline triangle fill with a depth buffer. A pixel closer than 0.9 px to a flagged feature
	/// edge is drawn in the darker outline color instead of the surface color, so box edges, feature
	/// lines and the borders between rebuilt surfaces are visible at a glance.
	/// </summary>
	static void Raster(int[] pixels, float[] zb, int w, int h, float ax, float ay, float az, float bx, float by, float bz,
			float cx, float cy, float cz, int color, int edgeColor, bool eab, bool ebc, bool eca) {
		// Twice the signed screen area of the triangle; its sign follows the winding, and dividing
		// by it in the barycentric terms gives weights that are positive inside for either
		// winding.
		float denom = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
		// A triangle that projects to a line or a point covers no pixels and would divide by zero
		// below.
		if (Math.Abs(denom) < 1e-6f) return;
		int minX = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
		int maxX = Math.Min(w - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
		int minY = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
		int maxY = Math.Min(h - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
		float mag = Math.Abs(denom);
		// The opposite side times this height equals twice the area, so a barycentric weight times
		// this height is the pixel distance from that side.
		float pa = mag / Math.Max(1e-6f, Len(bx - cx, by - cy)); // triangle height over the opposite edge, in pixels
		float pb = mag / Math.Max(1e-6f, Len(cx - ax, cy - ay));
		float pc = mag / Math.Max(1e-6f, Len(ax - bx, ay - by));
		for (int y = minY; y <= maxY; y++) {
			float py = y + 0.5f;
			for (int x = minX; x <= maxX; x++) {
				float px = x + 0.5f;
				float l0 = ((by - cy) * (px - cx) + (cx - bx) * (py - cy)) / denom;
				float l1 = ((cy - ay) * (px - cx) + (ax - cx) * (py - cy)) / denom;
				float l2 = 1 - l0 - l1;
				// The small negative tolerance lets pixels exactly on a shared side pass for both
				// neighbours, so no hairline gaps open between triangles.
				if (l0 < -1e-4f || l1 < -1e-4f || l2 < -1e-4f) continue;
				float z = l0 * az + l1 * bz + l2 * cz;
				int i = y * w + x;
				// Larger depth is nearer the viewer here, since depth is measured along the view
				// vector pointing toward the camera; the buffer starts at float.MinValue so the
				// first triangle always wins.
				if (z <= zb[i]) continue;
				zb[i] = z;
				// Weight l0 belongs to vertex a, so it measures distance to side bc; each weight
				// is paired with the flag of the side opposite its vertex.
				bool edge = (ebc && l0 * pa < 0.9f) || (eca && l1 * pb < 0.9f) || (eab && l2 * pc < 0.9f);
				pixels[i] = edge ? edgeColor : color;
			}
		}
	}

	static float Len(float x, float y) { return (float)Math.Sqrt(x * x + y * y); }
}

/// <summary>The mesh drawn in the 3D preview, optionally recolored from a conversion result.</summary>
internal class PreviewMesh {
	public float[] P;
	public int[] T;
	public byte[] Kind;
	public bool[] Feature; // per triangle side; true where an outline is drawn
	public int Smooth, Facets, Faces;
	public bool Converted;

	/// <summary>The input STL transferred to a mesh: every triangle is shown as-is, neutral gray.</summary>
	public static PreviewMesh FromTriangles(List<Vec3> raw) {
		var map = new Dictionary<VKey, int>();
		var pts = new List<float>();
		var idx = new int[raw.Count];
		for (int i = 0; i < raw.Count; i++) {
			var p = raw[i];
			// Positions are snapped to a 1e-4 grid so corners repeated across STL triangles merge
			// into one shared vertex; for example 1.00004 and 1.00003 both round to 10000.
			var key = new VKey((long)Math.Round(p.X * 1e4), (long)Math.Round(p.Y * 1e4), (long)Math.Round(p.Z * 1e4));
			int id;
			if (!map.TryGetValue(key, out id)) { id = pts.Count / 3; map.Add(key, id); pts.Add((float)p.X); pts.Add((float)p.Y); pts.Add((float)p.Z); }
			idx[i] = id;
		}
		var m = new PreviewMesh { P = pts.ToArray(), T = idx, Kind = new byte[raw.Count / 3] };
		// 255 marks an unconverted triangle and selects the neutral tint in Render.
		for (int i = 0; i < m.Kind.Length; i++) m.Kind[i] = 255;
		m.Feature = FeatureEdges(m, null);
		return m;
	}

	/// <summary>The reconstructed mesh of a conversion, recolored by how its source was rebuilt.</summary>
	public static PreviewMesh FromResult(ConvertResult r) {
		var pts = new float[r.MeshVertices.Count * 3];
		for (int i = 0; i < r.MeshVertices.Count; i++) {
			pts[3 * i] = (float)r.MeshVertices[i].X;
			pts[3 * i + 1] = (float)r.MeshVertices[i].Y;
			pts[3 * i + 2] = (float)r.MeshVertices[i].Z;
		}
		var m = new PreviewMesh { P = pts, T = r.MeshTriangles, Kind = r.TriangleKinds, Converted = true, Smooth = r.Cylinders, Facets = r.TriangularFaces, Faces = r.Faces };
		m.Feature = FeatureEdges(m, r.MeshRegions);
		return m;
	}

	/// <summary>
	/// A triangle side is a feature line when it is an open edge, or, given regions, when the
	/// regions on either side differ (except between two smooth triangles meeting at a small
	/// angle); without regions, when the angle between the two triangles exceeds 25 degrees.
	/// </summary>
	static bool[] FeatureEdges(PreviewMesh m, int[] regions) {
		int tris = m.T.Length / 3;
		var nrm = new Vec3[tris];
		for (int t = 0; t < tris; t++)
			nrm[t] = Vec3.Cross(m.At(m.T[3 * t + 1]) - m.At(m.T[3 * t]), m.At(m.T[3 * t + 2]) - m.At(m.T[3 * t])).Normalized();
		var edgeTri = new Dictionary<long, int>(); // (vertA -> vertB) of every directed side edge, mapped to its triangle
		// Encodes the ordered vertex pair as one key; mul exceeds every vertex index, so distinct
		// pairs cannot collide.
		long mul = m.P.Length / 3 + 1;
		for (int t = 0; t < tris; t++)
			for (int s = 0; s < 3; s++) edgeTri[m.T[3 * t + s] * mul + m.T[3 * t + (s + 1) % 3]] = t;
		var feat = new bool[tris * 3];
		double cos25 = Math.Cos(25.0 * Math.PI / 180.0);
		for (int t = 0; t < tris; t++)
			for (int s = 0; s < 3; s++) {
				// The side is looked up reversed, because a consistently wound neighbour walks the
				// shared side in the opposite direction.
				int vA = m.T[3 * t + (s + 1) % 3], vB = m.T[3 * t + s];
				// the triangle on the other side of this edge
				int t2;
				// No neighbour with the reverse side means an open boundary or a flipped
				// neighbour, and both are outlined.
				if (!edgeTri.TryGetValue(vA * mul + vB, out t2)) { feat[3 * t + s] = true; continue; }
				// this side edge belongs to two triangles: region ids if known, else the angle between their planes
				feat[3 * t + s] = regions != null ? regions[t2] != regions[t] && !(m.Kind[t2] == TriangleKind.Smooth && m.Kind[t] == TriangleKind.Smooth && Vec3.Dot(nrm[t2], nrm[t]) >= cos25)
					: Vec3.Dot(nrm[t2], nrm[t]) < cos25;
			}
		return feat;
	}

	public Vec3 At(int i) { return new Vec3(P[3 * i], P[3 * i + 1], P[3 * i + 2]); }
}

/// <summary>Conversion state of a file.</summary>
internal enum FileState { Waiting, Busy, Done, Facets, Failed }

internal static class TriangleKind { public const byte Planar = 0, Smooth = 1, Facet = 2; }
}
