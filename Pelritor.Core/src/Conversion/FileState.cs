using Pelritor.Core.Formats;
using Pelritor.Core.Presets;

namespace Pelritor.Core.Conversion;

/// <summary>Per-file lifecycle states.</summary>
public enum FileState { Pending, Running, Done, Skipped, Failed, Cancelled }
