/*
 * Checks a STEP (ISO 10303-21) text for one shell whose faces are planes, cylinders, cones or tori
 * bounded by lines and circular arcs, and throws an Exception at the first problem. ValidateText
 * first indexes every #id entity by type and references. It then samples each edge curve into a
 * polyline and walks every face's loops to check continuity, fit to the surface and orientation,
 * recording which faces use each edge. Last come edge pairing and face connectivity, plus vertex
 * manifoldness and a positive enclosed volume when a solid is required.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace StlToStep {
internal static class StepValidator {
 /// <summary>
 /// Default tolerance for edge and surface fit. Any local tolerance must be at least this value.
 /// </summary>
 const double Tolerance = 1e-4;
 static Exception Invalid(string message) { return new Exception("STEP-validatie: " + message); }
 /// <summary>
 /// Collects the #n references of an entity after removing quoted strings, so a '#' inside a name
 /// is not counted. For example, "ORIENTED_EDGE('#9',*,*,#12,.T.)" gives [12].
 /// </summary>
 static int[] Refs(string text) { List<int> result = new List<int>(); foreach (Match m in Regex.Matches(Regex.Replace(text, "'(?:[^']|'')*'", ""), "#(\\d+)")) result.Add(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)); return result.ToArray(); }
 /// <summary>
 /// Reads the coordinates from a trailing ",(a,b,c))". For example,
 /// "CARTESIAN_POINT('',(1.,2.,3.))" gives (1,2,3). A count other than three, NaN or infinity is
 /// rejected.
 /// </summary>
 static Vec3 Triple(string text) { Match m = Regex.Match(text, @",\(([^()]+)\)\)$"); if (!m.Success) throw Invalid("ongeldig punt of richting"); string[] p = m.Groups[1].Value.Split(','); if (p.Length != 3) throw Invalid("punt is niet 3D"); double[] v = new double[3]; for (int i = 0; i < 3; i++) { v[i] = double.Parse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture); if (double.IsNaN(v[i]) || double.IsInfinity(v[i])) throw Invalid("niet-eindige coordinaat"); } return new Vec3(v[0], v[1], v[2]); }
 /// <summary>
 /// Parses the field after the last comma. For example, "CIRCLE('',#5,2.5)" gives 2.5. NaN, zero,
 /// negative and infinite values all fail the check.
 /// </summary>
 static double LastNumber(string text) { int i = text.LastIndexOf(','); double value = double.Parse(text.Substring(i + 1).TrimEnd(')'), CultureInfo.InvariantCulture); if (!(value > 0) || double.IsInfinity(value)) throw Invalid("ongeldige straal/lengte"); return value; }
 /// <summary>
 /// Directions must have unit length within 1e-8, so later distance formulas can use them without
 /// normalizing.
 /// </summary>
 static Vec3 Point(Dictionary<int,Entity> entities, int id) { if (entities[id].Type != "CARTESIAN_POINT" && entities[id].Type != "DIRECTION") throw Invalid("punt/richting verwacht"); Vec3 v = Triple(entities[id].Text); if (entities[id].Type == "DIRECTION" && Math.Abs(v.Length - 1) > 1e-8) throw Invalid("richting is niet genormaliseerd"); return v; }
 /// <summary>
 /// Returns {origin, axis, reference direction}, in that order, which is the order the callers
 /// index. The two directions must be perpendicular.
 /// </summary>
 static Vec3[] Axis(Dictionary<int,Entity> entities, int id) { Entity e = entities[id]; if (e.Type != "AXIS2_PLACEMENT_3D" || e.Refs.Length != 3) throw Invalid("ongeldig assenstelsel"); Vec3 origin = Point(entities, e.Refs[0]), z = Point(entities, e.Refs[1]), x = Point(entities, e.Refs[2]); if (Math.Abs(Vec3.Dot(z, x)) > 1e-8) throw Invalid("assen staan niet loodrecht"); return new[]{origin,z,x}; }
 /// <summary>
 /// An edge curve: its vertex ids and a polyline from the start point to the end point.
 /// </summary>
 class Edge { public int Start, End; public List<Vec3> Points; }
 /// <summary>
 /// One traversal of an edge by a face, with its start and end vertex in traversal order.
 /// </summary>
 class Use { public int Face, Start, End; }
 public static void Validate(string path, bool requireSolid) { ValidateText(File.ReadAllText(path), requireSolid); }
 static Vec3 Vertex(Dictionary<int,Entity> entities, int id) { if (entities[id].Type != "VERTEX_POINT" || entities[id].Refs.Length != 1) throw Invalid("ongeldig hoekpunt"); return Point(entities, entities[id].Refs[0]); }
 class Entity { public string Type, Text; public int[] Refs; }
 public static void ValidateText(string text, bool requireSolid) {
  if (!text.StartsWith("ISO-10303-21;") || !text.TrimEnd().EndsWith("END-ISO-10303-21;")) throw Invalid("bestand is onvolledig");
  Dictionary<int,Entity> entities = new Dictionary<int,Entity>();
  foreach (Match m in Regex.Matches(text, @"#(\d+)\s*=\s*((?:'(?:[^']|'')*'|[^';])*);", RegexOptions.Singleline)) {
   int id = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture); string payload = Regex.Replace(m.Groups[2].Value, @"\s+", ""); int paren = payload.IndexOf('(');
   // Payloads that begin with '(' or contain no '(' are typed "COMPLEX". A repeated id is an error
   // rather than a silent overwrite.
   if (entities.ContainsKey(id)) throw Invalid("dubbel entiteitsnummer"); entities.Add(id, new Entity{Type = paren > 0 ? payload.Substring(0,paren) : "COMPLEX", Text = payload, Refs = Refs(payload)});
  }
  // Once every reference is known to exist, later entities[...] lookups on Refs cannot miss.
  foreach (Entity entity in entities.Values) foreach (int id in entity.Refs) if (!entities.ContainsKey(id)) throw Invalid("verwijzing bestaat niet: #" + id);
  double surfaceTolerance = Tolerance;
  // The global surface tolerance is the larger of the default and any LENGTH_MEASURE in an
  // uncertainty entity. It caps the local tolerances below.
  foreach (Entity entity in entities.Values) if (entity.Type == "UNCERTAINTY_MEASURE_WITH_UNIT") { Match m = Regex.Match(entity.Text, @"LENGTH_MEASURE\(([^)]+)\)"); if (m.Success) surfaceTolerance = Math.Max(surfaceTolerance, double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)); }
  Dictionary<int,Edge> edges = new Dictionary<int,Edge>(); HashSet<int> faces = new HashSet<int>(); List<int> shells = new List<int>(); int shellObjects = 0, solidObjects = 0;
  foreach (KeyValuePair<int,Entity> item in entities) {
   Entity entity = item.Value; if (entity.Type == "ADVANCED_FACE") faces.Add(item.Key);
   // A solid must point to exactly one CLOSED_SHELL.
   if (entity.Type == "MANIFOLD_SOLID_BREP") { solidObjects++; if (entity.Refs.Length != 1 || entities[entity.Refs[0]].Type != "CLOSED_SHELL") throw Invalid("solid zonder gesloten shell"); }
   // The face references of all shells are pooled in shells. They are compared with the set of
   // ADVANCED_FACE ids later.
   if (entity.Type == "CLOSED_SHELL" || entity.Type == "OPEN_SHELL") { shellObjects++; shells.AddRange(entity.Refs); if (requireSolid && entity.Type != "CLOSED_SHELL") throw Invalid("oppervlak in plaats van solid"); }
   if (entity.Type != "EDGE_CURVE") continue;
   double localTolerance = Tolerance; Match localMatch = Regex.Match(entity.Text, @"^EDGE_CURVE\('local_curve_tolerance_mm=([^']+)'", RegexOptions.CultureInvariant);
   // A local tolerance in the edge name must lie between Tolerance and 0.005, and must not exceed
   // surfaceTolerance. For example, 0.002 fails when surfaceTolerance is 0.001.
   if (localMatch.Success) { localTolerance = double.Parse(localMatch.Groups[1].Value, CultureInfo.InvariantCulture); if (double.IsNaN(localTolerance) || localTolerance < Tolerance || localTolerance > 0.005 || localTolerance > surfaceTolerance) throw Invalid("ongeldige lokale randtolerantie"); }
   // Expected references are the start vertex, the end vertex and the curve.
   if (entity.Refs.Length != 3) throw Invalid("ongeldige rand");
   int v1 = entity.Refs[0], v2 = entity.Refs[1]; Vec3 p1 = Vertex(entities,v1), p2 = Vertex(entities,v2); if (v1 == v2 || (p1-p2).Length < 1e-12) throw Invalid("rand zonder lengte");
   // pts starts with p1. Arc samples are added in between, and p2 is appended after the curve
   // branch.
   List<Vec3> pts = new List<Vec3> { p1 }; Entity curve = entities[entity.Refs[2]];
   // For a LINE with unit direction d, |(p-o)×d| is the distance from p to the line. For a CIRCLE,
   // both endpoints must lie in the circle plane at radius r. The signed angle between them is
   // then forced positive or negative by the edge's .T./.F. flag, and arcs of π or more are
   // rejected. The arc is sampled in steps of at most π/32, with at least 4 steps: a quarter arc
   // gives ceil(16) = 16 steps and 15 inner points. Any other curve type is rejected.
   if (curve.Type == "LINE") { Vec3 o = Point(entities,curve.Refs[0]); Entity vector = entities[curve.Refs[1]]; Vec3 d = Point(entities,vector.Refs[0]); LastNumber(vector.Text); if (Vec3.Cross(p1-o,d).Length > localTolerance || Vec3.Cross(p2-o,d).Length > localTolerance) throw Invalid("rand ligt niet op zijn lijn"); }
   else if (curve.Type == "CIRCLE") { Vec3[] axis = Axis(entities,curve.Refs[0]); double r = LastNumber(curve.Text); Vec3 a = p1-axis[0], b = p2-axis[0]; if (Math.Abs(Vec3.Dot(a,axis[1])) > localTolerance || Math.Abs(Vec3.Dot(b,axis[1])) > localTolerance || Math.Abs(a.Length-r) > localTolerance || Math.Abs(b.Length-r) > localTolerance) throw Invalid("cirkelrand sluit geometrisch niet aan"); double sweep = Math.Atan2(Vec3.Dot(Vec3.Cross(a,b),axis[1]), Vec3.Dot(a,b)); bool positive = entity.Text.EndsWith(",.T.)"); if (positive && sweep <= 0) sweep += Math.PI*2; if (!positive && sweep >= 0) sweep -= Math.PI*2; if (Math.Abs(sweep) >= Math.PI) throw Invalid("niet-ondersteunde grote cirkelboog"); Vec3 x = a.Normalized(), y = Vec3.Cross(axis[1],x); int steps = Math.Max(4,(int)Math.Ceiling(Math.Abs(sweep)/(Math.PI/32))); for (int step = 1; step < steps; step++) { double angle = sweep * step / steps; pts.Add(axis[0] + x*(r*Math.Cos(angle)) + y*(r*Math.Sin(angle))); } }
   else throw Invalid("niet-ondersteunde randgeometrie: " + curve.Type); pts.Add(p2); edges.Add(item.Key, new Edge{Start=v1,End=v2,Points=pts});
  }
  // The document must hold exactly one shell and at least one face. It must have one solid in
  // solid mode and none otherwise.
  if (shellObjects != 1 || faces.Count == 0 || (requireSolid && solidObjects != 1) || (!requireSolid && solidObjects != 0)) throw Invalid("precies een shell en passend solid/surface-model vereist");
  // The shell must list every face exactly once.
  if (shells.Count != faces.Count || new HashSet<int>(shells).Count != faces.Count) throw Invalid("shell bevat dubbele of ontbrekende vlakken"); foreach (int id in shells) if (!faces.Contains(id)) throw Invalid("shell verwijst niet naar een vlak");
  // uses maps edge → face traversals, neighbors maps face → adjacent faces, and vertices maps
  // vertex → faces whose loops start an edge there. volume adds signed tetrahedra measured from
  // first.
  Dictionary<int,List<Use>> uses = new Dictionary<int,List<Use>>(); Dictionary<int,HashSet<int>> neighbors = new Dictionary<int,HashSet<int>>(); Dictionary<int,HashSet<int>> vertices = new Dictionary<int,HashSet<int>>(); double volume = 0; Vec3 first = new Vec3();
  bool firstSet = false;
  foreach (int faceId in faces) {
   neighbors[faceId] = new HashSet<int>(); Entity face = entities[faceId];
   double localSurfaceTolerance = Tolerance; Match localSurfaceMatch = Regex.Match(face.Text, @"^ADVANCED_FACE\('local_surface_tolerance_mm=([^']+)'", RegexOptions.CultureInvariant);
   // Same bounds check as for local edge tolerances.
   if (localSurfaceMatch.Success) { localSurfaceTolerance = double.Parse(localSurfaceMatch.Groups[1].Value, CultureInfo.InvariantCulture); if (double.IsNaN(localSurfaceTolerance) || localSurfaceTolerance < Tolerance || localSurfaceTolerance > 0.005 || localSurfaceTolerance > surfaceTolerance) throw Invalid("ongeldige lokale oppervlaktolerantie"); }
   // The references are the bounds followed by the surface, so a face needs at least one bound.
   if (face.Refs.Length < 2) throw Invalid("vlak zonder begrenzing");
   Entity surface = entities[face.Refs[face.Refs.Length-1]]; if (surface.Type != "PLANE" && surface.Type != "CYLINDRICAL_SURFACE" && surface.Type != "CONICAL_SURFACE" && surface.Type != "TOROIDAL_SURFACE") throw Invalid("niet-ondersteund oppervlak");
   // radius stays 0 only for a plane, and later branches use that to detect one. For a cone or
   // torus, the last number is the angle or minor radius. The radius is read by cutting off that
   // field and parsing again. For example, "CONICAL_SURFACE('',#7,10.,0.5)" gives an angle of 0.5
   // and a radius of 10.
   Vec3[] axis = Axis(entities,surface.Refs[0]); double radius=0, coneSlope=0, coneCos=1, torusMinor=0, coneSin=0; if(surface.Type=="CYLINDRICAL_SURFACE") radius=LastNumber(surface.Text); if(surface.Type=="CONICAL_SURFACE" || surface.Type=="TOROIDAL_SURFACE"){ double angle=LastNumber(surface.Text); radius=LastNumber(surface.Text.Substring(0,surface.Text.LastIndexOf(','))+")"); if(surface.Type=="TOROIDAL_SURFACE"){ torusMinor=angle; if(torusMinor>=radius) throw Invalid("niet-ondersteunde torus"); } else { if(angle>= Math.PI/2) throw Invalid("ongeldige kegelhoek"); coneSlope=Math.Tan(angle); coneCos=Math.Cos(angle); coneSin=Math.Sin(angle);} }
   // Surface normal at q. For a torus it points from the tube's centre circle to q. For a cone it
   // is the radial direction tilted by the half-angle, and for a cylinder it reduces to the plain
   // radial direction.
   Func<Vec3,Vec3> normal=q=>{Vec3 v=q-axis[0]; double h=Vec3.Dot(v,axis[1]); Vec3 u=(v-axis[1]*h).Normalized(); return torusMinor>0?(v-u*radius).Normalized():u*coneCos-axis[1]*coneSin;};
   int outer = 0; List<List<Vec3>> loops = new List<List<Vec3>>();
   for (int bound = 0; bound < face.Refs.Length - 1; bound++) {
    // Only bounds with the .T. orientation flag are accepted.
    Entity wrapper = entities[face.Refs[bound]]; if (wrapper.Type == "FACE_OUTER_BOUND") outer++; else if (wrapper.Type != "FACE_BOUND") throw Invalid("ongeldige vlakbegrenzing"); if (!wrapper.Text.EndsWith(",.T.)")) throw Invalid("niet-ondersteunde lusorientatie");
    Entity loop = entities[wrapper.Refs[0]]; if (loop.Type != "EDGE_LOOP" || loop.Refs.Length < 3) throw Invalid("te korte randlus");
    HashSet<int> loopVertices = new HashSet<int>(); List<Vec3> ordered = new List<Vec3>(); int firstVertex = -1, lastVertex = -1;
    foreach (int orientedId in loop.Refs) {
     Entity oriented = entities[orientedId]; if (oriented.Type != "ORIENTED_EDGE" || oriented.Refs.Length != 1 || !edges.ContainsKey(oriented.Refs[0])) throw Invalid("ongeldige gerichte rand");
     int edgeId = oriented.Refs[0]; Edge edge = edges[edgeId]; bool forward = oriented.Text.EndsWith(",.T.)"); int start = forward ? edge.Start : edge.End, end = forward ? edge.End : edge.Start;
     // Each edge must start where the previous one ended. A repeated start vertex means the loop
     // touches itself.
     if (firstVertex == -1) firstVertex = start; if (lastVertex != -1 && lastVertex != start) throw Invalid("randlus is onderbroken"); if (!loopVertices.Add(start)) throw Invalid("randlus raakt zichzelf in een hoekpunt"); lastVertex = end;
     List<Use> use; if (!uses.TryGetValue(edgeId, out use)) { use = new List<Use>(); uses.Add(edgeId, use); } use.Add(new Use{Face=faceId,Start=start,End=end});
     HashSet<int> incidentFaces; if (!vertices.TryGetValue(start, out incidentFaces)) { incidentFaces = new HashSet<int>(); vertices.Add(start, incidentFaces); } incidentFaces.Add(faceId);
     // The last point of each edge is left out, because the next edge starts there. ordered is
     // therefore a closed polygon without duplicate corners.
     for (int point = 0; point < edge.Points.Count - 1; point++) ordered.Add(forward ? edge.Points[point] : edge.Points[edge.Points.Count-1-point]);
    }
    if (lastVertex != firstVertex) throw Invalid("randlus is niet gesloten");
    // Error for a plane: the height above it. Torus: the distance to the tube circle minus the
    // minor radius. Cone: the radial gap times the cosine of the half-angle, which gives the
    // perpendicular distance. For a cylinder (slope 0, cos 1) that is |radial − r|; a point at
    // radial 5.00002 on r = 5 gives 2e-5.
    foreach (Vec3 checkedPoint in ordered) { Vec3 v=checkedPoint-axis[0]; double height=Vec3.Dot(v,axis[1]); Vec3 side=v-axis[1]*height; double radial=side.Length; double error=radius==0?Math.Abs(height):(torusMinor>0?Math.Abs(Math.Sqrt((radial-radius)*(radial-radius)+height*height)-torusMinor):Math.Abs(radial-(radius+height*coneSlope))*coneCos); if(error>localSurfaceTolerance) throw Invalid("rand ligt buiten zijn oppervlak: " + error.ToString("G6", CultureInfo.InvariantCulture) + " mm"); }
    // The fan of cross products dotted with the plane normal is twice the signed area, negated
    // when the face runs against the plane. The outer bound must be positive and holes negative,
    // and a near-zero area is rejected.
    if (radius==0) { double twice=0; Vec3 apex=ordered[0]; for(int i=1;i+1<ordered.Count;i++) twice += Vec3.Dot(Vec3.Cross(ordered[i]-apex,ordered[i+1]-apex),axis[1]); bool sameAsPlane=face.Text.EndsWith(",.T.)"); if(!sameAsPlane) twice=-twice; if(Math.Abs(twice)<1e-16 || (twice>0) != (wrapper.Type=="FACE_OUTER_BOUND")) throw Invalid("verkeerde buitenrand/gatorientatie"); CheckCrossings(ordered,axis[2],Vec3.Cross(axis[1],axis[2]));}
    // On curved faces, orientation is the sign of the polygon's area vector dotted with the summed
    // surface normals at its points.
    if(radius>0)
{Vec3 area=new Vec3(), normalSum=new Vec3(); Vec3 apex=ordered[0]; for(int i=0;i<ordered.Count;i++){area += Vec3.Cross(ordered[i]-apex,ordered[(i+1)%ordered.Count]-apex); normalSum += normal(ordered[i]);}double orient=Vec3.Dot(area,normalSum)*(face.Text.EndsWith(",.T.)")?1:-1); if(Math.Abs(orient)<1e-16 || (orient>0) != (wrapper.Type=="FACE_OUTER_BOUND")) throw Invalid("gekromd vlak (" + surface.Type + ") heeft verkeerde orientatie");}
    // Fan tetrahedra from one global point add up to the enclosed volume over a closed shell. The
    // sum is positive when faces point outward.
    loops.Add(ordered); if(!firstSet){first=ordered[0];firstSet=true;} for (int i=1;i+1<ordered.Count;i++) volume += Vec3.Dot(ordered[0]-first,Vec3.Cross(ordered[i]-first,ordered[i+1]-first))/6;
   }
   if (outer != 1) throw Invalid("vlak heeft niet precies een buitenrand");
   // For planes, the first point of every later loop must lie inside the face's first loop.
   if (radius==0 && loops.Count > 1) for (int i=1;i<loops.Count;i++) if(!Inside(loops[0],loops[i][0],axis[2],Vec3.Cross(axis[1],axis[2]))) throw Invalid("gat ligt buiten het vlak");
  }
  if (uses.Count != edges.Count) throw Invalid("ongebruikte topologische randen");
  // A shared edge must join two different faces that run it in opposite directions. Each such pair
  // links the faces as neighbours.
  foreach (KeyValuePair<int,List<Use>> item in uses) { List<Use> list = item.Value; if (requireSolid && list.Count != 2) throw Invalid("rand wordt niet precies twee keer gebruikt"); if (list.Count > 2 || (list.Count == 2 && (list[0].Face == list[1].Face || list[0].Start != list[1].End || list[0].End != list[1].Start))) throw Invalid("niet-manifold of verkeerd georienteerde rand"); if(list.Count==2){ neighbors[list[0].Face].Add(list[1].Face); neighbors[list[1].Face].Add(list[0].Face);} }
  // Breadth-first search from the shell's first face. All faces must be reached, which means the
  // shell is one component.
  HashSet<int> seen = new HashSet<int>(); Queue<int> queue = new Queue<int>(); queue.Enqueue(shells[0]); seen.Add(shells[0]);
  while (queue.Count > 0) foreach (int next in neighbors[queue.Dequeue()]) if (seen.Add(next)) queue.Enqueue(next);
  if (seen.Count != faces.Count) throw Invalid("losse componenten: meerdere bodies vereisen aparte shells");
  if (requireSolid) {
   Dictionary<int,List<List<Use>>> vertexEdges = new Dictionary<int,List<List<Use>>>();
   // In solid mode every use list has exactly two entries, so pair[1] is valid here and below.
   foreach (List<Use> pair in uses.Values) foreach(int cornerId in new[]{pair[0].Start,pair[0].End}){ List<List<Use>> incident; if(!vertexEdges.TryGetValue(cornerId,out incident)){incident=new List<List<Use>>(); vertexEdges.Add(cornerId,incident);} incident.Add(pair);}
   // Starting from one face at the vertex, spreads only across edges that touch that vertex. If
   // some incident faces are not reached, the faces around the vertex form more than one fan.
   foreach(KeyValuePair<int,HashSet<int>> item in vertices){ HashSet<int> reached=new HashSet<int>(); Queue<int> pending=new Queue<int>(); foreach(int face in item.Value){pending.Enqueue(face); reached.Add(face); break;} while(pending.Count>0){int face=pending.Dequeue(); foreach(List<Use> pair in vertexEdges[item.Key]){if((pair[0].Start==item.Key || pair[0].End==item.Key) && (pair[0].Face==face || pair[1].Face==face)) foreach(Use use in pair) if(reached.Add(use.Face)) pending.Enqueue(use.Face);}} if(reached.Count != item.Value.Count) throw Invalid("niet-manifold hoekpunt");}
   // Phrased with ! so that a NaN volume also fails.
   if (!(volume > 1e-15)) throw Invalid("nulvolume of binnenstebuiten georienteerde shell");
  }
 }
 static bool Inside(List<Vec3> loop, Vec3 point, Vec3 x, Vec3 y) {
  // Works in plane coordinates relative to loop[0]. A point within 1e-4 of an edge (squared 1e-8)
  // counts as inside. Otherwise an even-odd ray crossing test decides.
  Vec3 origin=loop[0]; double px=Vec3.Dot(point-origin,x), py=Vec3.Dot(point-origin,y); bool inside=false; for(int i=0,j=loop.Count-1;i<loop.Count;j=i++){double ax=Vec3.Dot(loop[i]-origin,x), ay=Vec3.Dot(loop[i]-origin,y), bx=Vec3.Dot(loop[j]-origin,x), by=Vec3.Dot(loop[j]-origin,y); double dx=bx-ax, dy=by-ay, len=dx*dx+dy*dy; double t=len>0?Math.Max(0,Math.Min(1,((px-ax)*dx+(py-ay)*dy)/len)):0; double ex=px-ax-t*dx, ey=py-ay-t*dy; if(ex*ex+ey*ey<=1e-8) return true; if(((ay>py)!=(by>py)) && px < (bx-ax)*(py-ay)/(by-ay)+ax) inside=!inside;} return inside;
 }
 /// <summary>
 /// Tests every pair of non-adjacent segments for a proper crossing, where each pair of orientation
 /// products has strictly opposite signs. Starting j at i+2 and skipping the wrap-around pair
 /// leaves out segments that share a corner. Touching or collinear segments are not rejected.
 /// </summary>
 static void CheckCrossings(List<Vec3> loop,Vec3 x,Vec3 y){Vec3 o=loop[0];for(int i=0;i<loop.Count;i++){Vec3 e1=loop[i]-o,e2=loop[(i+1)%loop.Count]-o;for(int j=i+2;j<loop.Count;j++){if((j+1)%loop.Count==i)continue;Vec3 f1=loop[j]-o,f2=loop[(j+1)%loop.Count]-o;double d1=Cross2(e2-e1,f1-e1,x,y),d2=Cross2(e2-e1,f2-e1,x,y),d3=Cross2(f2-f1,e1-f1,x,y),d4=Cross2(f2-f1,e2-f1,x,y);if(d1*d2<-1e-20&&d3*d4<-1e-20)throw Invalid("zelfkruisende randlus");}}}
 /// <summary>
 /// 2D cross product of a and b after projecting both onto x and y.
 /// </summary>
 static double Cross2(Vec3 a,Vec3 b,Vec3 x,Vec3 y){return Vec3.Dot(a,x)*Vec3.Dot(b,y)-Vec3.Dot(a,y)*Vec3.Dot(b,x);}
}
}
