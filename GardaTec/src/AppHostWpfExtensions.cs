using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Abstractions;

/// <summary>
/// What the WPF shell (the entry point, IDERoot, MainController) asks of the application host:
/// Dravidor's AppHost hosts Avalonia windows, so the WPF side of the host (its window icon, WPF resource
/// dictionaries, the main WPF window, the vector glyphs, the WPF icons of enum values, the wait
/// and file dialogs) is kept here, one set per host, with the error reporting of the WPF views.
/// </summary>
public static class AppHostWpfExtensions
{
	static readonly ConditionalWeakTable<AppHost, WpfHostServices> _Services = new ConditionalWeakTable<AppHost, WpfHostServices>();
	static readonly ConditionalWeakTable<EnumIconCatalog, Dictionary<string, string>> _LoadedIconSettings = new ConditionalWeakTable<EnumIconCatalog, Dictionary<string, string>>();

	static WpfHostServices GetServices(AppHost host) => _Services.GetValue(host, h => new WpfHostServices(h));

	extension(AppHost host)
	{
		/// <summary>The vector glyphs of the enums registered with it, as the glyph settings file holds them.</summary>
		public WpfGlyphCatalog Glyphs => GetServices(host).Glyphs;

		/// <summary>The icons of enum values as WPF images.</summary>
		public WpfIconLoader IconLoader => GetServices(host).IconLoader;

		/// <summary>The host's WPF dialogs.</summary>
		public WpfDialogService Dialogs => GetServices(host).Dialogs;
	}

	/// <summary>
	/// The error reporting of the WPF views under the names they call it by (ErrorReporter2 is the
	/// host's type): each takes the view and reports what failed through WpfErrorReporting, to the
	/// shell of the window or document that hosts the view.
	/// </summary>
	extension(AppHost)
	{
		/// <summary>Shows an exception of a user action of the view to the user.</summary>
		public static void ShowError(FrameworkElement owner, Exception exception) => owner.ShowError(exception);

		/// <summary>The same as ShowError.</summary>
		public static void DisplayError(FrameworkElement owner, Exception exception) => owner.ShowError(exception);

		/// <summary>The same as ShowError.</summary>
		public static void ShowException(FrameworkElement owner, Exception exception) => owner.ShowError(exception);

		/// <summary>The same as ShowError.</summary>
		public static void ReportException(FrameworkElement owner, Exception exception) => owner.ShowError(exception);

		/// <summary>The same as ShowError.</summary>
		public static void ReportNonFatalError(FrameworkElement owner, Exception exception) => owner.ShowError(exception);

		/// <summary>The same as ShowError.</summary>
		public static void UnhandledException(FrameworkElement owner, Exception exception) => owner.ShowError(exception);

		/// <summary>The same as ShowError.</summary>
		public static void ShowInMessageBoxOrThrow(FrameworkElement owner, Exception exception) => owner.ShowError(exception);

		/// <summary>Logs an exception that the view recovered from.</summary>
		public static void ReportError(FrameworkElement owner, Exception exception) => owner.ReportError(exception);

		/// <summary>
		/// The host of the view, as ErrorReporter3 finds it: a WPF view is in no Avalonia window, so
		/// it is the application's host whatever the flag (the callers pass false).
		/// </summary>
		public static AppHost ForElement(FrameworkElement owner, bool flag) => new ErrorReporter3(owner).GetReporter();

		/// <summary>Runs a user action of the view and shows the user what it throws.</summary>
		public static void SafeInvoke(FrameworkElement owner, Action action)
		{
			try
			{
				action?.Invoke();
			}
			catch (Exception ex)
			{
				owner.ShowError(ex);
			}
		}

		/// <summary>The same as SafeInvoke.</summary>
		public static void RunGuarded(FrameworkElement owner, Action action) => AppHost.SafeInvoke(owner, action);
	}

	/// <summary>
	/// Sets the icon of the host's WPF windows (an image URI, e.g. a pack URI): the open windows
	/// of the WPF application that have none get it now, the main window when it is attached.
	/// </summary>
	public static void SetIcon(this AppHost host, string uri)
	{
		var services = GetServices(host);
		services.Icon = BitmapFrame.Create(new Uri(uri, UriKind.Absolute));
		if (Application.Current != null)
			foreach (Window window in Application.Current.Windows)
				if (window.Icon == null)
					window.Icon = services.Icon;
	}

	/// <summary>
	/// Makes the window the host's main WPF window: the owner of the host's WPF dialogs, and,
	/// through an Avalonia window of no size inside it, of its Avalonia dialogs (the host's
	/// active window). It takes the host's icon when it has none, and the host's title when it
	/// has no title.
	/// </summary>
	public static void AttachToWindow(this AppHost host, Window window)
	{
		var services = GetServices(host);
		services.MainWindow = window;
		if (window.Icon == null && services.Icon != null)
			window.Icon = services.Icon;
		if (string.IsNullOrEmpty(window.Title))
			window.Title = host.Title ?? host.AppName;
		var anchor = Dravidor.DockingFramework.Internal.AvaloniaControlHost.CreateChildWindow(new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle(), null);
		anchor.Width = anchor.Height = 0;
		host.SetActiveWindow(anchor);
	}

	/// <summary>
	/// Merges the WPF resource dictionary that the assembly holds at the path (e.g.
	/// "Styles/GardaTecStyles.xaml") into the resources of the WPF application.
	/// </summary>
	public static void AddDictionary(this IconEnumRegistry resources, Assembly assembly, string path)
	{
		var dictionary = new ResourceDictionary { Source = new Uri("pack://application:,,,/" + assembly.GetName().Name + ";component/" + path.TrimStart('/'), UriKind.Absolute) };
		if (Application.Current == null)
			throw new InvalidOperationException("No WPF application to add " + path + " to");
		Application.Current.Resources.MergedDictionaries.Add(dictionary);
	}

	/// <summary>
	/// Applies the icon settings file (each entry: the path of an enum value's icon setting and
	/// the icon it names) to the catalog's icon sets.
	/// </summary>
	public static void LoadSettings(this EnumIconCatalog icons, SettingsTree settings)
	{
		var values = new Dictionary<string, string>();
		var tree = new VirtualFileTree(false);
		foreach (var entry in settings.GetRoot().AllChildrenRecursively.OfType<SettingsTree.SettingEntry>())
		{
			string path = SettingsPathHelper.GetPath(entry, '/');
			values[path] = entry.GetValue();
			tree.SetValue(path.Split('/'), entry.GetValue());
		}
		icons.MergeTree(tree);
		_LoadedIconSettings.AddOrUpdate(icons, values);
	}

	/// <summary>The icon settings of every registered icon set, as the settings file holds them.</summary>
	public static SettingsTree ExportSettings(this EnumIconCatalog icons) => SettingsTree.From(icons.BuildVirtualTree());

	/// <summary>True when the icon settings differ from the file last loaded (an icon set registered since, or a changed icon).</summary>
	public static bool IsModified(this EnumIconCatalog icons)
	{
		_LoadedIconSettings.TryGetValue(icons, out var loaded);
		var current = icons.BuildVirtualTree().EnumerateEntries().ToDictionary(e => string.Join("/", e.Key), e => e.Value.Value);
		return loaded == null ? current.Count > 0 : current.Any(e => !loaded.TryGetValue(e.Key, out var value) || value != e.Value);
	}

	/// <summary>Logs the exceptions that escape the actions the scheduler runs on the UI thread.</summary>
	public static void AttachLogger(this ActionScheduler scheduler, ChartTheme logger)
	{
		Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (sender, e) => logger.LogError(e.Exception, "Unhandled exception on the UI thread");
	}
}

/// <summary>The WPF side of one application host.</summary>
public class WpfHostServices
{
	public readonly WpfGlyphCatalog Glyphs = new WpfGlyphCatalog();
	public readonly WpfIconLoader IconLoader;
	public readonly WpfDialogService Dialogs;
	public ImageSource Icon;
	public Window MainWindow;

	public WpfHostServices(AppHost host)
	{
		IconLoader = new WpfIconLoader(host.Icons);
		Dialogs = new WpfDialogService(this, host);
	}
}

/// <summary>
/// The vector glyphs of enum values (the path data each value is drawn with), by the path of their
/// setting ("Common/Success"): registered per enum, loaded from and exported to the glyph settings
/// file. A glyph with no path data yet is "UNDEFINED", as an icon is.
/// </summary>
public class WpfGlyphCatalog
{
	readonly Dictionary<string, string> _Values = new Dictionary<string, string>();
	readonly List<KeyValuePair<int, string>> _RegisteredPaths = new List<KeyValuePair<int, string>>();
	readonly HashSet<string> _LoadedPaths = new HashSet<string>();

	/// <summary>
	/// Registers a glyph for each non-zero value of the enum, under the folder; groups are exported
	/// in the order given (lowest first).
	/// </summary>
	public void RegisterGlyphs(Type enumType, string folder, int order)
	{
		string prefix = folder.Replace('\\', '/').Trim('/');
		foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
		{
			if (Convert.ToInt64(field.GetValue(null)) == 0)
				continue;
			string path = prefix + "/" + field.Name;
			if (!_Values.ContainsKey(path))
				_Values[path] = EnumIconCatalog.UndefinedValue;
			_RegisteredPaths.Add(new KeyValuePair<int, string>(order, path));
		}
	}

	/// <summary>Takes the glyphs of the settings file.</summary>
	public void LoadSettings(SettingsTree settings)
	{
		foreach (var entry in settings.GetRoot().AllChildrenRecursively.OfType<SettingsTree.SettingEntry>())
		{
			string path = SettingsPathHelper.GetPath(entry, '/');
			_Values[path] = entry.GetValue();
			_LoadedPaths.Add(path);
		}
	}

	/// <summary>True when a glyph was registered that the file last loaded does not list.</summary>
	public bool IsModified() => _RegisteredPaths.Any(p => !_LoadedPaths.Contains(p.Value));

	/// <summary>Every glyph, registered groups first in their order, then the others the file held.</summary>
	public SettingsTree ExportSettings()
	{
		var result = new SettingsTree(false);
		var registered = _RegisteredPaths.OrderBy(p => p.Key).Select(p => p.Value).Distinct().ToList();
		foreach (var path in registered.Concat(_Values.Keys.Except(registered)))
			result.SetValue(path, _Values[path]);
		return result;
	}
}

/// <summary>The icon of an enum value as a WPF image.</summary>
public readonly struct WpfEnumIcon
{
	public WpfEnumIcon(ImageSource image)
	{
		WPFImageSource = image;
	}

	/// <summary>The image, or null when the value has no icon.</summary>
	public ImageSource WPFImageSource { get; }
}

/// <summary>
/// Gives the icons of the host's icon catalog (the Avalonia bitmaps its icon sets resolve to) as
/// frozen WPF images, converted once per value.
/// </summary>
public class WpfIconLoader
{
	readonly EnumIconCatalog _Icons;
	readonly Dictionary<object, ImageSource> _Converted = new Dictionary<object, ImageSource>();

	public WpfIconLoader(EnumIconCatalog icons)
	{
		_Icons = icons;
	}

	public WpfEnumIcon GetIconForEnum(object value)
	{
		if (value == null)
			return default(WpfEnumIcon);
		lock (_Converted)
		{
			if (!_Converted.TryGetValue(value, out var image))
			{
				if (_Icons.ResolveImage(value).source is Avalonia.Media.Imaging.Bitmap bitmap)
				{
					using (var stream = new MemoryStream())
					{
						bitmap.Save(stream);
						stream.Position = 0;
						var wpfImage = new BitmapImage();
						wpfImage.BeginInit();
						wpfImage.CacheOption = BitmapCacheOption.OnLoad;
						wpfImage.StreamSource = stream;
						wpfImage.EndInit();
						wpfImage.Freeze();
						image = wpfImage;
					}
				}
				_Converted[value] = image;
			}
			return new WpfEnumIcon(image);
		}
	}
}

/// <summary>The host's WPF dialogs, owned by its main WPF window.</summary>
public class WpfDialogService
{
	readonly WpfHostServices _Host;
	readonly AppHost _AppHost;

	public WpfDialogService(WpfHostServices host, AppHost appHost)
	{
		_Host = host;
		_AppHost = appHost;
	}

	/// <summary>Asks the user for a file to open or to save, as the options say (the host's file dialog); null when cancelled.</summary>
	public string ShowFileDialog(FileDialogOptions options) => _AppHost.Services.QueryFileName(options);

	/// <summary>Asks the user for a text; null when cancelled.</summary>
	public string InputBox(string title, string prompt, string defaultValue, string label, Func<string, string> validate) => WpfCommonDialogs.InputBox(title, prompt, defaultValue, label, validate);

	/// <summary>
	/// Starts the wait and, unless it is done at once, shows a modal window with its title and text
	/// until it is done; Cancel runs its cancel handler and closes the window.
	/// </summary>
	public void RunWaitContext(SimpleWaitContext context)
	{
		context.Start();
		if (context.IsDone)
			return;

		var cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 10, 0, 0), IsCancel = true };
		var panel = new StackPanel { Margin = new Thickness(12) };
		panel.Children.Add(new TextBlock { Text = context.Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 });
		panel.Children.Add(cancel);
		var window = new Window
		{
			Title = context.Title,
			Content = panel,
			SizeToContent = SizeToContent.WidthAndHeight,
			ResizeMode = ResizeMode.NoResize,
			ShowInTaskbar = false,
			Icon = _Host.Icon,
		};
		if (_Host.MainWindow != null && _Host.MainWindow.IsLoaded)
		{
			window.Owner = _Host.MainWindow;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		else
			window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

		var timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
		timer.Tick += (sender, e) =>
		{
			if (context.IsDone)
				window.Close();
		};
		cancel.Click += (sender, e) =>
		{
			context.CancelHandler?.Invoke();
			window.Close();
		};
		timer.Start();
		try
		{
			window.ShowDialog();
		}
		finally
		{
			timer.Stop();
		}
	}
}
