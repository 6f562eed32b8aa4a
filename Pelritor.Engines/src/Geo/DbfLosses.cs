namespace Pelritor.Engines.Geo;

/// <summary>
/// What was altered while writing a shapefile's attribute table.
/// </summary>
internal readonly record struct DbfLosses(bool NamesChanged, bool TextCut, bool ColumnsDropped);
