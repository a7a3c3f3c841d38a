using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Dravidor.GUI.Portable.Services;

namespace Dravidor.GUI.Portable.FilesAndLists
{
    /// <summary>
    /// An edit box for a path with a browse button. A path picked with the button is offered to
    /// MapPath handlers (which may rewrite it, for example with variables) before it is put in
    /// Text. With RequestRelativePaths, the path accessor registered as a resource under
    /// FSAccessorKey picks the path, relative to the project.
    /// </summary>
    public abstract class PathSelectorBase : UserControl
    {
        public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<PathSelectorBase, string>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);
        public static readonly StyledProperty<string> FSAccessorKeyProperty = AvaloniaProperty.Register<PathSelectorBase, string>(nameof(FSAccessorKey), DefaultIdentifiers.FileSystemAccessorId);
        public static readonly StyledProperty<string> PathTransformerKeyProperty = AvaloniaProperty.Register<PathSelectorBase, string>(nameof(PathTransformerKey), DefaultIdentifiers.PathTransformerId);
        public static readonly StyledProperty<string> PersistentDirectoryManagerKeyProperty = AvaloniaProperty.Register<PathSelectorBase, string>(nameof(PersistentDirectoryManagerKey), DefaultIdentifiers.PersistDirsId);
        public static readonly StyledProperty<bool> RequestRelativePathsProperty = AvaloniaProperty.Register<PathSelectorBase, bool>(nameof(RequestRelativePaths));
        public static readonly StyledProperty<AutoPathTransformationTypes> AllowedPathTransformationsProperty = AvaloniaProperty.Register<PathSelectorBase, AutoPathTransformationTypes>(nameof(AllowedPathTransformations), AutoPathTransformationTypes.Default);
        public static readonly StyledProperty<bool> EnableCompletionPopupsProperty = AvaloniaProperty.Register<PathSelectorBase, bool>(nameof(EnableCompletionPopups));

        readonly TextBox _text = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };

        protected PathSelectorBase()
        {
            var browse = new Button { Content = "...", Margin = new Thickness(3, 0, 0, 0), Padding = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Stretch };
            browse.Click += Browse_Click;
            DockPanel.SetDock(browse, Dock.Right);
            _text.Bind(TextBox.TextProperty, new Binding(nameof(Text)) { Source = this, Mode = BindingMode.TwoWay });
            _text.AddHandler(KeyDownEvent, OnEditKeyDown, RoutingStrategies.Tunnel);
            Content = new DockPanel { Children = { browse, _text } };
        }

        public string Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string FSAccessorKey { get => GetValue(FSAccessorKeyProperty); set => SetValue(FSAccessorKeyProperty, value); }
        public string PathTransformerKey { get => GetValue(PathTransformerKeyProperty); set => SetValue(PathTransformerKeyProperty, value); }
        public string PersistentDirectoryManagerKey { get => GetValue(PersistentDirectoryManagerKeyProperty); set => SetValue(PersistentDirectoryManagerKeyProperty, value); }
        public bool RequestRelativePaths { get => GetValue(RequestRelativePathsProperty); set => SetValue(RequestRelativePathsProperty, value); }
        public AutoPathTransformationTypes AllowedPathTransformations { get => GetValue(AllowedPathTransformationsProperty); set => SetValue(AllowedPathTransformationsProperty, value); }
        public bool EnableCompletionPopups { get => GetValue(EnableCompletionPopupsProperty); set => SetValue(EnableCompletionPopupsProperty, value); }

        /// <summary>Lets the owner rewrite a path picked with the browse button.</summary>
        public event EventHandler<PathTransformEventArgs> MapPath;

        /// <summary>Offers the keys typed in the box to the owner first.</summary>
        public event EventHandler<PreviewKeyEventArgs> PreviewEditKeyDown;

        protected abstract bool IsFolder { get; }

        void OnEditKeyDown(object sender, KeyEventArgs e)
        {
            var args = new PreviewKeyEventArgs(KeyConverter.ToPortableKey(e.Key), KeyConverter.ToPortableModifiers(e.KeyModifiers));
            PreviewEditKeyDown?.Invoke(this, args);
            if (args.Handled)
                e.Handled = true;
        }

        IPathAccessor FindAccessor() => FSAccessorKey != null && this.TryFindResource(FSAccessorKey, out var r) ? r as IPathAccessor : null;

        /// <summary>Puts a picked path in Text, after the MapPath handlers had their say.</summary>
        void ApplyPickedPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            var args = new PathTransformEventArgs { Path = path, IsFolder = IsFolder, TransformationTypes = AllowedPathTransformations, Resolver = FindAccessor(), TransformMode = IsFolder ? FileEntryTypes.IncludeDirectory : FileEntryTypes.File };
            MapPath?.Invoke(this, args);
            Text = args.Path;
        }

        async void Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var accessor = FindAccessor();
                if (RequestRelativePaths && accessor != null)
                {
                    ApplyPickedPath(accessor.ToRelativePath(new FileDialogOptions(FileDialogType.Open, null, null)));
                    return;
                }
                var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
                if (storage == null)
                    return;
                if (IsFolder)
                {
                    var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
                    ApplyPickedPath(folders.FirstOrDefault()?.TryGetLocalPath());
                }
                else
                {
                    var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
                    ApplyPickedPath(files.FirstOrDefault()?.TryGetLocalPath());
                }
            }
            catch (Exception ex)
            {
                AppHost.ReportException(this, ex);
            }
        }
    }

    /// <summary>An edit box for a folder, with a button that picks one.</summary>
    public class FolderSelector : PathSelectorBase
    {
        protected override bool IsFolder => true;
    }

    /// <summary>An edit box for a file, with a button that picks one.</summary>
    public class FileSelector : PathSelectorBase
    {
        protected override bool IsFolder => false;
    }
}
