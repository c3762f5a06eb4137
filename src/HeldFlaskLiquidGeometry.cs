/*
 * Builds a closed cavity from a flask's inner wall and, for a given up direction, finds the level
 * plane at which that cavity holds the liquid's volume. It then emits triangles for the wetted
 * wall plus a triangulated flat surface. The constructor keeps the glass faces whose normals point
 * toward the vertical line through the bounding-box centre, welds and flips them, fans the open
 * base and mouth shut, and shrinks the result slightly. Update bisects the surface height with
 * Clip in counting mode, reruns Clip to emit wall triangles and cut edges, and has Cap join those
 * edges into loops and ear-clip them. OrderTriangles reads centres computed by Update, so it must
 * follow Update; CreateInstance shares the fixed mesh but gives each instance its own per-update
 * buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace BrateVo;

sealed class HeldFlaskLiquidGeometry
{
  /// <summary>
  /// Cavity vertices after welding, the two added axis points and shrinking; shared by every
  /// instance made through CreateInstance.
  /// </summary>
  readonly Vector3[] _body;
  /// <summary>
  /// Index triples of the cavity, wound outward: flipped inner-wall faces plus the base and mouth
  /// fans.
  /// </summary>
  readonly int[] _faces;
  readonly Vector3[] _faceNormals;
  /// <summary>
  /// Per face, dot(a, b×c)/6, the signed tetrahedron volume from the world origin; Clip shifts it
  /// to an apex on the surface plane.
  /// </summary>
  readonly double[] _faceVolumes;
  readonly float[] _heights;
  /// <summary>
  /// Per face, dot(up, (b−a)×(c−a))/6, one third of the signed area projected onto the surface
  /// plane.
  /// </summary>
  readonly double[] _areas;
  /// <summary>
  /// Weld, merge and degeneracy tolerance: one millionth of the glass bounding-box diagonal.
  /// </summary>
  readonly float _epsilon;
  internal readonly double Volume;
  internal readonly Vector3 Minimum;
  internal readonly Vector3 Maximum;
  internal float Diameter => Vector3.Distance(Minimum, Maximum);
  /// <summary>
  /// Index into Vertices where cap triangles begin; entries before it are wetted wall triangles.
  /// </summary>
  internal int SurfaceStart { get; private set; }
  /// <summary>
  /// Plane height along the normalized up vector, measured from the world origin.
  /// </summary>
  internal float SurfaceHeight { get; private set; }

  /// <summary>
  /// Scratch for the cut: _section holds distinct surface points, _sectionEdges directed edges
  /// between them by index; arrays below grow to twice the needed size and are reused.
  /// </summary>
  readonly List<Vector3> _section = new(512);
  readonly List<int> _boundary = new(512), _indices = new(4096);
  double[] _sectionX = new double[512], _sectionY = new double[512];
  int[] _next = new int[512], _boundaryNext = new int[512], _simplifiedNext = new int[512];
  FaceOrder[] _order = new FaceOrder[2048];
  Vector3[] _centers = new Vector3[2048];
  readonly List<(int First, int Second)> _sectionEdges = new(512);
  readonly HashSet<(int First, int Second)> _remaining = new(512);
  readonly List<int> _loop = new(512);
  /// <summary>
  /// Output triangle soup with three entries per triangle, each carrying its face's flat normal.
  /// </summary>
  internal readonly List<Vector3> Vertices = new(4096), Normals = new(4096);

  internal HeldFlaskLiquidGeometry(
    Vector3[] liquid,
    int[] liquidTriangles,
    Vector3[] glass,
    int[] glassTriangles)
  {
    // Taken as a magnitude so the liquid mesh may be wound either way.
    Volume = Math.Abs(SignedVolume(liquid, liquidTriangles));
    Vector3 extent = glass.Aggregate(Vector3.Max) - glass.Aggregate(Vector3.Min);
    _epsilon = extent.Length() * 1e-6f;
    // Only X and Z of this bounding-box centre matter after the radial Y is zeroed below.
    Vector3 axis = (glass.Aggregate(Vector3.Max) + glass.Aggregate(Vector3.Min)) * 0.5f;
    List<Vector3> vertices = [];
    List<int> faces = [];
    Dictionary<(int, int, int), int> weld = new();
    // Snaps a point to an epsilon grid so coincident corners from different triangles share one
    // index.
    int Weld(Vector3 point)
    {
      var key = ((int)MathF.Round(point.X / _epsilon),
        (int)MathF.Round(point.Y / _epsilon),
        (int)MathF.Round(point.Z / _epsilon));
      if (weld.TryGetValue(key, out var index))
        return index;
      index = vertices.Count;
      weld.Add(key, index);
      vertices.Add(point);
      return index;
    }
    for (int corner = 0; corner < glassTriangles.Length; corner += 3)
    {
      Vector3 a = glass[glassTriangles[corner]];
      Vector3 b = glass[glassTriangles[corner + 1]];
      Vector3 c = glass[glassTriangles[corner + 2]];
      Vector3 normal = Vector3.Cross(b - a, c - a);
      Vector3 radial = (a + b + c) / 3f - axis;
      radial.Y = 0;
      // Keeps faces whose normal points toward the axis; outer faces and near-horizontal faces
      // such as base or rim tops fail this test.
      if (Vector3.Dot(normal, radial) >= -_epsilon * _epsilon) continue;
      // Writing a, c, b reverses winding, so kept normals point away from the axis, out of the
      // cavity.
      faces.Add(Weld(a));
      faces.Add(Weld(c));
      faces.Add(Weld(b));
    }
    if (vertices.Count < 6 || !double.IsFinite(Volume) || Volume <= 0)
      throw new InvalidDataException("Held flask has no valid liquid volume or inner wall.");
    // Counts each undirected edge and remembers the direction of its first use; an edge used once
    // is an open rim.
    Dictionary<(int First, int Second), (int Start, int End, int Count)> edges = new();
    for (int corner = 0; corner < faces.Count; corner += 3)
      for (int slot = 0; slot < 3; slot++)
      {
        int start = faces[corner + slot], end = faces[corner + (slot + 1) % 3];
        var key = (Math.Min(start, end), Math.Max(start, end));
        edges[key] = edges.TryGetValue(key, out var edge)
          ? (edge.Start, edge.End, edge.Count + 1) : (start, end, 1);
      }
    float floor = vertices.Min(point => point.Y), top = vertices.Max(point => point.Y);
    // Indices of two centre points on the axis at floor and top height, used as fan apexes.
    int cavityFloor = vertices.Count, cavityTop = cavityFloor + 1;
    vertices.Add(new(axis.X, floor, axis.Z));
    vertices.Add(new(axis.X, top, axis.Z));
    foreach (var edge in edges.Values)
    {
      if (edge.Count == 2) continue;
      bool atBase = Math.Abs(vertices[edge.Start].Y - floor) < _epsilon &&
        Math.Abs(vertices[edge.End].Y - floor) < _epsilon;
      bool mouth = Math.Abs(vertices[edge.Start].Y - top) < _epsilon &&
        Math.Abs(vertices[edge.End].Y - top) < _epsilon;
      // An open edge must lie wholly at floor or top height; any other open edge, or one shared by
      // three or more faces, stops construction.
      if (edge.Count != 1 || (!atBase && !mouth))
        throw new InvalidDataException("Held flask inner wall is not closed at its base and mouth.");
      // Runs the rim edge backwards, as a neighbouring face would, so the fan keeps the outward
      // winding.
      faces.Add(atBase ? cavityFloor : cavityTop); faces.Add(edge.End); faces.Add(edge.Start);
    }
    Vector3 cavityCenter = new(axis.X, (floor + top) * 0.5f, axis.Z);
    // Moves every vertex 1% toward the cavity centre, e.g. a point 10 units away ends 9.9 away.
    _body = [.. vertices.Select(p => cavityCenter + (p - cavityCenter) * .99f)];
    _faces = [.. faces];
    Minimum = _body.Aggregate(Vector3.Min);
    Maximum = _body.Aggregate(Vector3.Max);
    // A cavity no larger than the liquid leaves no height at which the volumes match.
    if (SignedVolume(_body, _faces) <= Volume)
      throw new InvalidDataException("Held flask liquid exceeds the vessel cavity.");
    _faceNormals = new Vector3[_faces.Length / 3];
    _faceVolumes = new double[_faceNormals.Length];
    _heights = new float[_body.Length];
    _areas = new double[_faceNormals.Length];
    for (int corner = 0; corner < _faces.Length; corner += 3)
    {
      _faceNormals[corner / 3] = Vector3.Normalize(Vector3.Cross(
        _body[_faces[corner + 1]] - _body[_faces[corner]],
        _body[_faces[corner + 2]] - _body[_faces[corner]]));
      _faceVolumes[corner / 3] = Vector3.Dot(_body[_faces[corner]],
        Vector3.Cross(_body[_faces[corner + 1]], _body[_faces[corner + 2]])) / 6d;
    }
  }

  /// <summary>
  /// Shares the read-only mesh arrays; heights, areas and all scratch and output lists are fresh,
  /// so instances can be updated independently.
  /// </summary>
  HeldFlaskLiquidGeometry(HeldFlaskLiquidGeometry template)
  {
    _body = template._body; _faces = template._faces; _faceNormals = template._faceNormals;
    _faceVolumes = template._faceVolumes; _epsilon = template._epsilon;
    Volume = template.Volume; Minimum = template.Minimum; Maximum = template.Maximum;
    _heights = new float[_body.Length]; _areas = new double[_faceNormals.Length];
  }

  internal HeldFlaskLiquidGeometry CreateInstance() => new(this);

  /// <summary>
  /// Sums tetrahedra from the first referenced vertex; for a closed mesh the result does not depend
  /// on that apex and is positive when faces wind counterclockwise seen from outside.
  /// </summary>
  internal static double SignedVolume(
    IReadOnlyList<Vector3> vertices, IReadOnlyList<int> triangles)
  {
    double volume = 0; Vector3 origin = vertices[triangles[0]];
    for (int corner = 0; corner < triangles.Count; corner += 3)
      volume += Vector3.Dot(vertices[triangles[corner]] - origin,
        Vector3.Cross(vertices[triangles[corner + 1]] - origin,
          vertices[triangles[corner + 2]] - origin)) / 6d;
    return volume;
  }

  internal void Update(Vector3 up)
  {
    if (!float.IsFinite(up.LengthSquared()) || up.LengthSquared() < 1e-12f)
      throw new ArgumentException("Held flask requires a finite gravity plane.", nameof(up));
    up = Vector3.Normalize(up);
    float low = float.PositiveInfinity, high = float.NegativeInfinity;
    for (int index = 0; index < _body.Length; index++)
    {
      // Heights are projections onto up, so low and high bound every possible plane height.
      float height = _heights[index] = Vector3.Dot(up, _body[index]);
      low = Math.Min(low, height); high = Math.Max(high, height);
    }
    for (int corner = 0; corner < _faces.Length; corner += 3)
      _areas[corner / 3] = Vector3.Dot(up, Vector3.Cross(
        _body[_faces[corner + 1]] - _body[_faces[corner]],
        _body[_faces[corner + 2]] - _body[_faces[corner]])) / 6d;
    // Each step halves [low, high]; 24 steps shrink it by 2^24, about 1.7e7, so a 10-unit span
    // ends near 6e-7.
    for (int step = 0; step < 24; step++)
    {
      float middle = (low + high) * 0.5f;
      // Volume below the plane grows with height, so too little liquid moves the lower bound up.
      if (Clip(up, middle, false) < Volume) low = middle; else high = middle;
    }
    SurfaceHeight = (low + high) * 0.5f;
    Vertices.Clear(); Normals.Clear(); _section.Clear(); _sectionEdges.Clear();
    Clip(up, SurfaceHeight, true);
    // Clip emitted only wall triangles, so cap triangles added by Cap start here.
    SurfaceStart = Vertices.Count;
    if (_section.Count < 3) throw new InvalidDataException("Held flask has no liquid surface boundary.");
    Cap(up);
    int faceCount = Vertices.Count / 3;
    // Grows the per-triangle arrays to twice the triangle count only when they are too small.
    if (_centers.Length < faceCount)
    {
      Array.Resize(ref _centers, faceCount * 2);
      Array.Resize(ref _order, faceCount * 2);
    }
    for (int face = 0; face < faceCount; face++)
      _centers[face] = (Vertices[face * 3] + Vertices[face * 3 + 1] + Vertices[face * 3 + 2]) / 3;
  }

  /// <summary>
  /// Sums tetrahedra from offset, a point on the plane; the flat cap's tetrahedra have zero height
  /// there, so wall pieces alone give the full volume below. With emit it also writes wall
  /// triangles and cut edges.
  /// </summary>
  double Clip(Vector3 up, float height, bool emit)
  {
    double volume = 0;
    Vector3 offset = up * height;
    Span<Vector3> side = stackalloc Vector3[4];
    Span<bool> capSide = stackalloc bool[4];
    for (int corner = 0; corner < _faces.Length; corner += 3)
    {
      float d0 = _heights[_faces[corner]] - height,
        d1 = _heights[_faces[corner + 1]] - height,
        d2 = _heights[_faces[corner + 2]] - height;
      if (d0 > 0 && d1 > 0 && d2 > 0) continue;
      // The shortcut serves counting only, since emitting needs the polygon walk.
      if (!emit && d0 <= 0 && d1 <= 0 && d2 <= 0)
      {
        // det(a−o, b−o, c−o) = det(a, b, c) − o·((b−a)×(c−a)), with o = up·height.
        volume += _faceVolumes[corner / 3] - height * _areas[corner / 3];
        continue;
      }
      // Walks the edges in winding order to build the part below the plane; a triangle with one
      // corner above becomes a four-point polygon.
      int count = 0;
      for (int slot = 0; slot < 3; slot++)
      {
        Vector3 current = _body[_faces[corner + slot]],
          next = _body[_faces[corner + (slot + 1) % 3]];
        float da = _heights[_faces[corner + slot]] - height,
          db = _heights[_faces[corner + (slot + 1) % 3]] - height;
        // A corner exactly on the plane is flagged as lying on the cap.
        if (da <= 0) (capSide[count], side[count++]) = (da == 0, current);
        // Strict sign change gives an interpolated cap point; e.g. da = −1, db = 3 yields current
        // + (next − current)/4.
        if ((da < 0 && db > 0) || (da > 0 && db < 0))
          (capSide[count], side[count++]) = (true, (next * da - current * db) / (da - db));
      }
      // Two consecutive cap points form a cut edge, stored reversed so the cap runs opposite to
      // the wall along their shared border.
      if (emit)
        for (int slot = 0; slot < count; slot++)
          if (capSide[slot] && capSide[(slot + 1) % count])
          {
            int end = SectionIndex(side[(slot + 1) % count]),
                start = SectionIndex(side[slot]);
            if (end != start) _sectionEdges.Add((end, start));
          }
      // Fans from side[0]; a polygon of fewer than three points adds nothing.
      for (int slot = 1; slot < count - 1; slot++)
      {
        volume += Vector3.Dot(side[0] - offset,
          Vector3.Cross(side[slot] - offset, side[slot + 1] - offset)) / 6d;
        if (emit) Add(side[0], side[slot], side[slot + 1], _faceNormals[corner / 3]);
      }
    }
    return volume;
  }

  /// <summary>
  /// Linear search, so neighbouring faces' copies of one intersection point get the same index.
  /// </summary>
  int SectionIndex(Vector3 point)
  {
    for (int index = 0; index < _section.Count; index++)
      if (Vector3.DistanceSquared(_section[index], point) < _epsilon * _epsilon) return index;
    _section.Add(point); return _section.Count - 1;
  }

  void Cap(Vector3 up)
  {
    // The helper axis switches to X when up is near ±Y so the cross is not near zero; since x × z
    // = up, a positive 2D cross means counterclockwise seen from above.
    Vector3 x = Vector3.Normalize(Vector3.Cross(up,
      Math.Abs(up.Y) < .9f ? Vector3.UnitY : Vector3.UnitX));
    Vector3 z = Vector3.Cross(up, x);
    if (_next.Length < _section.Count)
    {
      int size = _section.Count * 2;
      Array.Resize(ref _next, size); Array.Resize(ref _boundaryNext, size);
      Array.Resize(ref _simplifiedNext, size);
      Array.Resize(ref _sectionX, size); Array.Resize(ref _sectionY, size);
    }
    for (int index = 0; index < _section.Count; index++)
    {
      _sectionX[index] = Vector3.Dot(_section[index], x);
      _sectionY[index] = Vector3.Dot(_section[index], z);
      _next[index] = _boundaryNext[index] = _simplifiedNext[index] = -1;
    }
    _remaining.Clear();
    foreach (var edge in _sectionEdges) _remaining.Add(edge);
    // Edges present in both directions cancel, leaving only the cut boundary; repeats in one
    // direction collapse in the set.
    foreach (var edge in _sectionEdges)
      if (_remaining.Contains(new(edge.Second, edge.First)))
      {
        _remaining.Remove(edge);
        _remaining.Remove(new(edge.Second, edge.First));
      }
    foreach (var edge in _remaining)
    {
      if (_next[edge.First] >= 0)
        throw new InvalidDataException("Held liquid boundary has an ambiguous edge.");
      // _boundaryNext keeps the unsimplified successor for BoundaryEdge.
      _next[edge.First] = _boundaryNext[edge.First] = edge.Second;
    }
    // Successors are cleared as they are consumed, so each loop is traced once.
    for (int start = 0; start < _section.Count; start++)
    {
      if (_next[start] < 0) continue;
      _loop.Clear();
      for (int index = start; ;)
      {
        if (index < 0 || _next[index] < 0)
          throw new InvalidDataException("Held liquid boundary is not a closed loop.");
        _loop.Add(index);
        int next = _next[index]; _next[index] = -1;
        if (next == start) break;
        index = next;
      }
      // Drops a vertex within epsilon of the line through its neighbours: |Cross| is |ac| times
      // b's distance from that line. At least three vertices stay.
      for (bool merged = true; merged;)
      {
        merged = false;
        for (int slot = 0; slot < _loop.Count && _loop.Count > 3; slot++)
        {
          int a = _loop[(slot + _loop.Count - 1) % _loop.Count],
              b = _loop[slot], c = _loop[(slot + 1) % _loop.Count];
          if (Math.Abs(Cross(a, b, c)) <= _epsilon * Vector3.Distance(_section[a], _section[c]))
          {
            _loop.RemoveAt(slot); merged = true; break;
          }
        }
      }
      for (int slot = 0; slot < _loop.Count; slot++)
        _simplifiedNext[_loop[slot]] = _loop[(slot + 1) % _loop.Count];
      while (_loop.Count > 2)
      {
        bool ear = false;
        for (int slot = 0; slot < _loop.Count; slot++)
        {
          int a = _loop[(slot + _loop.Count - 1) % _loop.Count], b = _loop[slot],
              c = _loop[(slot + 1) % _loop.Count];
          // Only strictly counterclockwise corners can be ears; reflex and collinear ones are
          // skipped.
          if (Cross(a, b, c) <= _epsilon * _epsilon) continue;
          bool contains = false;
          for (int other = 0; other < _loop.Count; other++)
          {
            int d = _loop[other];
            if (other == slot || other == (slot + 1) % _loop.Count ||
                other == (slot + _loop.Count - 1) % _loop.Count) continue;
            // Any other loop vertex inside or on the candidate triangle, within tolerance, blocks
            // it.
            if (Cross(a, b, d) >= -_epsilon * _epsilon &&
              Cross(b, c, d) >= -_epsilon * _epsilon &&
              Cross(c, a, d) >= -_epsilon * _epsilon) { contains = true; break; }
          }
          if (contains) continue;
          CapTriangle(a, b, c, up); _loop.RemoveAt(slot); ear = true; break;
        }
        if (!ear) throw new InvalidDataException("Held liquid surface could not be triangulated.");
      }
    }
  }
  /// <summary>
  /// Twice the signed area of a, b, c in the projected plane.
  /// </summary>
  double Cross(int a, int b, int c) =>
    (_sectionX[b] - _sectionX[a]) * (_sectionY[c] - _sectionY[a]) -
    (_sectionY[b] - _sectionY[a]) * (_sectionX[c] - _sectionX[a]);

  /// <summary>
  /// Fans from the centroid over the ear's outline with restored rim points, so cap edges meet the
  /// wall's cut points; fanning from a corner would give zero-area slivers along collinear runs.
  /// </summary>
  void CapTriangle(int a, int b, int c, Vector3 up)
  {
    _boundary.Clear(); BoundaryEdge(a, b); BoundaryEdge(b, c); BoundaryEdge(c, a);
    Vector3 point = (_section[a] + _section[b] + _section[c]) / 3;
    for (int index = 0; index < _boundary.Count; index++)
      Add(point, _section[_boundary[index]], _section[_boundary[(index + 1) % _boundary.Count]], up);
  }

  void BoundaryEdge(int start, int end)
  {
    _boundary.Add(start);
    // Only an edge of the simplified loop gets its removed points back; diagonals stay single
    // segments.
    if (_simplifiedNext[start] != end) return;
    for (int vertex = _boundaryNext[start]; vertex != end; vertex = _boundaryNext[vertex])
      _boundary.Add(vertex);
  }

  void Add(Vector3 a, Vector3 b, Vector3 c, Vector3 normal)
  {
    // Drops triangles whose doubled area is at most epsilon squared.
    if (Vector3.Cross(b - a, c - a).LengthSquared() <= _epsilon * _epsilon * _epsilon * _epsilon)
      return;
    Vertices.Add(a); Vertices.Add(b); Vertices.Add(c);
    Normals.Add(normal); Normals.Add(normal); Normals.Add(normal);
  }

  /// <summary>
  /// Returns one shared list, overwritten by each call.
  /// </summary>
  internal List<int> OrderTriangles(Vector3 eye)
  {
    int faceCount = Vertices.Count / 3;
    for (int face = 0; face < faceCount; face++)
    {
      int start = face * 3;
      Vector3 center = _centers[face];
      _order[face] = new()
      {
        Start = start,
        Front = Vector3.Dot(Normals[start], eye - center) >= 0,
        Distance = Vector3.DistanceSquared(eye, center)
      };
    }
    Array.Sort(_order, 0, faceCount);
    _indices.Clear();
    for (int face = 0; face < faceCount; face++)
    {
      int start = _order[face].Start;
      _indices.Add(start); _indices.Add(start + 1); _indices.Add(start + 2);
    }
    return _indices;
  }

  struct FaceOrder : IComparable<FaceOrder>
  {
    internal int Start; internal bool Front; internal float Distance;
    /// <summary>
    /// false sorts before true, so back-facing triangles come first; the reversed distance
    /// comparison puts farther ones earlier, and Start settles ties for a fixed order.
    /// </summary>
    public int CompareTo(FaceOrder other)
    {
      int order = Front.CompareTo(other.Front);
      if (order == 0) order = other.Distance.CompareTo(Distance);
      return order != 0 ? order : Start.CompareTo(other.Start);
    }
  }
}
