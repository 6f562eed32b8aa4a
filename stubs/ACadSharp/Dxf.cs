// Stand-in for ACadSharp (not served): writes a drawing as ASCII DXF (AutoCAD R14 layout) and
// reads back the DXF it writes: header units and code page, layers, and the model-space entities.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.IO
{
    /// <summary>
    /// The stub writes only HEADER, TABLES, BLOCKS and ENTITIES, with four header variables and
    /// four tables. ACadSharp's writer also emits CLASSES and OBJECTS sections and the full table
    /// set.
    /// </summary>
    public static class DxfWriter
    {
        public static void Write(string path, CadDocument document)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var dxf = new Writer();
            dxf.Section("HEADER");
            // The stub always writes AC1014 as the version, whatever the document holds, whereas
            // ACadSharp writes the version taken from the document's header.
            dxf.Pair(9, "$ACADVER"); dxf.Pair(1, "AC1014");
            dxf.Pair(9, "$DWGCODEPAGE"); dxf.Pair(3, document.Header.CodePage);
            dxf.Pair(9, "$INSUNITS"); dxf.Pair(70, (int)document.Header.InsUnits);
            dxf.Pair(9, "$MEASUREMENT"); dxf.Pair(70, (int)document.Header.MeasurementUnits);
            dxf.EndSection();

            dxf.Section("TABLES");
            dxf.Table("LTYPE", document.LineTypes, l => { dxf.Pair(70, 0); dxf.Pair(3, ""); dxf.Pair(72, 65); dxf.Pair(73, 0); dxf.Pair(40, 0.0); });
            dxf.Table("LAYER", document.Layers, l => { dxf.Pair(70, 0); dxf.Pair(62, 7); dxf.Pair(6, "Continuous"); });
            dxf.Table("STYLE", document.TextStyles, s => { dxf.Pair(70, 0); dxf.Pair(40, 0.0); dxf.Pair(41, 1.0); dxf.Pair(50, 0.0); dxf.Pair(71, 0); dxf.Pair(42, 2.5); dxf.Pair(3, "txt"); dxf.Pair(4, ""); });
            dxf.Table("DIMSTYLE", document.DimensionStyles, s => dxf.Pair(70, 0));
            dxf.EndSection();

            dxf.Section("BLOCKS");
            foreach (var block in document.BlockRecords.Where(b => b.Name != BlockRecord.ModelSpaceName))
            {
                dxf.Pair(0, "BLOCK"); dxf.Handle(); dxf.Pair(8, "0"); dxf.Pair(2, block.Name); dxf.Pair(70, 0);
                dxf.Point(10, default); dxf.Pair(3, block.Name); dxf.Pair(1, "");
                foreach (var entity in block.Entities) dxf.Entity(entity);
                dxf.Pair(0, "ENDBLK"); dxf.Handle(); dxf.Pair(8, "0");
            }
            dxf.EndSection();

            dxf.Section("ENTITIES");
            foreach (var entity in document.Entities) dxf.Entity(entity);
            dxf.EndSection();
            dxf.Pair(0, "EOF");

            File.WriteAllText(path, dxf.ToString(), DxfEncoding.Of(document.Header.CodePage));
        }

        private sealed class Writer
        {
            private readonly StringBuilder _text = new();
            private int _handle = 0x20;

            public void Pair(int code, string value) => _text.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append('\n').Append(value).Append('\n');
            public void Pair(int code, int value) => Pair(code, value.ToString(CultureInfo.InvariantCulture));
            public void Pair(int code, double value) => Pair(code, value.ToString("0.0##############", CultureInfo.InvariantCulture));
            public void Handle() => Pair(5, (_handle++).ToString("X", CultureInfo.InvariantCulture));

            public void Point(int code, XYZ point)
            {
                Pair(code, point.X); Pair(code + 10, point.Y); Pair(code + 20, point.Z);
            }

            public void Section(string name) { Pair(0, "SECTION"); Pair(2, name); }
            public void EndSection() => Pair(0, "ENDSEC");

            public void Table<T>(string name, List<T> entries, Action<T> body) where T : TableEntry
            {
                Pair(0, "TABLE"); Pair(2, name); Handle(); Pair(70, entries.Count);
                foreach (var entry in entries)
                {
                    Pair(0, name); Handle(); Pair(2, entry.Name);
                    body(entry);
                }
                Pair(0, "ENDTAB");
            }

            public void Entity(Entity entity)
            {
                void Head(string type)
                {
                    Pair(0, type); Handle(); Pair(8, entity.Layer);
                    Pair(62, entity.Color.Index);
                    Pair(420, (entity.Color.R << 16) | (entity.Color.G << 8) | entity.Color.B);
                }

                switch (entity)
                {
                    case Line line:
                        Head("LINE"); Point(10, line.StartPoint); Point(11, line.EndPoint);
                        break;
                    case LwPolyline polyline:
                        Head("LWPOLYLINE"); Pair(90, polyline.Vertices.Count); Pair(70, polyline.IsClosed ? 1 : 0);
                        foreach (var vertex in polyline.Vertices) { Pair(10, vertex.X); Pair(20, vertex.Y); }
                        break;
                    case Circle circle:
                        Head("CIRCLE"); Point(10, circle.Center); Pair(40, circle.Radius);
                        break;
                    case Ellipse ellipse:
                        Head("ELLIPSE"); Point(10, ellipse.Center); Point(11, ellipse.MajorAxisEndPoint);
                        Pair(40, ellipse.RadiusRatio); Pair(41, ellipse.StartParameter); Pair(42, ellipse.EndParameter);
                        break;
                    case AttributeDefinition definition:
                        Head("ATTDEF"); Point(10, definition.InsertPoint); Pair(40, definition.Height);
                        Pair(1, definition.Value); Pair(3, definition.Tag); Pair(2, definition.Tag); Pair(70, 0);
                        break;
                    case TextEntity text:
                        Head("TEXT"); Point(10, text.InsertPoint); Pair(40, text.Height); Pair(1, text.Value);
                        break;
                    case MText text:
                        Head("MTEXT"); Point(10, text.InsertPoint); Pair(40, text.Height); Pair(1, text.Value);
                        break;
                    case Insert insert:
                        Head("INSERT"); Pair(66, insert.Attributes.Count > 0 ? 1 : 0); Pair(2, insert.Block); Point(10, insert.InsertPoint);
                        foreach (var attribute in insert.Attributes)
                        {
                            Pair(0, "ATTRIB"); Handle(); Pair(8, entity.Layer); Point(10, attribute.InsertPoint);
                            Pair(40, attribute.Height); Pair(1, attribute.Value); Pair(2, attribute.Tag); Pair(70, 0);
                        }
                        if (insert.Attributes.Count > 0) { Pair(0, "SEQEND"); Handle(); Pair(8, entity.Layer); }
                        break;
                    // The stub writes a dimension as its type, layer, colours and text only, with
                    // no geometry or block, unlike ACadSharp, which writes the dimension's full
                    // data.
                    case Dimension dimension:
                        Head("DIMENSION"); Pair(1, dimension.Text);
                        break;
                }
            }

            public override string ToString() => _text.ToString();
        }
    }

    public static class DxfReader
    {
        /// <summary>
        /// The stub reads back only the header units and code page, layer names and model-space
        /// entities of eight types. It skips the BLOCKS section, so an INSERT names a block that
        /// the returned document lacks, whereas ACadSharp's reader also loads block records, other
        /// tables and objects.
        /// </summary>
        public static CadDocument Read(string path)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The code page is read from the header first; the text is then decoded by it.
            var pairs = Pairs(File.ReadAllText(path, Encoding.Latin1));
            var page = pairs.SkipWhile(p => p.Value != "$DWGCODEPAGE").Skip(1).FirstOrDefault().Value ?? "ANSI_1252";
            pairs = Pairs(File.ReadAllText(path, DxfEncoding.Of(page)));

            var document = new CadDocument();
            document.Layers.Clear();
            document.Header.CodePage = page;
            string section = "", variable = "";
            for (var i = 0; i < pairs.Count; i++)
            {
                var (code, value) = pairs[i];
                if (code == 0 && value == "SECTION" && i + 1 < pairs.Count) { section = pairs[++i].Value; continue; }
                if (section == "HEADER")
                {
                    if (code == 9) variable = value;
                    else if (code == 70 && variable == "$INSUNITS") document.Header.InsUnits = (UnitsType)int.Parse(value, CultureInfo.InvariantCulture);
                    else if (code == 70 && variable == "$MEASUREMENT") document.Header.MeasurementUnits = (MeasurementUnits)int.Parse(value, CultureInfo.InvariantCulture);
                }
                else if (section == "TABLES" && code == 0 && value == "LAYER")
                {
                    var fields = Fields(pairs, ref i);
                    document.Layers.Add(new Layer { Name = fields.Text(2) });
                }
                else if (section == "ENTITIES" && code == 0 && value != "ENDSEC")
                {
                    var fields = Fields(pairs, ref i);
                    if (Entity(value, fields) is { } entity) document.Entities.Add(entity);
                }
            }
            return document;
        }

        private static Entity? Entity(string type, Fields f)
        {
            Entity? entity = type switch
            {
                "LINE" => new Line(f.Point(10), f.Point(11)),
                "LWPOLYLINE" => new LwPolyline(f.All(10).Zip(f.All(20), (x, y) => new LwPolyline.Vertex(x, y))) { IsClosed = (f.Int(70) & 1) != 0 },
                "CIRCLE" => new Circle { Center = f.Point(10), Radius = f.Number(40) },
                "ELLIPSE" => new Ellipse { Center = f.Point(10), MajorAxisEndPoint = f.Point(11), RadiusRatio = f.Number(40), StartParameter = f.Number(41), EndParameter = f.Number(42) },
                "TEXT" => new TextEntity { InsertPoint = f.Point(10), Height = f.Number(40), Value = f.Text(1) },
                "MTEXT" => new MText { InsertPoint = f.Point(10), Height = f.Number(40), Value = f.Text(1) },
                "INSERT" => new Insert { Block = f.Text(2), InsertPoint = f.Point(10) },
                "DIMENSION" => new Dimension { Text = f.Text(1) },
                _ => null,
            };
            if (entity != null)
            {
                entity.Layer = f.Text(8) is { Length: > 0 } layer ? layer : "0";
                var rgb = f.Int(420);
                entity.Color = new Color((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            }
            return entity;
        }

        private static List<(int Code, string Value)> Pairs(string text)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var pairs = new List<(int, string)>();
            for (var i = 0; i + 1 < lines.Length; i += 2)
                pairs.Add((int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture), lines[i + 1]));
            return pairs;
        }

        private static Fields Fields(List<(int Code, string Value)> pairs, ref int i)
        {
            var fields = new Fields();
            while (i + 1 < pairs.Count && pairs[i + 1].Code != 0) fields.Add(pairs[++i]);
            return fields;
        }
    }

    internal sealed class Fields : List<(int Code, string Value)>
    {
        public string Text(int code) => Unescape(this.FirstOrDefault(p => p.Code == code).Value ?? "");
        public double Number(int code) => All(code).DefaultIfEmpty(0).First();
        public int Int(int code) => int.TryParse(this.FirstOrDefault(p => p.Code == code).Value?.Trim(), CultureInfo.InvariantCulture, out var n) ? n : 0;
        public IEnumerable<double> All(int code) => this.Where(p => p.Code == code).Select(p => double.Parse(p.Value.Trim(), CultureInfo.InvariantCulture));
        public XYZ Point(int code) => new(Number(code), Number(code + 10), Number(code + 20));

        // A character the code page can't hold was written as \U+XXXX.
        private static string Unescape(string text) =>
            Regex.Replace(text, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
    }

    internal static class DxfEncoding
    {
        public static Encoding Of(string codePage)
        {
            var name = codePage.ToUpperInvariant();
            var page = name switch
            {
                "KCS5601" or "JOHAB" => 949,
                "BIG5" => 950,
                "GB2312" => 936,
                "SHIFT_JIS" or "DOS932" => 932,
                _ when name.StartsWith("ANSI_", StringComparison.Ordinal) && int.TryParse(name[5..], out var n) => n,
                _ => 1252,
            };
            return Encoding.GetEncoding(page);
        }
    }
}
