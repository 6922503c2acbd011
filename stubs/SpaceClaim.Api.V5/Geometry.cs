// Stand-in for SpaceClaim's API (SpaceClaim.Api.V5.Geometry): the geometry that the add-in reads,
// written from how src/ calls it. Lengths are in metres.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceClaim.Api.V5.Geometry
{
    #region points and frames
    public struct Point
    {
        public Point(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector operator -(Point a, Point b) => new Vector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point operator +(Point p, Vector v) => new Point(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static bool operator ==(Point a, Point b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point a, Point b) => !(a == b);
        public override bool Equals(object obj) => obj is Point && this == (Point)obj;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
    }

    public struct Vector
    {
        public Vector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public struct Direction
    {
        public static readonly Direction DirX = new Direction(1, 0, 0);
        public static readonly Direction DirY = new Direction(0, 1, 0);
        public static readonly Direction DirZ = new Direction(0, 0, 1);

        public Direction(double x, double y, double z)
        {
            double length = new Vector(x, y, z).Magnitude;
            X = x / length;
            Y = y / length;
            Z = z / length;
        }

        public Direction(Vector v) : this(v.X, v.Y, v.Z)
        {
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector operator *(double s, Direction d) => new Vector(s * d.X, s * d.Y, s * d.Z);
    }

    public class Frame
    {
        public Frame(Point origin, Direction dirX, Direction dirY)
        {
            Origin = origin;
            DirX = dirX;
            DirY = dirY;
            DirZ = new Direction(dirX.Y * dirY.Z - dirX.Z * dirY.Y, dirX.Z * dirY.X - dirX.X * dirY.Z, dirX.X * dirY.Y - dirX.Y * dirY.X);
        }

        public Point Origin { get; }
        public Direction DirX { get; }
        public Direction DirY { get; }
        public Direction DirZ { get; }
    }

    // A rigid mapping, 4x4, read by [row, col]; the last column holds the translation.
    public class Matrix
    {
        public static readonly Matrix Identity = CreateMapping(new Frame(new Point(0, 0, 0), Direction.DirX, Direction.DirY));

        readonly double[,] m;

        Matrix(double[,] m)
        {
            this.m = m;
        }

        public double this[int row, int col] => m[row, col];

        public static Matrix CreateMapping(Frame frame)
        {
            Direction x = frame.DirX, y = frame.DirY, z = frame.DirZ;
            Point o = frame.Origin;
            return new Matrix(new double[,] { { x.X, y.X, z.X, o.X }, { x.Y, y.Y, z.Y, o.Y }, { x.Z, y.Z, z.Z, o.Z }, { 0, 0, 0, 1 } });
        }

        public Matrix Inverse
        {
            get
            {
                var inverse = new double[4, 4];
                for (int row = 0; row < 3; row++)
                {
                    for (int col = 0; col < 3; col++)
                    {
                        inverse[row, col] = m[col, row];
                    }
                    inverse[row, 3] = -(m[0, row] * m[0, 3] + m[1, row] * m[1, 3] + m[2, row] * m[2, 3]);
                }
                inverse[3, 3] = 1;
                return new Matrix(inverse);
            }
        }

        static double[] Apply(Matrix a, double x, double y, double z, double w)
        {
            return Enumerable.Range(0, 3).Select(row => a[row, 0] * x + a[row, 1] * y + a[row, 2] * z + a[row, 3] * w).ToArray();
        }

        public static Point operator *(Matrix a, Point p)
        {
            double[] r = Apply(a, p.X, p.Y, p.Z, 1);
            return new Point(r[0], r[1], r[2]);
        }

        public static Direction operator *(Matrix a, Direction d)
        {
            double[] r = Apply(a, d.X, d.Y, d.Z, 0);
            return new Direction(r[0], r[1], r[2]);
        }

        public static Frame operator *(Matrix a, Frame f) => new Frame(a * f.Origin, a * f.DirX, a * f.DirY);
    }

    public struct Box
    {
        readonly bool hasPoints;

        Box(Point min, Point max)
        {
            Min = min;
            Max = max;
            hasPoints = true;
        }

        public static Box Empty => default(Box);
        public bool IsEmpty => !hasPoints;
        public Point Min { get; }
        public Point Max { get; }
        public Vector Size => Max - Min;

        public static Box Create(IEnumerable<Point> points) => points.Aggregate(Empty, (box, p) => box | new Box(p, p));

        public static Box operator |(Box a, Box b)
        {
            if (a.IsEmpty)
                return b;
            if (b.IsEmpty)
                return a;
            return new Box(new Point(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                           new Point(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
        }
    }
    #endregion

    #region parameters
    public class Interval
    {
        public Interval(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }
        public double Max { get; }
    }

    public class BoxUV
    {
        public BoxUV(Interval rangeU, Interval rangeV)
        {
            RangeU = rangeU;
            RangeV = rangeV;
        }

        public Interval RangeU { get; }
        public Interval RangeV { get; }
    }

    public struct PointUV
    {
        public double U { get; private set; }
        public double V { get; private set; }

        public static PointUV Create(double u, double v) => new PointUV { U = u, V = v };
    }

    public class SurfaceEvaluation
    {
        public SurfaceEvaluation(Point point)
        {
            Point = point;
        }

        public Point Point { get; }
    }

    public interface ITrimmedCurve
    {
        bool IsReversed { get; }
        Point StartPoint { get; }
        Point EndPoint { get; }
    }

    public interface ITrimmedSurface
    {
        Surface Geometry { get; }
        BoxUV BoxUV { get; }
    }
    #endregion

    #region curves
    public abstract class Curve
    {
        public Frame Frame { get; protected set; }

        internal virtual Curve CreateTransformedCopy(Matrix matrix)
        {
            var copy = (Curve)MemberwiseClone();
            copy.Frame = matrix * Frame;
            return copy;
        }
    }

    public class Line : Curve
    {
        public Line(Point origin, Direction direction)
        {
            Origin = origin;
            Direction = direction;
        }

        public Point Origin { get; }
        public Direction Direction { get; }

        internal override Curve CreateTransformedCopy(Matrix matrix) => new Line(matrix * Origin, matrix * Direction);
    }

    public class Circle : Curve
    {
        public Circle(Frame frame, double radius)
        {
            Frame = frame;
            Radius = radius;
        }

        public double Radius { get; }
    }

    public class Ellipse : Curve
    {
        public Ellipse(Frame frame, double majorRadius, double minorRadius)
        {
            Frame = frame;
            MajorRadius = majorRadius;
            MinorRadius = minorRadius;
        }

        public double MajorRadius { get; }
        public double MinorRadius { get; }
    }

    public class Knot
    {
        public Knot(double parameter, int multiplicity)
        {
            Parameter = parameter;
            Multiplicity = multiplicity;
        }

        public double Parameter { get; }
        public int Multiplicity { get; }
    }

    public class NurbsData
    {
        public NurbsData(int order, params Knot[] knots)
        {
            Order = order;
            Knots = knots;
        }

        public int Order { get; }
        public IList<Knot> Knots { get; }
    }

    public class ControlPoint
    {
        public ControlPoint(Point position, double weight)
        {
            Position = position;
            Weight = weight;
        }

        public Point Position { get; }
        public double Weight { get; }

        internal ControlPoint Transform(Matrix matrix) => new ControlPoint(matrix * Position, Weight);
    }

    public class NurbsCurve : Curve
    {
        public NurbsCurve(NurbsData data, params ControlPoint[] controlPoints)
        {
            Data = data;
            ControlPoints = controlPoints;
        }

        public NurbsData Data { get; }
        public ControlPoint[] ControlPoints { get; }
        public bool IsRational => ControlPoints.Any(p => p.Weight != 1);

        internal override Curve CreateTransformedCopy(Matrix matrix) => new NurbsCurve(Data, ControlPoints.Select(p => p.Transform(matrix)).ToArray());
    }

    // Holds the spline that it answers for any bounds.
    public class ProceduralCurve : Curve
    {
        readonly NurbsCurve spline;

        public ProceduralCurve(NurbsCurve spline)
        {
            this.spline = spline;
        }

        /// <summary>
        /// The bounds are ignored and the one stored spline is returned, where SpaceClaim gives a
        /// spline for the curve over the bounds asked for.
        /// </summary>
        public NurbsCurve AsSpline(Interval bounds) => spline;

        internal override Curve CreateTransformedCopy(Matrix matrix) => new ProceduralCurve((NurbsCurve)spline.CreateTransformedCopy(matrix));
    }
    #endregion

    #region surfaces
    public abstract class Surface
    {
        public Frame Frame { get; protected set; }

        public virtual SurfaceEvaluation Evaluate(PointUV uv)
        {
            // Only Plane overrides this in the stub, so evaluating any other surface throws,
            // whereas SpaceClaim evaluates every surface type.
            throw new NotSupportedException("The stand-in evaluates planes only.");
        }

        internal virtual Surface CreateTransformedCopy(Matrix matrix)
        {
            var copy = (Surface)MemberwiseClone();
            copy.Frame = matrix * Frame;
            return copy;
        }
    }

    public class Plane : Surface
    {
        public Plane(Frame frame)
        {
            Frame = frame;
        }

        public override SurfaceEvaluation Evaluate(PointUV uv) => new SurfaceEvaluation(Frame.Origin + uv.U * Frame.DirX + uv.V * Frame.DirY);
    }

    public class Sphere : Surface
    {
        public Sphere(Frame frame, double radius)
        {
            Frame = frame;
            Radius = radius;
        }

        public double Radius { get; }
    }

    public class Cylinder : Surface
    {
        public Cylinder(Frame frame, double radius)
        {
            Frame = frame;
            Radius = radius;
        }

        public double Radius { get; }
        public Line Axis => new Line(Frame.Origin, Frame.DirZ);
    }

    public class Cone : Surface
    {
        public Cone(Frame frame, double radius, double halfAngle)
        {
            Frame = frame;
            Radius = radius;
            HalfAngle = halfAngle;
        }

        public double Radius { get; }
        public double HalfAngle { get; }
        public Line Axis => new Line(Frame.Origin, Frame.DirZ);
    }

    public class Torus : Surface
    {
        public Torus(Frame frame, double majorRadius, double minorRadius)
        {
            Frame = frame;
            MajorRadius = majorRadius;
            MinorRadius = minorRadius;
        }

        public double MajorRadius { get; }
        public double MinorRadius { get; }
    }

    public class NurbsSurface : Surface
    {
        public NurbsSurface(NurbsData dataU, NurbsData dataV, ControlPoint[,] controlPoints)
        {
            DataU = dataU;
            DataV = dataV;
            ControlPoints = controlPoints;
        }

        public NurbsData DataU { get; }
        public NurbsData DataV { get; }
        public ControlPoint[,] ControlPoints { get; }
        public bool IsRational => ControlPoints.Cast<ControlPoint>().Any(p => p.Weight != 1);

        internal override Surface CreateTransformedCopy(Matrix matrix)
        {
            var points = (ControlPoint[,])ControlPoints.Clone();
            for (int u = 0; u < points.GetLength(0); u++)
            {
                for (int v = 0; v < points.GetLength(1); v++)
                {
                    points[u, v] = points[u, v].Transform(matrix);
                }
            }
            return new NurbsSurface(DataU, DataV, points);
        }
    }

    // Holds the spline that it answers for any bounds.
    public class ProceduralSurface : Surface
    {
        readonly NurbsSurface spline;

        public ProceduralSurface(NurbsSurface spline)
        {
            this.spline = spline;
        }

        /// <summary>
        /// As with the curve, the bounds are ignored here, where SpaceClaim gives a spline for the
        /// surface over those bounds.
        /// </summary>
        public NurbsSurface AsSpline(BoxUV bounds) => spline;

        internal override Surface CreateTransformedCopy(Matrix matrix) => new ProceduralSurface((NurbsSurface)spline.CreateTransformedCopy(matrix));
    }
    #endregion
}
