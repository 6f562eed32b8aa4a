using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Pelritor.Engines.Models3D;

/// <summary>The PLY mesh format: a text header followed by an ASCII or binary body.</summary>
internal static class PlyFormat
{
	/// <summary>An element's name, count and properties, exactly as the header declared them.</summary>
	private sealed class Element(string name, long count)
	{
		public string Name { get; } = name;
		/// <summary>How many such elements the body holds.</summary>
		public long Count { get; } = count;
		/// <summary>The properties, in file order.</summary>
		public List<Property> Properties { get; } = [];
	}

	/// <summary>One property of an element. <paramref name="CountType"/> is set exactly for a list property.</summary>
	private sealed record Property(string Name, PlyType Type, PlyType? CountType);

	private enum PlyType
	{
		Int8, UInt8, Int16, UInt16, Int32, UInt32, Float32, Float64
	}

	/// <summary>Reads a body's numbers one field at a time, as a <c>double</c>.</summary>
	private interface IValueReader
	{
		double Read(PlyType type);
	}

	/// <summary>The three encodings of a PLY body.</summary>
	private enum Encoding3
	{
		/// <summary>Whitespace-separated text tokens.</summary>
		Ascii,
		/// <summary>Binary, least significant byte first.</summary>
		LittleEndian,
		/// <summary>Binary, most significant byte first.</summary>
		BigEndian
	}

	/// <summary>Reads and checks the header. A file that is not a PLY file, a bad element count or an unreadable property throws an <see cref="InvalidDataException"/>.</summary>
	private static (Encoding3 Encoding, List<Element> Elements, string? TextureFile) ReadHeader(Stream stream)
	{
		if (ReadHeaderLine(stream) != "ply")
		{
			throw new InvalidDataException("The file is not a PLY file (it does not start with \"ply\").");
		}
		Encoding3? encoding = null;
		string? texture = null;
		List<Element> elements = [];
		while (true)
		{
			string line = ReadHeaderLine(stream) ?? throw new InvalidDataException("The PLY header has no end_header line.");
			string[] tokens = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
			if (tokens.Length == 0)
			{
				continue;
			}
			switch (tokens[0])
			{
				case "end_header":
					return (encoding ?? throw new InvalidDataException("The PLY header has no format line."), elements, texture);
				case "format" when tokens.Length >= 2:
					encoding = tokens[1] switch
					{
						"ascii" => Encoding3.Ascii,
						"binary_little_endian" => Encoding3.LittleEndian,
						"binary_big_endian" => Encoding3.BigEndian,
						_ => throw new InvalidDataException($"Unknown PLY format \"{tokens[1]}\".")
					};
					break;
				case "comment" when tokens.Length >= 3 && tokens[1].Equals("TextureFile", StringComparison.OrdinalIgnoreCase):
					// 'comment TextureFile <file>' names the texture; a later such comment replaces an earlier one.
					texture = line[(line.IndexOf(tokens[1], StringComparison.Ordinal) + tokens[1].Length)..].Trim();
					break;
				case "element" when tokens.Length >= 3:
					if (!long.TryParse(tokens[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long count) || count < 0)
					{
						throw new InvalidDataException($"The PLY element \"{tokens[1]}\" has an invalid count.");
					}
					elements.Add(new Element(tokens[1], count));
					break;
				// A 'property' line before any 'element' line is ignored.
				case "property" when elements.Count > 0:
					Element current = elements[^1];
					if (tokens.Length >= 5 && tokens[1] == "list")
					{
						current.Properties.Add(new Property(tokens[4], Type(tokens[3]), Type(tokens[2])));
					}
					else if (tokens.Length >= 3)
					{
						current.Properties.Add(new Property(tokens[2], Type(tokens[1]), null));
					}
					else
					{
						throw new InvalidDataException($"Invalid PLY property line: \"{line}\".");
					}
					break;
			}
		}
	}

	/// <summary>Returns the vertex to use for a corner with the given texture coordinate and color, adding a copy of the vertex when it was already claimed with other values.</summary>
	private static int Split(MeshPart part, Dictionary<ValueTuple<int, Vector2, Vector4>, int> split, HashSet<int> claimed, int vertex, Vector2 uv, Vector4 color, bool setUv, bool setColor)
	{
		if (setUv && part.TexCoords is null)
		{
			part.TexCoords = new float[part.VertexCount * 2].ToList();
		}
		if (setColor && part.Colors is null)
		{
			part.Colors = Enumerable.Repeat(1f, part.VertexCount * 4).ToList();
		}
		if (claimed.Add(vertex))
		{
			if (part.TexCoords is not null) { part.TexCoords[vertex * 2] = uv.X; part.TexCoords[vertex * 2 + 1] = uv.Y; }
			if (part.Colors is not null) { for (int i = 0; i < 4; part.Colors[vertex * 4 + i] = color[i], i++); }
			return vertex;
		}
		if (part.TexCoord(vertex) == uv && part.Color(vertex) == color)
		{
			return vertex;
		}
		if (split.TryGetValue((vertex, uv, color), out int result))
		{
			return result;
		}
		split[(vertex, uv, color)] = result = part.AddVertex(part.Position(vertex), part.Normals is not null ? part.Normal(vertex) : null, uv, color);
		return result;
	}

	/// <summary>Reads <paramref name="element"/>'s body from <paramref name="values"/> into <paramref name="part"/>.</summary>
	private static void ReadVertices(Element element, IValueReader values, MeshPart part, IProgress<double>? progress, long done, long total, CancellationToken cancellationToken)
	{
		List<string> names = element.Properties.Select(p => p.Name).ToList();
		int[] positions = [names.IndexOf("x"), names.IndexOf("y"), names.IndexOf("z")];
		if (positions.Any(i => i < 0))
		{
			throw new InvalidDataException("The PLY file's vertices have no x, y and z.");
		}
		// Texture coordinates take the first of the known spellings the element has.
		int[] normals = [names.IndexOf("nx"), names.IndexOf("ny"), names.IndexOf("nz")];
		int[] uv = [IndexOfAny(names, "s", "u", "texture_u", "texture_s"), IndexOfAny(names, "t", "v", "texture_v", "texture_t")];
		int[] red = element.Properties.Select(p => ColorChannel(p.Name)).ToArray();
		bool hasNormals = normals.All(i => i >= 0);
		bool hasUv = uv.All(i => i >= 0);
		bool hasColor = red.Any(r => r >= 0);
		if (hasNormals) { part.Normals = []; }
		if (hasUv) { part.TexCoords = []; }
		if (hasColor) { part.Colors = []; }
		int vertexCount = (int)Math.Min(element.Count, 536870911L);
		double[] fields = new double[element.Properties.Count];
		for (int index = 0; index < vertexCount; index++)
		{
			if ((index & 0xFFFF) == 0)
			{
				cancellationToken.ThrowIfCancellationRequested();
				progress?.Report((done + index) / (double)total);
			}
			// Each vertex starts white and opaque; channels the file gives overwrite it.
			Vector4 color = new Vector4(1);
			for (int field = 0; field < fields.Length; field++)
			{
				Property property = element.Properties[field];
				if (property.CountType is PlyType count)
				{
					long n = (long)values.Read(count);
					for (long i = 0; i < n; values.Read(property.Type), i++);
				}
				else
				{
					fields[field] = values.Read(property.Type);
					if (red[field] >= 0) { color[red[field]] = (float)ColorValue(fields[field], property.Type); }
				}
			}
			part.AddVertex(
				new Vector3((float)fields[positions[0]], (float)fields[positions[1]], (float)fields[positions[2]]),
				hasNormals ? new Vector3((float)fields[normals[0]], (float)fields[normals[1]], (float)fields[normals[2]]) : null,
				hasUv ? new Vector2((float)fields[uv[0]], (float)fields[uv[1]]) : null,
				color);
		}
	}

	/// <summary>The index of the first of <paramref name="candidates"/> the element has, or <c>-1</c>.</summary>
	private static int IndexOfAny(List<string> names, params string[] candidates)
	{
		return candidates.Select(c => names.IndexOf(c)).FirstOrDefault(i => i >= 0, -1);
	}

	/// <summary>Which channel — red, green, blue, alpha, <c>0..3</c> — a property name is, or <c>-1</c>.</summary>
	private static int ColorChannel(string name) => name switch
	{
		"red" or "diffuse_red" or "r" => 0,
		"green" or "diffuse_green" or "g" => 1,
		"blue" or "diffuse_blue" or "b" => 2,
		"alpha" or "diffuse_alpha" or "a" => 3,
		_ => -1
	};

	/// <summary>A channel value of type <paramref name="type"/> scaled to a <c>0..1</c> color channel.</summary>
	private static double ColorValue(double value, PlyType type) => type switch
	{
		PlyType.Int8 or PlyType.UInt8 => value / 255,
		PlyType.Int16 or PlyType.UInt16 => value / 65535,
		PlyType.Int32 or PlyType.UInt32 => value > 255 ? value / 4294967295 : value / 255,
		_ => Math.Clamp(value > 1 ? value / 255 : value, 0, 1)
	};

	private static PlyType Type(string name) => name switch
	{
		"char" or "int8" => PlyType.Int8,
		"uchar" or "uint8" => PlyType.UInt8,
		"short" or "int16" => PlyType.Int16,
		"ushort" or "uint16" => PlyType.UInt16,
		"int" or "int32" => PlyType.Int32,
		"uint" or "uint32" => PlyType.UInt32,
		"float" or "float32" => PlyType.Float32,
		"double" or "float64" => PlyType.Float64,
		_ => throw new InvalidDataException($"Unknown PLY property type \"{name}\".")
	};

	/// <summary>Reads one header line, up to a line feed.</summary>
	/// <returns><c>null</c> at the end.</returns>
	private static string? ReadHeaderLine(Stream stream)
	{
		List<byte> line = [];
		int value;
		while ((value = stream.ReadByte()) >= 0)
		{
			if (value == '\n')
			{
				return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
			}
			if (line.Count > 4096)
			{
				throw new InvalidDataException("The file is not a PLY file (its header has an endless line).");
			}
			line.Add((byte)value);
		}
		return line.Count > 0 ? Encoding.ASCII.GetString(line.ToArray()) : null;
	}

	/// <summary>Writes the three components of <paramref name="v"/> as little-endian floats at <paramref name="length"/> and advances it.</summary>
	internal static void WriteVertex(Span<byte> record, ref int length, Vector3 v)
	{
		BinaryPrimitives.WriteSingleLittleEndian(record[length..], v.X);
		BinaryPrimitives.WriteSingleLittleEndian(record[(length + 4)..], v.Y);
		BinaryPrimitives.WriteSingleLittleEndian(record[(length + 8)..], v.Z);
		length += 12;
	}

	/// <summary>Reads a PLY file's vertices and faces into one mesh part; a texture the header names becomes its material.</summary>
	public static Model3D Read(string path, IProgress<double>? progress, CancellationToken cancellationToken)
	{
		using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
		(Encoding3 encoding, List<Element> elements, string? textureFile) = ReadHeader(stream);
		IValueReader values = encoding == Encoding3.Ascii ? new AsciiReader(stream) : new BinaryReader(stream, encoding == Encoding3.BigEndian);
		Model3D model = new();
		MeshPart part = new() { Name = Path.GetFileNameWithoutExtension(path) };
		model.Parts.Add(part);
		long total = Math.Max(1, elements.Sum(e => e.Count));
		long done = 0;
		foreach (Element element in elements)
		{
			switch (element.Name)
			{
				case "vertex":
					ReadVertices(element, values, part, progress, done, total, cancellationToken);
					break;
				case "face":
					ReadFaces(element, values, part, cancellationToken);
					break;
				default:
					// Elements this reader has no use for (edges, materials) are read past.
					for (long index = 0; index < element.Count; index++)
						foreach (Property property in element.Properties)
							Skip(values, property);
					break;
			}
			done += element.Count;
		}
		if (textureFile is not null && ObjFormat.Resolve(Path.GetDirectoryName(Path.GetFullPath(path))!, textureFile) is { } texturePath)
		{
			byte[] bytes = File.ReadAllBytes(texturePath);
			model.Materials.Add(new Material3D { Name = Path.GetFileNameWithoutExtension(texturePath), BaseColorTexture = new Texture3D(bytes, Texture3D.Sniff(bytes, Path.GetExtension(texturePath)), Path.GetFileNameWithoutExtension(texturePath)) });
			part.Material = 0;
		}
		progress?.Report(1);
		return model;
	}

	private static void Skip(IValueReader values, Property property)
	{
		if (property.CountType is PlyType count)
		{
			long n = (long)values.Read(count);
			for (long i = 0; i < n; values.Read(property.Type), i++);
		}
		else
		{
			values.Read(property.Type);
		}
	}

	/// <summary>Reads the faces: corner lists, with texture coordinates and colours per face where the file gives them, triangulated into <paramref name="part"/>.</summary>
	private static void ReadFaces(Element element, IValueReader values, MeshPart part, CancellationToken cancellationToken)
	{
		int vertexCount = part.VertexCount;
		Dictionary<ValueTuple<int, Vector2, Vector4>, int> split = [];
		HashSet<int> claimed = [];
		List<int> corners = [];
		List<double> texcoords = [];
		int[] channels = element.Properties.Select(p => p.CountType is null ? ColorChannel(p.Name) : -1).ToArray();
		for (long index = 0; index < element.Count; index++)
		{
			if ((index & 0xFFFF) == 0)
				cancellationToken.ThrowIfCancellationRequested();
			corners.Clear();
			texcoords.Clear();
			Vector4 color = Vector4.One;
			bool hasColor = false;
			for (int field = 0; field < element.Properties.Count; field++)
			{
				Property property = element.Properties[field];
				if (property.CountType is PlyType countType)
				{
					long n = (long)values.Read(countType);
					List<double>? target = property.Name is "vertex_indices" or "vertex_index" ? null : property.Name == "texcoord" ? texcoords : [];
					for (long i = 0; i < n; i++)
					{
						double value = values.Read(property.Type);
						if (target is null)
						{
							if (value < 0 || value >= vertexCount)
								throw new InvalidDataException($"A PLY face refers to vertex {value}, but the file has only {vertexCount} vertices.");
							corners.Add((int)value);
						}
						else
						{
							target.Add(value);
						}
					}
				}
				else
				{
					double value = values.Read(property.Type);
					if (channels[field] >= 0)
					{
						color[channels[field]] = (float)ColorValue(value, property.Type);
						hasColor = true;
					}
				}
			}
			bool hasUv = texcoords.Count == corners.Count * 2 && corners.Count > 0;
			if (hasUv || hasColor)
			{
				for (int i = 0; i < corners.Count; i++)
				{
					int vertex = corners[i];
					Vector2 uv = hasUv ? new Vector2((float)texcoords[i * 2], (float)texcoords[i * 2 + 1]) : part.TexCoord(vertex);
					corners[i] = Split(part, split, claimed, vertex, uv, hasColor ? color : part.Color(vertex), hasUv, hasColor);
				}
			}
			Triangulator.AddPolygon(part, System.Runtime.InteropServices.CollectionsMarshal.AsSpan(corners));
		}
	}

	/// <summary>Writes the model as one binary little-endian PLY: every part's vertices, then its triangles. Colours go out for every vertex or none, as in OBJ.</summary>
	public static void Write(Model3D model, Stream output, CancellationToken cancellationToken)
	{
		bool normals = model.Parts.All(p => p.Normals is not null);
		bool uvs = model.Parts.All(p => p.TexCoords is not null);
		bool colors = model.Parts.Any(p => p.Colors is not null);
		StringBuilder header = new();
		header.Append("ply\nformat binary_little_endian 1.0\ncomment Written by Pelritor\n");
		header.Append("element vertex ").Append(model.VertexCount.ToString(CultureInfo.InvariantCulture)).Append('\n');
		header.Append("property float x\nproperty float y\nproperty float z\n");
		if (normals) header.Append("property float nx\nproperty float ny\nproperty float nz\n");
		if (uvs) header.Append("property float s\nproperty float t\n");
		if (colors) header.Append("property uchar red\nproperty uchar green\nproperty uchar blue\nproperty uchar alpha\n");
		header.Append("element face ").Append(model.TriangleCount.ToString(CultureInfo.InvariantCulture)).Append('\n');
		header.Append("property list uchar int vertex_indices\nend_header\n");
		using BufferedStream buffered = new(output, 1 << 20);
		buffered.Write(Encoding.ASCII.GetBytes(header.ToString()));

		Span<byte> record = stackalloc byte[40];
		foreach (MeshPart part in model.Parts)
		{
			cancellationToken.ThrowIfCancellationRequested();
			Vector4 tint = MeshMath.LinearToSrgb(model.MaterialOf(part)?.BaseColor ?? Vector4.One);
			for (int v = 0; v < part.VertexCount; v++)
			{
				int length = 0;
				WriteVertex(record, ref length, part.Position(v));
				if (normals) WriteVertex(record, ref length, part.Normal(v));
				if (uvs)
				{
					Vector2 uv = part.TexCoord(v);
					BinaryPrimitives.WriteSingleLittleEndian(record[length..], uv.X);
					BinaryPrimitives.WriteSingleLittleEndian(record[(length + 4)..], uv.Y);
					length += 8;
				}
				if (colors)
				{
					Vector4 c = part.Colors is null ? tint : part.Color(v);
					for (int i = 0; i < 4; i++) record[length++] = MeshMath.ToByte(c[i]);
				}
				buffered.Write(record[..length]);
			}
		}
		int first = 0;
		foreach (MeshPart part in model.Parts)
		{
			cancellationToken.ThrowIfCancellationRequested();
			ReadOnlySpan<int> indices = part.IndexSpan;
			for (int t = 0; t + 2 < indices.Length; t += 3)
			{
				record[0] = 3;
				for (int c = 0; c < 3; c++)
					BinaryPrimitives.WriteInt32LittleEndian(record[(1 + c * 4)..], first + indices[t + c]);
				buffered.Write(record[..13]);
			}
			first += part.VertexCount;
		}
	}

	private sealed class AsciiReader : IValueReader
	{
		private readonly StreamReader _reader;
		private string _line;
		private int _position;

		public AsciiReader(Stream stream)
		{
			_reader = new StreamReader(stream, Encoding.ASCII, false, 65536);
			_line = "";
		}

		public double Read(PlyType type)
		{
			while (true)
			{
				while (_position < _line.Length && char.IsWhiteSpace(_line[_position]))
				{
					_position++;
				}
				if (_position < _line.Length)
				{
					break;
				}
				_line = _reader.ReadLine() ?? throw new InvalidDataException("The PLY file is cut short: it ends before all vertices and faces were read.");
				_position = 0;
			}
			int start = _position;
			while (_position < _line.Length && !char.IsWhiteSpace(_line[_position])) { _position++; }
			ReadOnlySpan<char> token = _line.AsSpan(start, _position - start);
			return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : throw new InvalidDataException($"The PLY file has an invalid number: \"{token}\".");
		}
	}

	private sealed class BinaryReader : IValueReader
	{
		private Stream _stream;
		private readonly bool _bigEndian;
		private readonly byte[] _buffer;
		// The unread bytes of '_buffer' run from '_position' to '_length'.
		private int _position;
		private int _length;

		public BinaryReader(Stream stream, bool bigEndian)
		{
			_bigEndian = bigEndian;
			_stream = stream;
			_buffer = new byte[65536];
		}

		public double Read(PlyType type)
		{
			int size = type switch
			{
				PlyType.Int8 or PlyType.UInt8 => 1,
				PlyType.Int16 or PlyType.UInt16 => 2,
				PlyType.Float64 => 8,
				_ => 4
			};
			if (_length - _position < size)
			{
				Fill(size);
			}
			Span<byte> group = new Span<byte>(_buffer, _position, size);
			_position += size;
			return type switch
			{
				PlyType.Int8 => (sbyte)group[0],
				PlyType.UInt8 => group[0],
				PlyType.Int16 => _bigEndian ? BinaryPrimitives.ReadInt16BigEndian(group) : BinaryPrimitives.ReadInt16LittleEndian(group),
				PlyType.UInt16 => _bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(group) : BinaryPrimitives.ReadUInt16LittleEndian(group),
				PlyType.Int32 => _bigEndian ? BinaryPrimitives.ReadInt32BigEndian(group) : BinaryPrimitives.ReadInt32LittleEndian(group),
				PlyType.UInt32 => _bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(group) : BinaryPrimitives.ReadUInt32LittleEndian(group),
				PlyType.Float32 => _bigEndian ? BinaryPrimitives.ReadSingleBigEndian(group) : BinaryPrimitives.ReadSingleLittleEndian(group),
				_ => _bigEndian ? BinaryPrimitives.ReadDoubleBigEndian(group) : BinaryPrimitives.ReadDoubleLittleEndian(group)
			};
		}

		private void Fill(int size)
		{
			// Moves the leftover bytes to the front, then tops the buffer up; fewer than 'size' bytes means the file ends early.
			int leftover = _length - _position;
			Array.Copy(_buffer, _position, _buffer, 0, leftover);
			_position = 0;
			_length = leftover + _stream.ReadAtLeast(_buffer.AsSpan(leftover), size - leftover, false);
			if (_length < size)
			{
				throw new InvalidDataException("The PLY file is cut short: it ends before all vertices and faces were read.");
			}
		}
	}
}
