/*
 * Pairs an integer identifier with a path as one immutable value.
 */
namespace Pelritor.Setup.Platform;

/// <summary>
/// Being a record, two instances are equal only when both Id and Path match, with Path compared
/// case-sensitively.
/// </summary>
public sealed record RunningProgram(int Id, string Path);
