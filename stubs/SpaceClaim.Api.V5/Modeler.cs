// Stand-in for SpaceClaim's API (SpaceClaim.Api.V5.Modeler): the topology of a body, written from how src/ calls it.
using System.Collections.Generic;
using System.Linq;
using SpaceClaim.Api.V5.Geometry;

namespace SpaceClaim.Api.V5.Modeler
{
    public class Vertex
    {
        public Vertex(Point position)
        {
            Position = position;
        }

        public Point Position { get; internal set; }
    }

    public class Edge : ITrimmedCurve
    {
        public Edge(Curve geometry, Vertex startVertex, Vertex endVertex, Interval bounds, bool isReversed = false)
        {
            Geometry = geometry;
            StartVertex = startVertex;
            EndVertex = endVertex;
            Bounds = bounds;
            IsReversed = isReversed;
        }

        public Curve Geometry { get; internal set; }
        public Vertex StartVertex { get; }
        public Vertex EndVertex { get; }
        public Interval Bounds { get; }
        public bool IsReversed { get; }
        public Point StartPoint => StartVertex.Position;
        public Point EndPoint => EndVertex.Position;
    }

    public class Fin
    {
        public Fin(Edge edge, bool isReversed)
        {
            Edge = edge;
            IsReversed = isReversed;
        }

        public Edge Edge { get; }
        public bool IsReversed { get; }
    }

    public class Loop
    {
        public Loop(params Fin[] fins)
        {
            Fins = fins;
        }

        public ICollection<Fin> Fins { get; }
    }

    public class Face : ITrimmedSurface
    {
        public Face(Surface geometry, BoxUV boxUV, bool isReversed, params Loop[] loops)
        {
            Geometry = geometry;
            BoxUV = boxUV;
            IsReversed = isReversed;
            Loops = loops;
        }

        public Surface Geometry { get; internal set; }
        public BoxUV BoxUV { get; }
        public bool IsReversed { get; }
        public ICollection<Loop> Loops { get; }
    }

    public class Shell
    {
        public Shell(params Face[] faces)
        {
            Faces = faces;
        }

        public ICollection<Face> Faces { get; }
    }

    // Faces, edges and vertices are those that the shells reach, in the order first reached.
    public class Body
    {
        public Body(params Shell[] shells)
        {
            Shells = shells;
            Faces = shells.SelectMany(s => s.Faces).ToArray();
            Fin[] fins = Faces.SelectMany(f => f.Loops).SelectMany(l => l.Fins).ToArray();
            Edges = fins.Select(f => f.Edge).Distinct().ToArray();
            Vertices = Edges.SelectMany(e => new[] { e.StartVertex, e.EndVertex }).Distinct().ToArray();
            IsClosed = Edges.All(e => fins.Count(f => f.Edge == e) == 2);
        }

        public ICollection<Shell> Shells { get; }
        public ICollection<Face> Faces { get; }
        public ICollection<Edge> Edges { get; }
        public ICollection<Vertex> Vertices { get; }
        public bool IsClosed { get; }

        // Geometry is never changed in place, so the copy may share it.
        public Body CreateCopy()
        {
            var vertices = Vertices.ToDictionary(v => v, v => new Vertex(v.Position));
            var edges = Edges.ToDictionary(e => e, e => new Edge(e.Geometry, vertices[e.StartVertex], vertices[e.EndVertex], e.Bounds, e.IsReversed));
            return new Body(Shells.Select(s => new Shell(s.Faces.Select(f => new Face(f.Geometry, f.BoxUV, f.IsReversed,
                f.Loops.Select(l => new Loop(l.Fins.Select(fin => new Fin(edges[fin.Edge], fin.IsReversed)).ToArray())).ToArray())).ToArray())).ToArray());
        }

        internal void Transform(Matrix matrix)
        {
            foreach (Vertex vertex in Vertices)
            {
                vertex.Position = matrix * vertex.Position;
            }
            foreach (Edge edge in Edges)
            {
                edge.Geometry = edge.Geometry.CreateTransformedCopy(matrix);
            }
            foreach (Face face in Faces)
            {
                face.Geometry = face.Geometry.CreateTransformedCopy(matrix);
            }
        }
    }
}
