/*
 * The local half of DraggedFiles: the paths of a drag that exist on this machine, files and
 * folders alike.
 */
using Avalonia.Input;

namespace Pelritor.App.Services;

internal static partial class DraggedFiles
{
	internal static IReadOnlyList<string> Local(IDataTransfer data) =>
		Local(data, path => File.Exists(path) || Directory.Exists(path));
}
