// Stand-in for ACadSharp (not served): the drawing document, its header, tables and colours.
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace ACadSharp
{
    /// <summary>A CAD drawing: its header, its tables and the entities of its model space.</summary>
    public class CadDocument
    {
        public CadDocument()
        {
            Layers.Add(new Layer { Name = "0" });
            TextStyles.Add(new TextStyle { Name = "Standard" });
            DimensionStyles.Add(new DimensionStyle { Name = "Standard" });
            LineTypes.Add(new LineType { Name = "ByBlock" });
            LineTypes.Add(new LineType { Name = "ByLayer" });
            LineTypes.Add(new LineType { Name = "Continuous" });
            Layouts.Add(new Layout { Name = "Model" });
            BlockRecords.Add(new BlockRecord { Name = BlockRecord.ModelSpaceName });
            BlockRecords.Add(new BlockRecord { Name = "*Paper_Space" });
        }

        public CadHeader Header { get; } = new();
        public List<Layer> Layers { get; } = [];
        public List<TextStyle> TextStyles { get; } = [];
        public List<DimensionStyle> DimensionStyles { get; } = [];
        public List<LineType> LineTypes { get; } = [];
        public List<Layout> Layouts { get; } = [];
        public List<BlockRecord> BlockRecords { get; } = [];

        /// <summary>The entities of model space.</summary>
        public List<Entity> Entities => BlockRecords.First(r => r.Name == BlockRecord.ModelSpaceName).Entities;
    }

    /// <summary>A true colour (red, green, blue).</summary>
    public readonly record struct Color(byte R, byte G, byte B)
    {
        /// <summary>The nearest of the seven basic AutoCAD colour indexes (7 is black or white).</summary>
        public short Index
        {
            get
            {
                (short Index, int R, int G, int B)[] basic =
                    [(1, 255, 0, 0), (2, 255, 255, 0), (3, 0, 255, 0), (4, 0, 255, 255), (5, 0, 0, 255), (6, 255, 0, 255), (7, 0, 0, 0), (7, 255, 255, 255)];
                var (r, g, b) = (R, G, B);
                return basic.MinBy(c => (c.R - r) * (c.R - r) + (c.G - g) * (c.G - g) + (c.B - b) * (c.B - b)).Index;
            }
        }
    }
}

namespace ACadSharp.Header
{
    public enum MeasurementUnits { English = 0, Metric = 1 }

    /// <summary>The header variables the writer keeps.</summary>
    public class CadHeader
    {
        /// <summary>The code page the text is written in, e.g. ANSI_1252.</summary>
        public string CodePage { get; set; } = "ANSI_1252";
        public ACadSharp.Types.Units.UnitsType InsUnits { get; set; } = ACadSharp.Types.Units.UnitsType.Unitless;
        public MeasurementUnits MeasurementUnits { get; set; } = MeasurementUnits.English;
    }
}

namespace ACadSharp.Types.Units
{
    public enum UnitsType { Unitless = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }
}

namespace ACadSharp.Tables
{
    public abstract class TableEntry
    {
        public string Name { get; set; } = "";
    }

    public class Layer : TableEntry { }
    public class TextStyle : TableEntry { }
    public class DimensionStyle : TableEntry { }
    public class LineType : TableEntry { }

    /// <summary>A block: model space, paper space or a named block, with the entities it holds.</summary>
    public class BlockRecord : TableEntry
    {
        public const string ModelSpaceName = "*Model_Space";
        public List<Entity> Entities { get; } = [];
    }
}

namespace ACadSharp.Objects
{
    public class Layout
    {
        public string Name { get; set; } = "";
    }
}
