/*
 * Lets a window work with a PelritorConnectViewModel: once that view model becomes the
 * DataContext, its close and save-as requests are routed to this window's handlers. Button and key
 * handlers turn picked local files or folders into AddLocalFileAsync calls placed under the view
 * model's CurrentPath. Uploads run one file at a time; a failing file is recorded and the loop
 * goes on. After every file has been tried, a single localized message reports the failures.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views
{
    public partial class PelritorConnectWindow : Window
    {
        public PelritorConnectWindow()
        {
            BuildLayout();
        }

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Runs each time the DataContext changes; the close request and save-as handler are
            // wired only when the new context is a PelritorConnectViewModel, otherwise nothing is
            // attached.
            if (DataContext is PelritorConnectViewModel vm)
            {
                // Wire close after View exists to avoid circular dependency
                vm.RequestClose += OnCloseRequested;
                // The lambda captures vm, so OnSaveFileRequested receives the view model together
                // with the item being saved.
                vm.SetSaveAsHandler(item => OnSaveFileRequested(vm, item));
            }
        }

        private async void OnEndSessionClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not PelritorConnectViewModel vm) return;

            // The window closes only after the end-session command has finished, so it stays open
            // while that work is awaited.
            await vm.EndSessionCommand.ExecuteAsync(null);
            Close();
        }

        private async void OnUploadFilesClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not PelritorConnectViewModel vm) return;
            IReadOnlyList<IStorageFile>? files;
            try
            {
                var topLevel = GetTopLevel(this);
                if (topLevel is null) return;

                files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = vm.Localizer["connect.picker_files_title"],
                    AllowMultiple = true
                });
            }
            catch (Exception)
            {
                // Picker cancelled or failed - user cancelled, no action needed
                return;
            }

            if (files == null || files.Count == 0)
                return;

            var failedFiles = new List<string>();

            foreach (var file in files)
            {
                try
                {
                    var sourcePath = file.TryGetLocalPath();
                    // Picked files that have no local path, or that no longer exist, are skipped
                    // without being counted as failures.
                    if (!string.IsNullOrEmpty(sourcePath) && File.Exists(sourcePath))
                    {
                        // Places the file in the current folder: CurrentPath "docs/" and file
                        // "a.txt" give "docs/a.txt", and an empty CurrentPath gives just "a.txt".
                        // TrimEnd keeps a trailing slash from doubling.
                        var targetPath = string.IsNullOrEmpty(vm.CurrentPath)
                            ? file.Name
                            : vm.CurrentPath.TrimEnd('/') + "/" + file.Name;
                        await vm.ConnectService.AddLocalFileAsync(sourcePath, targetPath);
                    }
                }
                catch (Exception)
                {
                    // A failure only records the file name, so the remaining files are still
                    // uploaded.
                    failedFiles.Add(file.Name);
                }
            }

            if (failedFiles.Count > 0)
            {
                // One failure names the file; two or more report only the count.
                var message = failedFiles.Count == 1
                    ? vm.Localizer.Format("connect.upload_failed_one", failedFiles[0])
                    : vm.Localizer.Format("connect.upload_failed_many", failedFiles.Count);
                var win = AppHost.Get<WindowService>();
                await win.MessageAsync(this, message);
            }
        }

        private async void OnUploadFolderClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not PelritorConnectViewModel vm) return;
            IReadOnlyList<IStorageFolder>? folders;
            try
            {
                var topLevel = GetTopLevel(this)!;
                folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = vm.Localizer["connect.picker_folder_title"]
                });
            }
            catch (Exception)
            {
                // Picker cancelled or failed - user cancelled, no action needed
                return;
            }

            if (folders == null || folders.Count == 0)
                return;

            // Only the first picked folder is used; a folder without a local path, or one that no
            // longer exists, ends the handler without any message.
            var folderPath = folders[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
                return;

            var baseFolder = new DirectoryInfo(folderPath);
            IEnumerable<string> files;
            try
            {
                // Copying the recursive enumeration into a list makes any error while walking the
                // tree surface here, where it is shown to the user before anything is uploaded.
                files = new List<string>(Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories));
            }
            catch (Exception ex)
            {
                var win = AppHost.Get<WindowService>();
                await win.MessageAsync(this, ex.Message);
                return;
            }

            // An empty folder yields no files, so nothing is uploaded and no message is shown.
            var failedFiles = new List<string>();

            foreach (var filePath in files)
            {
                try
                {
                    // Keeps the picked folder as the top level: base "C:\Photos" and file
                    // "C:\Photos\2020\a.jpg" give "2020/a.jpg", so the target is
                    // "Photos/2020/a.jpg", or "docs/Photos/2020/a.jpg" when CurrentPath is
                    // "docs/". Backslashes become forward slashes.
                    var relativePath = Path.GetRelativePath(baseFolder.FullName, filePath).Replace('\\', '/');
                    var targetPath = string.IsNullOrEmpty(vm.CurrentPath)
                        ? baseFolder.Name + "/" + relativePath
                        : $"{vm.CurrentPath.TrimEnd('/')}/{baseFolder.Name}/{relativePath}";

                    await vm.ConnectService.AddLocalFileAsync(filePath, targetPath);
                }
                catch (Exception)
                {
                    // Only the bare file name is kept, so files with the same name in different
                    // subfolders look alike in the message.
                    failedFiles.Add(Path.GetFileName(filePath));
                }
            }

            if (failedFiles.Count > 0)
            {
                var message = failedFiles.Count == 1
                    ? vm.Localizer.Format("connect.upload_failed_one", failedFiles[0])
                    : vm.Localizer.Format("connect.upload_failed_many", failedFiles.Count);
                var win = AppHost.Get<WindowService>();
                await win.MessageAsync(this, message);
            }
        }

        private void OnInputKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            // Ctrl+Enter or Cmd+Enter to send
            if (e.Key == Avalonia.Input.Key.Enter &&
                (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control) ||
                 e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Meta)))
            {
                // The event is marked handled only when a send was actually triggered; other keys
                // and plain Enter pass on to other handlers untouched.
                if (DataContext is PelritorConnectViewModel vm)
                {
                    vm.SendCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }
    }
}
