// Stand-in for ACadSharp (not served): the drawing entities and the point type.
using CSMath;

namespace CSMath
{
    public readonly record struct XYZ(double X, double Y, double Z);
}

namespace ACadSharp.Entities
{
    public abstract class Entity
    {
        public Color Color { get; set; } = new(0, 0, 0);
        /// <summary>
        /// Layer here is a plain name and Color a bare RGB value that defaults to black, whereas in
        /// ACadSharp Layer is a Layer table entry and Color defaults to ByLayer.
        /// </summary>
        public string Layer { get; set; } = "0";
    }

    public class Line : Entity
    {
        public Line() { }
        public Line(XYZ start, XYZ end) { StartPoint = start; EndPoint = end; }
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
    }

    public class LwPolyline : Entity
    {
        public LwPolyline() { }
        public LwPolyline(IEnumerable<Vertex> vertices) => Vertices.AddRange(vertices);
        public List<Vertex> Vertices { get; } = [];
        public bool IsClosed { get; set; }

        public readonly record struct Vertex(double X, double Y);
    }

    public class Circle : Entity
    {
        public XYZ Center { get; set; }
        public double Radius { get; set; }
    }

    public class Ellipse : Entity
    {
        public XYZ Center { get; set; }
        /// <summary>The end of the major axis, relative to the centre.</summary>
        public XYZ MajorAxisEndPoint { get; set; }
        public double RadiusRatio { get; set; } = 1;
        public double StartParameter { get; set; }
        public double EndParameter { get; set; } = 2 * Math.PI;
    }

    public class TextEntity : Entity
    {
        public XYZ InsertPoint { get; set; }
        public double Height { get; set; } = 1;
        public string Value { get; set; } = "";
    }

    public class MText : Entity
    {
        public XYZ InsertPoint { get; set; }
        public double Height { get; set; } = 1;
        public string Value { get; set; } = "";
    }

    public class AttributeDefinition : TextEntity
    {
        public string Tag { get; set; } = "";
    }

    public class AttributeEntity : TextEntity
    {
        public string Tag { get; set; } = "";
    }

    public class Insert : Entity
    {
        public string Block { get; set; } = "";
        public XYZ InsertPoint { get; set; }
        public List<AttributeEntity> Attributes { get; } = [];
    }

    public class Dimension : Entity
    {
        /// <summary>The text the drawing gave the dimension; empty shows the measurement.</summary>
        public string Text { get; set; } = "";
    }
}
