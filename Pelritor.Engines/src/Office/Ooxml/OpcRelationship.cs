namespace Pelritor.Engines.Office.Ooxml;

/// <summary>An OPC relationship (<c>_rels/.rels</c> and the part <c>.rels</c> files).</summary>
internal readonly record struct OpcRelationship(string Type, string Target, bool External);
