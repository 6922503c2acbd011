// Stand-in for SpaceClaim's API (SpaceClaim.Api.V5): parts, components and design bodies, written from how src/ calls them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SpaceClaim.Api.V5.Geometry;
using SpaceClaim.Api.V5.Modeler;

namespace SpaceClaim.Api.V5
{
    public interface IAppearanceContext
    {
    }

    public interface IHasVisibility
    {
        DesignBody Master { get; }

        bool? IsVisible(IAppearanceContext context);
    }

    public interface IDesignBody : IHasVisibility
    {
        IPart Parent { get; }
        Matrix TransformToMaster { get; }
    }

    public interface IPart
    {
        Part Master { get; }
        IEnumerable<IDesignBody> DesignBodies { get; }
        IEnumerable<IComponent> Components { get; }
    }

    public interface IComponent
    {
        IPart Content { get; }
    }

    public class Part : IPart, IAppearanceContext
    {
        internal readonly List<DesignBody> designBodies = new List<DesignBody>();
        internal readonly List<IComponent> components = new List<IComponent>();

        public Part Master => this;
        public IEnumerable<IDesignBody> DesignBodies => designBodies;
        public IEnumerable<IComponent> Components => components;
    }

    // A part placed in another: its content is the part seen through the placement.
    public class Component : IComponent
    {
        internal Component(Part template, Matrix placement)
        {
            Content = new PartOccurrence(template, placement.Inverse);
        }

        public IPart Content { get; }
    }

    class PartOccurrence : IPart
    {
        readonly Matrix transformToMaster;

        internal PartOccurrence(Part master, Matrix transformToMaster)
        {
            Master = master;
            this.transformToMaster = transformToMaster;
        }

        public Part Master { get; }
        public IEnumerable<IDesignBody> DesignBodies => Master.designBodies.Select(body => new DesignBodyOccurrence(this, body, transformToMaster));
        /// <summary>
        /// Nested components are not carried into an occurrence in this stub, so only bodies one
        /// level deep are seen, whereas SpaceClaim's occurrences repeat the whole structure below.
        /// </summary>
        public IEnumerable<IComponent> Components => new IComponent[0];
    }

    class DesignBodyOccurrence : IDesignBody
    {
        internal DesignBodyOccurrence(IPart parent, DesignBody master, Matrix transformToMaster)
        {
            Parent = parent;
            Master = master;
            TransformToMaster = transformToMaster;
        }

        public IPart Parent { get; }
        public DesignBody Master { get; }
        public Matrix TransformToMaster { get; }

        public bool? IsVisible(IAppearanceContext context) => Master.IsVisible(context);
    }

    public class Layer
    {
        internal static readonly Layer Default = new Layer();

        /// <summary>
        /// Layers here give no colour and are always visible whatever the context, unlike
        /// SpaceClaim's layers, which carry a colour and can be hidden.
        /// </summary>
        public Color? GetColor(IAppearanceContext context) => null;

        public bool IsVisible(IAppearanceContext context) => true;
    }

    public abstract class DocObject
    {
        readonly Dictionary<string, string> textAttributes = new Dictionary<string, string>();

        public string ExportIdentifier { get; } = Guid.NewGuid().ToString();

        public void SetTextAttribute(string name, string value)
        {
            textAttributes[name] = value;
        }

        public bool TryGetTextAttribute(string name, out string value) => textAttributes.TryGetValue(name, out value);
    }

    public class DesignEdge : DocObject
    {
    }

    public class DesignFace : DocObject
    {
    }

    public class DesignBody : IDesignBody
    {
        readonly Dictionary<Edge, DesignEdge> designEdges = new Dictionary<Edge, DesignEdge>();
        readonly Dictionary<Face, DesignFace> designFaces = new Dictionary<Face, DesignFace>();
        Color? color;

        DesignBody(Part parent, string name, Body shape)
        {
            Parent = parent;
            Name = name;
            Shape = shape;
        }

        public static DesignBody Create(Part parent, string name, Body shape)
        {
            var body = new DesignBody(parent, name, shape);
            parent.designBodies.Add(body);
            return body;
        }

        public string Name { get; }
        public Body Shape { get; }
        public Layer Layer => Layer.Default;
        public IPart Parent { get; }
        public DesignBody Master => this;
        public Matrix TransformToMaster => Matrix.Identity;
        internal bool? Visible { get; set; }

        public bool? IsVisible(IAppearanceContext context) => Visible;

        public Color? GetColor(IAppearanceContext context) => color;

        /// <summary>
        /// The context is ignored in this stub, so one colour serves every occurrence, where
        /// SpaceClaim can set a colour per context.
        /// </summary>
        public void SetColor(IAppearanceContext context, Color? color)
        {
            this.color = color;
        }

        public Box GetBoundingBox(Matrix matrix) => Box.Create(Shape.Vertices.Select(v => matrix * v.Position));

        public DesignEdge GetDesignEdge(Edge edge) => Find(designEdges, edge);

        public DesignFace GetDesignFace(Face face) => Find(designFaces, face);

        static TDesign Find<TShape, TDesign>(Dictionary<TShape, TDesign> designs, TShape shape) where TDesign : new()
        {
            TDesign design;
            if (!designs.TryGetValue(shape, out design))
            {
                design = new TDesign();
                designs.Add(shape, design);
            }
            return design;
        }

        public void Transform(Matrix matrix)
        {
            Shape.Transform(matrix);
        }

        public void Delete()
        {
            Parent.Master.designBodies.Remove(this);
        }
    }
}
