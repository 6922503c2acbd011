// Stand-in for SpaceClaim's document reader. A stand-in document is text, one item a line, '#' starts a comment,
// lengths in metres:
//   box NAME X0 Y0 Z0 X1 Y1 Z1 [hidden] [color R G B]     a block between two corners
//   cylinder NAME X Y Z RADIUS HEIGHT [hidden] [color R G B]   an upright cylinder on its base centre
//   component NAME DX DY DZ ... end    the bodies between, in a part placed DX DY DZ away
using System;
using System.Collections.Generic;
using Color = System.Drawing.Color;
using System.Globalization;
using System.IO;
using System.Linq;
using SpaceClaim.Api.V5.Geometry;
using SpaceClaim.Api.V5.Modeler;

namespace SpaceClaim.Api.V5
{
    static class DocumentFile
    {
        public static void Read(string path, Part mainPart)
        {
            Part part = mainPart;
            string[] lines = File.ReadAllLines(path);
            for (int number = 1; number <= lines.Length; number++)
            {
                string[] words = lines[number - 1].Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length == 0)
                        continue;
                    if (words[0] == "component" && words.Length == 5 && part == mainPart)
                    {
                        part = new Part();
                        Frame placement = new Frame(ReadPoint(words, 2), Direction.DirX, Direction.DirY);
                        mainPart.components.Add(new Component(part, Matrix.CreateMapping(placement)));
                    }
                    else if (words[0] == "end" && words.Length == 1 && part != mainPart)
                        part = mainPart;
                    else
                        ReadBody(part, words);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    throw new FormatException(string.Format("{0}, line {1}: cannot read \"{2}\"", path, number, lines[number - 1].Trim()));
                }
            }
        }

        static double ReadNumber(string word) => double.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);

        static Point ReadPoint(string[] words, int first) => new Point(ReadNumber(words[first]), ReadNumber(words[first + 1]), ReadNumber(words[first + 2]));

        static void ReadBody(Part part, string[] words)
        {
            int end = words[0] == "box" ? 8 : words[0] == "cylinder" ? 7 : int.MaxValue;
            if (words.Length < end)
                throw new FormatException();

            Body shape = end == 8 ? Block(ReadPoint(words, 2), ReadPoint(words, 5)) : Cylinder(ReadPoint(words, 2), ReadNumber(words[5]), ReadNumber(words[6]));
            DesignBody body = DesignBody.Create(part, words[1], shape);
            for (int i = end; i < words.Length; i++)
            {
                if (words[i] == "hidden")
                    body.Visible = false;
                else if (words[i] == "color" && i + 3 < words.Length)
                    body.SetColor(null, Color.FromArgb(byte.Parse(words[++i]), byte.Parse(words[++i]), byte.Parse(words[++i])));
                else
                    throw new FormatException();
            }
        }

        // 8 corners, numbered by the bits x 1, y 2, z 4 set at the far side; 6 faces, each outward and spanned
        // by its own U and V axes, with one loop of 4 fins; edges run from the lower corner number to the higher.
        static Body Block(Point a, Point b)
        {
            double[] min = { Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z) };
            double[] max = { Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z) };
            Vertex[] corners = Enumerable.Range(0, 8).Select(c => new Vertex(new Point(
                (c & 1) == 0 ? min[0] : max[0], (c & 2) == 0 ? min[1] : max[1], (c & 4) == 0 ? min[2] : max[2]))).ToArray();

            var edges = new Dictionary<int, Edge>();
            Func<int, int, Fin> fin = (from, to) =>
            {
                int low = Math.Min(from, to), high = Math.Max(from, to);
                Edge edge;
                if (!edges.TryGetValue(low * 8 + high, out edge))
                {
                    Vector span = corners[high].Position - corners[low].Position;
                    edge = new Edge(new Line(corners[low].Position, new Direction(span)), corners[low], corners[high], new Interval(0, span.Magnitude));
                    edges.Add(low * 8 + high, edge);
                }
                return new Fin(edge, from != low);
            };

            var faces = new List<Face>();
            for (int axis = 0; axis < 3; axis++)
            {
                for (int side = 0; side < 2; side++)
                {
                    // On the far side U x V points along the axis, on the near side against it.
                    int o = side << axis, u = o | 1 << (axis + 2 - side) % 3, v = o | 1 << (axis + 1 + side) % 3;
                    Vector spanU = corners[u].Position - corners[o].Position, spanV = corners[v].Position - corners[o].Position;
                    var plane = new Plane(new Frame(corners[o].Position, new Direction(spanU), new Direction(spanV)));
                    var boxUV = new BoxUV(new Interval(0, spanU.Magnitude), new Interval(0, spanV.Magnitude));
                    faces.Add(new Face(plane, boxUV, false, new Loop(fin(o, u), fin(u, u | v), fin(u | v, v), fin(v, o))));
                }
            }
            return new Body(new Shell(faces.ToArray()));
        }

        // Each circle starts and ends at its own vertex; the side face is bounded by both circles.
        static Body Cylinder(Point baseCentre, double radius, double height)
        {
            Point topCentre = baseCentre + height * Direction.DirZ;
            var bottomVertex = new Vertex(baseCentre + radius * Direction.DirX);
            var topVertex = new Vertex(topCentre + radius * Direction.DirX);
            var turn = new Interval(0, 2 * Math.PI);
            var bottom = new Edge(new Circle(new Frame(baseCentre, Direction.DirX, Direction.DirY), radius), bottomVertex, bottomVertex, turn);
            var top = new Edge(new Circle(new Frame(topCentre, Direction.DirX, Direction.DirY), radius), topVertex, topVertex, turn);
            var disc = new BoxUV(new Interval(-radius, radius), new Interval(-radius, radius));

            return new Body(new Shell(
                new Face(new Plane(new Frame(baseCentre, Direction.DirY, Direction.DirX)), disc, false, new Loop(new Fin(bottom, true))),
                new Face(new Plane(new Frame(topCentre, Direction.DirX, Direction.DirY)), disc, false, new Loop(new Fin(top, false))),
                new Face(new Geometry.Cylinder(new Frame(baseCentre, Direction.DirX, Direction.DirY), radius), new BoxUV(turn, new Interval(0, height)), false,
                    new Loop(new Fin(bottom, false)), new Loop(new Fin(top, true)))));
        }
    }
}
