using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Platform.Storage;
using Dravidor.GUI.Portable.Services;

namespace Dravidor.GUI.Portable.FileManagement
{
    /// <summary>
    /// File services of the host: the file dialogs, and the paths shown for the files picked.
    /// </summary>
    public class AppServices
    {
        readonly AppHost _host;

        public AppServices(AppHost host) => _host = host;

        /// <summary>"Description|*.a;*.b|..." as the file types of a storage dialog.</summary>
        static List<FilePickerFileType> ParseFilter(string filter)
        {
            var parts = (filter ?? "").Split('|');
            var result = new List<FilePickerFileType>();
            for (int i = 0; i + 1 < parts.Length; i += 2)
                result.Add(new FilePickerFileType(parts[i]) { Patterns = parts[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries) });
            return result;
        }

        /// <summary>Asks the user for a file to open or to save, as the options say; null when cancelled.</summary>
        public string QueryFileName(FileDialogOptions options)
        {
            var storage = _host.StorageProvider;
            var startFolder = string.IsNullOrEmpty(options.InitialDirectory) ? null : _host.WaitForTask(storage.TryGetFolderFromPathAsync(options.InitialDirectory));
            if (options.DialogType == FileDialogType.Save)
            {
                var file = _host.WaitForTask(storage.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = options.Title,
                    FileTypeChoices = ParseFilter(options.Filter),
                    DefaultExtension = options.DefaultExtension,
                    SuggestedStartLocation = startFolder,
                    SuggestedFileName = options.FileName,
                }));
                return file?.TryGetLocalPath();
            }
            var files = _host.WaitForTask(storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = options.Title,
                FileTypeFilter = ParseFilter(options.Filter),
                AllowMultiple = false,
                SuggestedStartLocation = startFolder,
                SuggestedFileName = options.FileName,
            }));
            return files?.FirstOrDefault()?.TryGetLocalPath();
        }

        /// <summary>Asks for a file and gives its path relative to the current directory when it lies inside it.</summary>
        public string FormatProjectPath(FileDialogOptions options)
        {
            var path = QueryFileName(options);
            if (path == null)
                return null;
            var relative = Path.GetRelativePath(Environment.CurrentDirectory, path);
            return relative.StartsWith("..") || Path.IsPathRooted(relative) ? path : relative;
        }

        public string FormatAbsolutePath(string folder, string name)
            => string.IsNullOrEmpty(folder) ? name : Path.GetFullPath(Path.Combine(folder, name ?? ""));
    }
}
