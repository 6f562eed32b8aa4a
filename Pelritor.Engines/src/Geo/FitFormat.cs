using System.Buffers.Binary;
using System.Globalization;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Office.Sheets;

namespace Pelritor.Engines.Geo;

// A FIT activity file: a binary protocol of definition records and the data records they describe.
// The engine takes the track (latitude, longitude, elevation, time) and the heart rate, cadence,
// power, speed and distance, all scaled as the profile defines them.
//
// The reader is strict: every definition and data record must decode completely and lie inside
// the data length, the header and file CRCs must match, and the file id must say this is an
// activity.
internal static class FitFormat
{
    // The defined payload ceiling (4 GiB) is not what a household computer can be asked to hold.
    internal const long MaxFileBytes = 64L << 20;
    internal const int MaxRecords = 2_000_000;

    private const long FitEpochOffset = 631_065_600; // FIT seconds are counted from 1989-12-31

    private static string[] Names(int count, params (int Value, string Name)[] entries)
    {
        var list = new string[count];
        foreach (var (value, name) in entries)
        {
            list[value] = name;
        }
        return list;
    }

    private static readonly string[] FileNames = Names(255, (1, "device"), (2, "settings"),
        (3, "sport"), (4, "activity"), (5, "workout"), (6, "course"), (7, "schedules"), (9, "weight"),
        (10, "totals"), (11, "goals"), (14, "blood_pressure"), (15, "monitoring_a"),
        (20, "activity_summary"), (28, "monitoring_daily"), (32, "monitoring_b"), (34, "segment"),
        (35, "segment_list"), (40, "exd_configuration"), (247, "mfg_range_min"), (254, "mfg_range_max"));
    private static readonly string[] SportNames = Names(255, (0, "generic"), (1, "running"),
        (2, "cycling"), (3, "transition"), (4, "fitness_equipment"), (5, "swimming"), (6, "basketball"),
        (7, "soccer"), (8, "tennis"), (9, "american_football"), (10, "training"), (11, "walking"),
        (12, "cross_country_skiing"), (13, "alpine_skiing"), (14, "snowboarding"), (15, "rowing"),
        (16, "mountaineering"), (17, "hiking"), (18, "multisport"), (19, "paddling"), (20, "flying"),
        (21, "e_biking"), (22, "motorcycling"), (23, "boating"), (24, "driving"), (25, "golf"),
        (26, "hang_gliding"), (27, "horseback_riding"), (28, "hunting"), (29, "fishing"),
        (30, "inline_skating"), (31, "rock_climbing"), (32, "sailing"), (33, "ice_skating"),
        (34, "sky_diving"), (35, "snowshoeing"), (36, "snowmobiling"), (37, "stand_up_paddleboarding"),
        (38, "surfing"), (39, "wakeboarding"), (40, "water_skiing"), (41, "kayaking"), (42, "rafting"),
        (43, "windsurfing"), (44, "kitesurfing"), (45, "tactical"), (46, "jumpmaster"), (47, "boxing"),
        (48, "floor_climbing"), (49, "baseball"), (53, "diving"), (56, "shooting"), (58, "winter_sport"),
        (59, "grinding"), (62, "hiit"), (63, "video_gaming"), (64, "racket"), (65, "wheelchair_push_walk"),
        (66, "wheelchair_push_run"), (67, "meditation"), (68, "para_sport"), (69, "disc_golf"),
        (70, "team_sport"), (71, "cricket"), (72, "rugby"), (73, "hockey"), (74, "lacrosse"),
        (75, "volleyball"), (76, "water_tubing"), (77, "wakesurfing"), (78, "water_sport"),
        (79, "archery"), (80, "mixed_martial_arts"), (81, "motor_sports"), (82, "snorkeling"),
        (83, "dance"), (84, "jump_rope"), (85, "pool_apnea"), (86, "mobility"), (87, "geocaching"),
        (88, "canoeing"), (254, "all"));

    internal static string SportName(int sport)
        => sport >= 0 && sport < SportNames.Length && SportNames[sport] is { } name
            ? name
            : sport.ToString(CultureInfo.InvariantCulture);

    public static GeoDataset ToDataset(FitActivity activity, string path)
    {
        var located = activity.Records
            .Where(static record => record.Latitude is not null && record.Longitude is not null)
            .ToList();
        if (located.Count == 0)
        {
            throw new ConversionRefusedException("error.fit_no_positions");
        }
        var properties = new List<KeyValuePair<string, object>>();
        if (activity.Sports.Count > 0)
        {
            properties.Add(new("type", string.Join(", ", activity.Sports)));
        }
        var start = located.Count == 1
            ? located[0].Time
            : activity.SessionStart ?? activity.Records
                .Select(static record => record.Time)
                .FirstOrDefault(static time => time is not null);
        if (start is { } date)
        {
            properties.Add(new("time", date.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));
        }
        var coords = located
            .Select(static record => new Coord(record.Longitude!.Value, record.Latitude!.Value,
                record.Elevation ?? double.NaN))
            .ToArray();
        GeoGeometry geometry = coords.Length == 1
            ? new GeoPoint(coords[0])
            : new GeoLineString(coords, located.Any(static record => record.Time is not null)
                ? located.Select(static record => record.Time).ToArray()
                : null);
        return new GeoDataset
        {
            Name = Path.GetFileNameWithoutExtension(path),
            SparseHeights = true,
            Features = { new GeoFeature(geometry, properties) },
        };
    }

    // The valid raw range of each field the engine reads; a value outside it is taken as absent.
    private static (double Low, double High)? ProfileRange(int message, int number) => (message, number) switch
    {
        (20, 0 or 1) => (int.MinValue, 0x7FFFFFFE),     // positions in semicircles
        (_, 253) or (20, 5 or 73 or 78) => (0, 0xFFFFFFFE), // timestamps, distance and enhanced values
        (18, 5) => (0, 254),                            // session sport
        (20, 2 or 6 or 7) => (0, 65534),                // altitude, speed and power
        (18, 2) => (0, 0xFFFFFFFE),
        (0, 0) or (20, 3 or 4) => (0, 254),             // file type, heart rate and cadence
        _ => null,
    };

    private static DateTime? ToDate(uint? seconds) => seconds is { } value
        ? DateTime.UnixEpoch.AddSeconds((long)value + FitEpochOffset)
        : null;

    public static FitActivity Read(string path, CancellationToken ct,
        long maxBytes = MaxFileBytes, int maxRecords = MaxRecords)
    {
        using var stream = File.OpenRead(path);
        Span<byte> head = stackalloc byte[14];
        var read = stream.ReadAtLeast(head, 14, throwOnEndOfStream: false);
        if (read < 12 || head[0] < 12 || !head.Slice(8, 4).SequenceEqual(".FIT"u8))
        {
            throw new ConversionRefusedException("error.fit_not_fit");
        }
        // Cheaper to refuse on the disc than to pull into memory: the protocol caps the payload at
        // 4 GiB and a household computer is not asked to hold that.
        if (stream.Length > maxBytes)
        {
            throw new ConversionRefusedException("error.fit_too_large", "64 MB");
        }
        var headerSize = head[0];
        // A fourteen-byte header may carry a CRC over its first twelve bytes; zero means none.
        if (headerSize >= 14 && read >= 14)
        {
            var headerCrc = BinaryPrimitives.ReadUInt16LittleEndian(head.Slice(12));
            if (headerCrc != 0 && headerCrc != FitCrc(head.Slice(0, 12)))
            {
                throw Damaged("header CRC");
            }
        }
        var dataSize = BinaryPrimitives.ReadUInt32LittleEndian(head.Slice(4, 4));
        var dataEnd = headerSize + (long)dataSize;
        if (dataEnd + 2 > stream.Length)
        {
            throw Damaged("cut short");
        }
        stream.Position = 0;
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        if (FitCrc(bytes.AsSpan(0, (int)dataEnd)) != BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan((int)dataEnd, 2)))
        {
            throw Damaged("CRC");
        }
        if (dataEnd + 2 < bytes.Length)
        {
            // A file may chain another FIT file after its own CRC; a chained file is a different
            // refusal from trailing garbage.
            const int SecondChunkSize = 12;
            throw bytes.Length - dataEnd - 2 >= SecondChunkSize && bytes.AsSpan((int)dataEnd + 10, 4).SequenceEqual(".FIT"u8)
                ? new ConversionRefusedException("error.fit_chained")
                : Damaged("extra bytes");
        }

        var activity = new FitActivity();
        var definitions = new Definition?[16];
        int position = headerSize;
        var limit = (int)dataEnd;
        var counted = 0;
        void Require(int count)
        {
            if (count > limit - position)
            {
                throw Damaged("cut short");
            }
        }
        uint? time = null;
        int? fileType = null;
        var sawMessage = false;
        while (position < limit)
        {
            ct.ThrowIfCancellationRequested();
            var header = bytes[position++];
            var compressed = (header & 0x80) != 0;
            var local = compressed ? (header >> 5) & 3 : header & 0xF;
            if (!compressed && (header & 0x40) != 0)
            {
                // A definition record: a reserved byte, the architecture, the global message
                // number, the field count, three bytes per field and, with the developer flag,
                // three bytes per developer field.
                Require(5);
                position++; // reserved
                var arch = bytes[position++];
                if (arch is not (0 or 1))
                {
                    throw Damaged("architecture");
                }
                var bigEndian = arch == 1;
                var message = Read16(bytes.AsSpan(position, 2), bigEndian);
                position += 2;
                var fieldCount = bytes[position++];
                Require(fieldCount * 3);
                var fields = new Field[fieldCount];
                for (var i = 0; i < fields.Length; i++)
                {
                    fields[i] = new Field(bytes[position], bytes[position + 1], bytes[position + 2]);
                    position += 3;
                }
                var devBytes = 0;
                if ((header & 0x20) != 0)
                {
                    Require(1);
                    var devCount = bytes[position++];
                    Require(devCount * 3);
                    for (var i = 0; i < devCount; i++)
                    {
                        devBytes += bytes[position + 1]; // the dev data index is not needed to skip
                        position += 3;
                    }
                }
                definitions[local] = new Definition(message, bigEndian, fields, devBytes);
                continue;
            }
            var definition = definitions[local] ?? throw Damaged($"undefined local message {local}");
            uint? timestamp = null;
            if (compressed && time is { } previous)
            {
                var offset = (uint)(header & 0x1F);
                var candidate = (previous & ~0x1Fu) + offset + (offset < (previous & 0x1F) ? 0x20u : 0);
                if (candidate >= 0x10000000)
                {
                    timestamp = candidate;
                }
            }
            double? latitude = null, longitude = null, elevation = null, speed = null, distance = null;
            double? enhancedElevation = null, enhancedSpeed = null;
            int? heartRate = null, cadence = null, power = null;
            uint? sessionStart = null;
            int? sport = null;
            foreach (var field in definition.Fields)
            {
                Require(field.Size);
                var value = ReadNumber(bytes.AsSpan(position, field.Size), field.Type, definition.BigEndian);
                position += field.Size;
                if (value is not { } number)
                {
                    continue;
                }
                if (ProfileRange(definition.Message, field.Number) is var range && range is { } bounds
                    && (number < bounds.Low || number > bounds.High || number != Math.Floor(number)))
                {
                    continue;
                }
                if (field.Number == 253 && number >= 268_435_456 && number < uint.MaxValue)
                {
                    // Only values from 268,435,456 up are taken as timestamps; each one also carries
                    // the chain that compressed headers count from.
                    timestamp = (uint)number;
                    time = timestamp;
                }
                switch (definition.Message, field.Number)
                {
                    case (0, 0):                         // file id type
                        if (!sawMessage && number <= 254) { fileType = (int)number; }
                        break;
                    case (18, 2):                        // session start_time
                        if (number is >= 268_435_456 and < uint.MaxValue) { sessionStart = (uint)number; }
                        break;
                    case (18, 5):                        // session sport
                        if (number <= 254) { sport = (int)number; }
                        break;
                    case (20, 0):                        // position_lat, semicircles
                        latitude = number * (180.0 / 2_147_483_648.0);
                        break;
                    case (20, 1):                        // position_long, semicircles
                        longitude = number * (180.0 / 2_147_483_648.0);
                        break;
                    case (20, 2):                        // altitude, metres = raw/5 - 500
                        elevation = number / 5.0 - 500.0;
                        break;
                    case (20, 3):                        // heart_rate, bpm
                        heartRate = (int)number;
                        break;
                    case (20, 4):                        // cadence, rpm
                        cadence = (int)number;
                        break;
                    case (20, 5):                        // distance, metres = raw/100
                        distance = number / 100.0;
                        break;
                    case (20, 6):                        // speed, m/s = raw/1000
                        speed = number / 1000.0;
                        break;
                    case (20, 7):                        // power, watts
                        power = (int)number;
                        break;
                    case (20, 73):                       // enhanced_speed, m/s = raw/1000
                        enhancedSpeed = number / 1000.0;
                        break;
                    case (20, 78):                       // enhanced_altitude, metres = raw/5 - 500
                        enhancedElevation = number / 5.0 - 500.0;
                        break;
                }
            }
            Require(definition.DeveloperBytes);
            position += definition.DeveloperBytes; // dev fields themselves aren't for this family

            if (timestamp is { } stamp)
            {
                time = stamp;
            }
            switch (definition.Message)
            {
                case 0:
                    sawMessage = true;
                    break;
                case 18:
                    activity.AddSession(ToDate(sessionStart), sport);
                    break;
                case 20:
                    if (counted++ >= maxRecords)
                    {
                        throw new ConversionRefusedException("error.fit_too_large", "2000000 records");
                    }
                    // A fix outside its forms, or with one half missing, is an absent fix.
                    if (latitude is null or < -90 or > 90 || longitude is null or < -180 or > 180)
                    {
                        longitude = latitude = null;
                    }
                    var height = enhancedElevation ?? elevation; // the enhanced form wins
                    var pace = enhancedSpeed ?? speed;
                    if (timestamp is not null || latitude is not null || heartRate is not null ||
                        cadence is not null || power is not null || pace is not null || distance is not null)
                    {
                        activity.Records.Add(new FitRecord(ToDate(timestamp), latitude, longitude,
                            height, heartRate, cadence, power, pace, distance));
                    }
                    break;
            }
        }
        // A file without a file id is refused, and so is any file type but an activity.
        if (!sawMessage || fileType is null)
        {
            throw new ConversionRefusedException("error.fit_no_file_id");
        }
        if (fileType is not 4)
        {
            var kind = fileType is >= 0 and < 255 ? FileNames[fileType.Value] ?? $"type {fileType}" : $"type {fileType}";
            throw new ConversionRefusedException("error.fit_not_activity", kind);
        }
        return activity;
    }

    private static ushort Read16(ReadOnlySpan<byte> bytes, bool bigEndian)
        => bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(bytes) : BinaryPrimitives.ReadUInt16LittleEndian(bytes);

    // Unsigned or signed by the type, with each base type's own absent value: all ones, or zero
    // for the z types. The base type number sits in the low five bits, so the endianness flag is
    // masked off before the lookup; a string and an unknown base type have no number to offer.
    private static double? ReadNumber(ReadOnlySpan<byte> bytes, byte baseType, bool bigEndian)
    {
        var type = baseType & 0x1F;
        var width = type switch { 0 or 1 or 2 or 7 or 10 or 13 => 1, 3 or 4 or 11 => 2,
            5 or 6 or 8 or 12 => 4, 9 or 14 or 15 or 16 => 8, _ => 0 };
        if (width == 0 || bytes.Length < width || bytes.Length % width != 0 || type == 7)
        {
            return null;
        }
        bytes = bytes.Slice(0, width);
        var raw = width switch
        {
            1 => (ulong)bytes[0],
            2 => Read16(bytes, bigEndian),
            4 => bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : BinaryPrimitives.ReadUInt32LittleEndian(bytes),
            _ => bigEndian ? BinaryPrimitives.ReadUInt64BigEndian(bytes) : BinaryPrimitives.ReadUInt64LittleEndian(bytes),
        };
        // Floats are absent when all ones, and refused when they are not finite.
        if (type is 8 or 9 && (long)raw == (width == 4 ? 0xFFFFFFFFL : -1L))
        {
            return null;
        }
        if (type is 8 or 9)
        {
            var real = type == 8 ? BitConverter.Int32BitsToSingle((int)raw) : BitConverter.Int64BitsToDouble((long)raw);
            return double.IsFinite(real) ? real : null;
        }
        if (type is 10 or 11 or 12 or 16 && raw == 0)
        {
            return null;
        }
        var signed = type is 1 or 3 or 5 or 14 ? width switch { 1 => (long)(sbyte)raw, 2 => (short)raw,
            4 => (int)raw, _ => (long)raw } : (long)raw;
        if ((type is 1 or 3 or 5 or 14 && signed == width switch { 1 => 0x7F, 2 => 0x7FFF, 4 => 0x7FFFFFFF,
            _ => long.MaxValue }) || (type is not (1 or 3 or 5 or 14 or 10 or 11 or 12 or 16) && raw == width switch { 1 => 0xFF, 2 => 0xFFFF,
            4 => uint.MaxValue, _ => ulong.MaxValue }))
        {
            return null;
        }
        return type is 1 or 3 or 5 or 14 ? signed : raw;
    }

    // The record shape the geo-track family shares: time (UTC), longitude, latitude, elevation,
    // then the fitness values a watch carries, with empty cells for what the file lacks.
    public static void WriteCsv(FitActivity activity, string path)
    {
        if (activity.Records.Count == 0)
        {
            throw new ConversionRefusedException("error.fit_no_records");
        }
        string[] header = ["time", "longitude", "latitude", "elevation", "heart_rate", "cadence", "power", "speed", "distance"];
        CsvFormat.WriteRows(activity.Records.Select(ToCsvRow).Prepend(header), path, ',');
    }

    internal static string[] ToCsvRow(FitRecord record) =>
    [
        record.Time is { } time ? time.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) : "",
        record.Longitude is { } longitude ? GeoText.Degrees(longitude) : "",
        record.Latitude is { } latitude ? GeoText.Degrees(latitude) : "",
        record.Elevation is { } elevation ? GeoText.Height(elevation) : "",
        record.HeartRate is { } heartRate ? heartRate.ToString(CultureInfo.InvariantCulture) : "",
        record.Cadence is { } cadence ? cadence.ToString(CultureInfo.InvariantCulture) : "",
        record.Power is { } power ? power.ToString(CultureInfo.InvariantCulture) : "",
        record.Speed is { } speed ? GeoText.Number(speed) : "",
        record.Distance is { } distance ? GeoText.Number(distance) : "",
    ];

    private static ConversionRefusedException Damaged(string detail)
        => new("error.fit_damaged", detail);

    // The nibble-wise CRC-16 update, started from zero.
    internal static ushort FitCrc(ReadOnlySpan<byte> bytes)
    {
        ReadOnlySpan<ushort> table = [0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00,
            0x2800, 0xE401, 0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400];
        ushort crc = 0;
        foreach (var value in bytes)
        {
            crc = (ushort)((crc >> 4) ^ table[(crc ^ value) & 0xF]);
            crc = (ushort)((crc >> 4) ^ table[(crc ^ (value >> 4)) & 0xF]);
        }
        return crc;
    }

    // A definition: the global message number, the byte order of its data records, their fields
    // and the byte count of developer fields to skip.
    private sealed record Definition(int Message, bool BigEndian, Field[] Fields, int DeveloperBytes);
    private readonly record struct Field(byte Number, byte Size, byte Type);
}
