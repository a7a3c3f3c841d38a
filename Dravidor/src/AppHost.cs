/*
 * Hosts an Avalonia application: it tracks the main window, keeps a per-thread stack of window
 * scopes for modal dialogs, records keyboard modifier state, and routes errors and messages to its
 * MessageDisplay. ShowWindowModal opens a WindowScope, which pushes the scope onto the calling
 * thread's stack and raises WindowChanged. It then shows the dialog owned by the topmost window
 * and pumps a nested dispatcher loop until the dialog's task finishes. Disposing the scope pops it
 * again. Controls find their host through a resource keyed by the AppHost type, which RegisterHost
 * puts on each window, and the last constructed host is kept in a static field for fallback
 * reporting.
 */
using System;
using System.Diagnostics;

using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using System.Threading;
using Avalonia.Threading;
using System.Linq;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Abstractions;
using System.Collections;
using Avalonia.Interactivity;
using System.Diagnostics.CodeAnalysis;
using Avalonia.LogicalTree;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Dravidor.ObjectSystem.Keyboard;
using Avalonia.Data.Core.Plugins;
using Avalonia.Controls.Platform;
using Avalonia.Threading;
using Avalonia.Data;
using Dravidor.GUI.Portable.UIAbstractions;
using System.ComponentModel.Design;
using Avalonia.Styling;
using System.Collections.Generic;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using System.IO;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using Dravidor.GUI.Portable.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Avalonia.Platform;
using static System.Net.Mime.MediaTypeNames;
using System.Reflection;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Layout;
using System.Threading.Tasks;
using Dravidor.Core.Settings;
using Dravidor.GUI.Portable.FileManagement;
using System.Xml.Linq;
using Avalonia.Media.Fonts;
using System.Collections.Concurrent;
using Avalonia.Media.Transformation;
using System.Data;
using Dravidor.Core.Tasks;
using Dravidor.GUI.Portable.SimpleMessageBox;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Theming;

public class AppHost : AppBase
{
	public readonly string AppName;
	readonly Assembly entryAssembly;
	/// <summary>
	/// Thread-local slot holding each thread's WindowStack, so scopes opened on one thread are
	/// tracked apart from another's.
	/// </summary>
	readonly LocalDataStoreSlot stackSlot;
	public readonly ThemeManager Themes;
	public readonly MessageDisplay Messages;
	public readonly AppServices Services;
	readonly ActionScheduler scheduler;
	public ActionScheduler Scheduler => scheduler;
	string title;
	public string Title { get => title; set => title = value; }
	public bool IsVerbose;
	/// <summary>The IDE shows its generic command log.</summary>
	public bool GenericCommandLogIsVisible { get; set; }
	/// <summary>Set while the IDE loads its documents at start.</summary>
	public bool IsLoadingDocuments { get; private set; }
	public void SetLoadingDocuments(bool loading) => IsLoadingDocuments = loading;
	public readonly IconEnumRegistry Resources = new();
	public readonly PlatformSettings Globals = new PlatformSettings();
    public readonly AppHost.MenuFactory Menus;
    /// <summary>
    /// Maps each window to its WindowScope; guarded by locking the dictionary itself, and an entry
    /// is removed when its scope ends.
    /// </summary>
    Dictionary<Window, WindowScope> scopes = new();
	public readonly EnumIconCatalog Icons = new();
	/// <summary>
	/// Last AppHost constructed; static helpers fall back to it when no host is found from a
	/// control.
	/// </summary>
	protected static AppHost Current;

	public AppHost(string appName, Assembly appEntity, string decryptionSecret)
	{
		// Falls back to the entry assembly's simple name; with both null the name is null.
		AppName = appName ?? appEntity?.GetName().Name;
		scheduler = new AvaloniaDispatcher();
		entryAssembly = appEntity;
		stackSlot = Thread.AllocateDataSlot();
		Messages = new MessageDisplay(this);
		Services = new AppServices(this);
		Themes = new ThemeManager(decryptionSecret);
		Menus = new(this);
		// Assigned last, so a newer host replaces an older one as the static fallback.
		Current = this;
	}

	public string GetCopyright()
	{
		// Takes the first AssemblyCopyrightAttribute, inherited ones included; null when there is
		// no assembly or no attribute.
		var ca = entryAssembly?.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true).FirstOrDefault() as AssemblyCopyrightAttribute;
		if (ca != null)
			return ca.Copyright;
		return null;
	}

	public static string VersionLabel => $"{Current?.AppName ?? Assembly.GetExecutingAssembly().GetName().Name} version: {Current?.Version ?? GetVersion(Assembly.GetExecutingAssembly())}";
	/// <summary>
	/// OpenScopes is ordered by activation, so its last entry is the active window; PendingScopes
	/// holds modal scopes created but not yet started.
	/// </summary>
	private class WindowStack
	{
		public List<WindowScope> OpenScopes = new List<WindowScope>();
		public HashSet<WindowScope> PendingScopes = new HashSet<WindowScope>();
		public Window ActiveWindow => OpenScopes.LastOrDefault()?.Window;
		/// <summary>
		/// Counts pending scopes too, so HasWindows is true as soon as a modal scope is created,
		/// before it is shown.
		/// </summary>
		public bool AnyWindowOpen => OpenScopes.Count > 0 || PendingScopes.Count > 0;
		/// <summary>
		/// Moves a scope from pending to open; a scope that was never pending is simply appended.
		/// </summary>
		public void Activate(WindowScope window)
		{
			PendingScopes.Remove(window);
			OpenScopes.Add(window);
		}
	}

	private WindowStack CurrentStack
	{
		get
		{
			// The stack is created on a thread's first access, so each thread starts with its own
			// empty stack.
			var v = Thread.GetData(stackSlot) as WindowStack;
			if (v == null)
				Thread.SetData(stackSlot, v = new WindowStack());
			return v;
		}
	}

	public bool HasWindows => CurrentStack.AnyWindowOpen;
	bool isFrameless;
	public bool IsFrameless { get => isFrameless; set => isFrameless = value; }
	/// <summary>
	/// Converts the modifiers last recorded by the key hooks into the portable form.
	/// </summary>
	public PortableKeyModifiers CurrentModifiers => KeyConverter.ToPortableModifiers(modifiers);

	/// <summary>
	/// Pops the scope and raises WindowChanged with the window now on top, or null if none.
	/// Exceptions from the stack or handlers are discarded, so the window is still removed from the
	/// scopes map.
	/// </summary>
	protected void RemoveScope(WindowScope window)
	{
		try
		{
			var bd = CurrentStack;
			bd.OpenScopes.Remove(window);
			WindowChanged?.Invoke(this, new WindowEventArgs(bd.OpenScopes.LastOrDefault()?.Window, SelectionMode.Single));
		}
		catch { }
		lock (scopes)
			scopes.Remove(window.Window);
	}

	/// <summary>
	/// Exceptions from the stack or WindowChanged handlers are discarded, so opening the window
	/// goes on.
	/// </summary>
	protected void AddScope(WindowScope window)
	{
		try
		{
			CurrentStack.Activate(window);
			WindowChanged?.Invoke(this, new WindowEventArgs(window.Window, SelectionMode.None));
		}
		catch { }
	}

	public Window GetActiveWindow() => CurrentStack.ActiveWindow;

	public event Action<string> MessageRaised;

	protected void RaiseMessage(string message)
		=> this.MessageRaised?.Invoke(message);

	public event Action<Exception, string> ErrorRaised;
	protected void RaiseError(Exception exception, string description) => ErrorRaised?.Invoke(exception, description);

	/// <summary>
	/// Override point for subclasses to supply their own WindowScope, for instance one that sets
	/// IsModal.
	/// </summary>
	protected virtual WindowScope CreateScope(Window window)
	{
		return new WindowScope(this, window);
	}

	/// <summary>
	/// Returns the existing scope or creates one. Only a newly created modal scope goes into the
	/// pending set, so asking again for the same window does not add it again.
	/// </summary>
	protected WindowScope GetOrCreateScope(Window window)
	{
		lock (scopes)
		{
			bool isNew = false;
			if (!scopes.TryGetValue(window, out var ent))
			{
				scopes[window] = ent = CreateScope(window);
				isNew = true;
			}
			if (isNew && ent.IsModal)
				CurrentStack.PendingScopes.Add(ent);
			return ent;
	}
	}

	public event EventHandler<WindowEventArgs> WindowChanged;

 

	/// <summary>
	/// With no host yet, constructs one with null arguments; its constructor makes it Current, so
	/// later calls reuse it.
	/// </summary>
	protected internal static void ReportUnhandled(Exception ex)
	=> (Current ?? new(null, null, null)).ReportException(ex);

	public void ReportException(Exception exception) => Messages.ReportException(exception);

	/// <summary>
	/// Prefers the exception on the task's status message. Without one, it shows the formatted
	/// status message as an error, or presentableError when there is no status message.
	/// </summary>
	public void ReportTaskFailure(IRunningTask task, string presentableError)
	{
		var ex = task.StatusMessage?.Exception;
		if (ex != null)
		{
			this.ReportException(ex);
			return;
		}
		Messages.ShowMessage(task.StatusMessage?.Format() ?? presentableError, CommonMessageBoxImageType.Error);
	}

	/// <summary>
	/// If the control's window has no registered host, the exception is dropped.
	/// </summary>
	public static void ReportException(Avalonia.Controls.Control source, Exception exception) => FindHost(source)?.ReportException(exception);

	protected internal static void LogError(Exception exception, string message) => Current?.RaiseError(exception, message);

	public virtual ItemState? ResolveTheme(ThemeRequest id) => null;

	/// <summary>
	/// A window without an owner counts as a root; subclasses may decide otherwise.
	/// </summary>
	protected virtual bool IsRootWindow(Window window) => window.Owner == null;

	/// <summary>
	/// Runs a nested UI loop. The continuation, scheduled on the current synchronization context,
	/// cancels the token that stops MainLoop. Result then yields the value or throws an
	/// AggregateException. FromCurrentSynchronizationContext throws when there is no
	/// synchronization context.
	/// </summary>
	public T1 WaitForTask<T1>(Task<T1> task)
	{
		var source = new CancellationTokenSource();
		try
		{
			task.ContinueWith(x => source.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());
			Dispatcher.UIThread.MainLoop(source.Token);
			return task.Result;
		}
		finally
		{
			source?.Dispose();
		}
	}

	/// <summary>
	/// Builds a modal window for the model and borrows the main window's icon if it has none. Shows
	/// it modally (blocking), then returns what the dialog stored in its result slot.
	/// </summary>
	public T1 ShowModel<T1>(IDialogHost<T1> model)
	{
		var window = ModalContentWindow.CreateForModel<T1>(this, model, out var slot);
		if (window.Icon == null)
			if (mainWindow?.Icon != null)
				window.Icon = mainWindow.Icon;
		ShowWindowModal(window);
		return slot.Result;
	}

	/// <summary>
	/// Stores this host under the AppHost type key, which FindHost later reads with
	/// TryFindResource.
	/// </summary>
	public void RegisterHost(Avalonia.Controls.Control c) => c.Resources[typeof(AppHost)] = this;

	public IStorageProvider StorageProvider => mainWindow.StorageProvider;

	/// <summary>
	/// Computed once from the entry assembly and cached in version.
	/// </summary>
	public System.Version Version => version ?? (version = GetVersion(entryAssembly));

	static System.Version GetVersion(Assembly assembly)
	{
		if (assembly == null) return new System.Version();
		var fileVer = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
		if (System.Version.TryParse(fileVer, out var v))
			return v;
		else
			return assembly.GetName().Version;
	}


	System.Version version;

	/// <summary>
	/// The non-generic overload already rethrows a failure, so Result here only reads a finished
	/// value.
	/// </summary>
	public static T1 BlockOnTask<T1>(Task<T1> task)
	{
		BlockOnTask((Task)task);
		return task.Result;
	}

	/// <summary>Runs the UI loop until the task completes, then rethrows its failure.</summary>
	public static void BlockOnTask(Task task)
	{
		var source = new CancellationTokenSource();
		try
		{
			task.ContinueWith(x => source.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());
			Dispatcher.UIThread.MainLoop(source.Token);
		}
		finally
		{
			source?.Dispose();
		}
		// The loop has stopped, so the task is done; Wait returns at once or throws an
		// AggregateException for a fault or cancellation.
		task.Wait();
	}

	public virtual void ShowWindowModal(Window window)
	{
		Themes.OnControlAttached(window);
		RegisterHost(window);
		// Owner is the topmost scoped window on this thread, or the main window when the stack is
		// empty.
		var owner = CurrentStack.ActiveWindow ?? mainWindow;
		// The scope stays active while the dialog is open, so dialogs opened from it take it as
		// owner. Disposing it pops the scope and drops it from the scopes map.
		using (GetOrCreateScope(window).BeginScope())
		{
			window.Focusable = true;
			// ShowDialog returns at once with a task that completes on close. The nested MainLoop
			// keeps the UI running until that task's continuation cancels the token, so this call
			// blocks like a classic modal dialog.
			var task = window.ShowDialog(owner);
			var source = new CancellationTokenSource();
			try
			{
				task.ContinueWith(x => source.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());
				Dispatcher.UIThread.MainLoop(source.Token);
			}
			finally
			{
				source?.Dispose();
			}
		}
	}

	Window mainWindow;
	TopLevel mainTopLevel;

	/// <summary>
	/// Setting the same window again does nothing. Key hooks are attached to the new window's top
	/// level unless it equals mainTopLevel.
	/// </summary>
	public void SetActiveWindow(Window value)
	{
		if (mainWindow == value)
			return;
		if (value != null)
		{
			var tl = TopLevel.GetTopLevel(value);
			if (tl != null && tl != mainTopLevel)
			{
				KeyEventHooks.AddKeyDownHandler(tl, OnKeyDown);
				KeyEventHooks.AddKeyUpHandler(tl, OnKeyUp);
			}
		}
		mainWindow = value;
		RegisterHost(value);
		Themes.OnControlAttached(value);
    }

    KeyModifiers modifiers;


    /// <summary>
    /// ORs in the modifier of a pressed Alt, Shift or Ctrl key, whether or not KeyModifiers already
    /// has it. For example, LeftShift with no reported modifiers records Shift.
    /// </summary>
    void OnKeyDown(object s, KeyEventArgs e)
	{
		var newState = e.KeyModifiers;
		if (e.Key == Avalonia.Input.Key.LeftAlt || e.Key == Avalonia.Input.Key.RightAlt)
			newState |= KeyModifiers.Alt;
		if (e.Key == Avalonia.Input.Key.LeftShift || e.Key == Avalonia.Input.Key.RightShift)
			newState |= KeyModifiers.Shift;
		if (e.Key == Avalonia.Input.Key.LeftCtrl || e.Key == Avalonia.Input.Key.RightCtrl)
			newState |= KeyModifiers.Control;

		modifiers = newState;
	}
	/// <summary>
	/// Clears the modifier of a released Alt, Shift or Ctrl key. For example, releasing LeftCtrl
	/// while Shift is held leaves just Shift.
	/// </summary>
	void OnKeyUp(object s, KeyEventArgs e)
	{
		var newState = e.KeyModifiers;
		if (e.Key == Avalonia.Input.Key.LeftAlt || e.Key == Avalonia.Input.Key.RightAlt)
			newState &= ~KeyModifiers.Alt;
		if (e.Key == Avalonia.Input.Key.LeftShift || e.Key == Avalonia.Input.Key.RightShift)
			newState &= ~KeyModifiers.Shift;
		if (e.Key == Avalonia.Input.Key.LeftCtrl || e.Key == Avalonia.Input.Key.RightCtrl)
			newState &= ~KeyModifiers.Control;

		modifiers = newState;

	}

	public void InvokeOnUi(Action f) => Scheduler.Schedule(f);

	/// <summary>
	/// Reads the host registered on the control's window, or on the window owning its popup. When
	/// none is found, it returns Current only if return_last_app_common is set.
	/// </summary>
	public static AppHost FindHost(Avalonia.Controls.Control source, bool return_last_app_common = false)
	{
		var w = FindWindow(source);
		if (w != null && w.TryFindResource(typeof(AppHost), out var obj) && obj is AppHost stackHolder)
			return stackHolder;
		return return_last_app_common ? Current : null;
	}
	/// <summary>
	/// For a popup root, the walk continues from the Popup control's parent, so controls in nested
	/// popups resolve to the window that opened them. Any other top level, or a detached visual,
	/// yields null.
	/// </summary>
	public static Window FindWindow(Avalonia.Visual child)
	{
		while (child != null)
		{
			var tl = TopLevel.GetTopLevel(child);
			if (tl is Window w)
				return w;

			if (tl is Avalonia.Controls.Primitives.PopupRoot pr)
				child = (pr.Parent as Avalonia.Controls.Primitives.Popup)?.Parent as Avalonia.Visual;
			else
				return null;
		}
		return null;
	}


	/// <summary>
	/// Opens an https URL or an existing directory with xdg-open on Linux, open on macOS, or shell
	/// execution elsewhere. Empty input, other schemes and missing directories are ignored.
	/// </summary>
	public static void OpenPath(string availableHomePageUrl)
	{
		if (string.IsNullOrEmpty(availableHomePageUrl))
			return;
		if (availableHomePageUrl?.StartsWith("https://") != true && !Directory.Exists(availableHomePageUrl))
			return;

		switch (CommandLineOptions.Platform2)
		{
			case HostPlatform.Linux:
				StartWithArgument("xdg-open", availableHomePageUrl);
				break;
			case HostPlatform.MacOS:
				StartWithArgument("open", availableHomePageUrl);
				break;
			default:
				Process.Start(new ProcessStartInfo(availableHomePageUrl) { UseShellExecute = true });
				break;
		}
	}

	static void StartWithArgument(string tool, string argument)
	{
		var info = new ProcessStartInfo(tool);
		// ArgumentList passes the path as one argument even when it has spaces.
		info.ArgumentList.Add(argument);
		Process.Start(info);
	}

	/// <summary>
	/// Acts only when IsFrameless is set and the window could be made frameless. The bar spans up
	/// to 99 columns to cover the grid's width.
	/// </summary>
	public void AddFrameBar(Window window, Grid container, int  titleRow = 0)
	{
		if(IsFrameless)
		if (TopWindowBar.MakeWindowFrameless(window))
		{
			var bar = new TopWindowBar();
			container.Children.Add(bar);
			Grid.SetRow(bar, titleRow);
			Grid.SetColumnSpan(bar, 99);
		}
	}
	public MenuBuilder CreateMenuBuilder(string path, params MenuEntry2[] classes)
	{
		return new MenuBuilder(path, classes, this);
	}
	public MenuBuilder CreateMenuBuilder(string path, int width, int height, params MenuEntry2[] classes)
	{
		return new MenuBuilder(path, classes, this, width, height);
	}

	public static Avalonia.Media.Imaging.Bitmap LoadBitmap(string path)
	{
		return new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri(path, UriKind.Absolute)));
	}
	/// <summary>
	/// If the sender has no registered host, the exception is dropped.
	/// </summary>
	public static void InvokeSafely(Avalonia.Controls.Control sender, Action onClick)
	{
		try
		{
			onClick.Invoke();
		}
		catch (Exception ex)
		{
			ReportException(sender, ex);
		}
	}

	/// <summary>
	/// Runs the action on the UI thread (at once when already there, else posted) and reports an
	/// exception it throws through the host of <paramref name="source"/> when it is a control in
	/// a host's window, else through the application's host.
	/// </summary>
	public static void ExecuteSyncOrAsync(object source, Action action)
	{
		void Run()
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				var host = source is Avalonia.Controls.Control control ? FindHost(control) : null;
				if (host != null)
					host.ReportException(ex);
				else
					ReportUnhandled(ex);
			}
		}

		// On the UI thread the action finishes before this returns; elsewhere it runs later and
		// the caller does not wait.
		if (Dispatcher.UIThread.CheckAccess())
			Run();
		else
			Dispatcher.UIThread.Post(Run);
	}

	/// <summary>
	/// Each model is mapped through tfunc to a MenuItem with header, check state, an icon resolved
	/// through Icons, and a click action. With isClear false, items are appended after existing
	/// ones.
	/// </summary>
	public void BuildMenuItems<T1>(ContextMenu cm, IEnumerable<T1> models, Func<T1, MenuItemModel> tfunc, bool isClear)
	{
		if(isClear)
			cm.Items.Clear();
		foreach (var model in models)
		{
			var e = tfunc(model);
			var cutItem = new Avalonia.Controls.MenuItem { Header = e.GetHeader()};
			if (e.IsChecked()) { cutItem.IsChecked = true; }
			if (e.GetIcon() != null)
				cutItem.Icon = Icons.ResolveImage(e.GetIcon()).CreateControl();
			if (e.GetAction() != null)
				cutItem.Click += (o, args) => e.GetAction().Invoke();
			cm.Items.Add(cutItem);
		}
	}

	/// <summary>
	/// Builds menu items whose click handlers report exceptions through the host instead of letting
	/// them escape the event.
	/// </summary>
	public class MenuFactory
	{
		readonly AppHost host;

		public MenuFactory(AppHost host)
		{
			this.host = host;
		}

		public MenuItem CreateItem(string name, Action onClick)
		{
			var item = new MenuItem { Header = name };
			item.Click += (s, e) =>
			{
				try
				{
					onClick.Invoke();
				}
				catch (Exception ex)
				{
					host.ReportException(ex);
				}
			};
			return item;
		}

		public MenuItem CreateCheckItem(string name, bool isChecked, Action onClick)
		{
			var item = new MenuItem { Header = name, ToggleType = MenuItemToggleType.CheckBox, IsChecked = isChecked };
			item.Click += (s, e) =>
			{
				try
				{
					onClick.Invoke();
				}
				catch (Exception ex)
				{
					host.ReportException(ex);
				}
			};
			return item;
		}

		public Separator CreateSeparator()
		{
			return new Separator();
		}
	}

	/// <summary>
	/// Ties a window to the host's per-thread stack. StartScope pushes it and EndScope pops it,
	/// each once per activation thanks to isActive. BeginScope returns a disposable that ends the
	/// scope, for use in a using block.
	/// </summary>
	protected class WindowScope
	{
		protected readonly AppHost host;
		public readonly Window Window;
		bool isModal;
		bool isActive;

		public bool IsModal { get => isModal; protected set => isModal = value; }

		public WindowScope(AppHost host, Window window)
		{
			this.host = host;
			Window = window;
			this.host?.Themes.CheckWindowIcon(window);
		}

		public IDisposable BeginScope()
		{
			StartScope();
			return new DisposableHelper(EndScope);
		}

		/// <summary>
		/// Does nothing when inactive, so ending twice pops the scope only once.
		/// </summary>
		protected void EndScope()
		{
			if (!isActive)
				return;
			isActive = false;
			host?.RemoveScope(this);
		}

		protected void StartScope()
		{
			if (isActive)
				return;
			isActive = true;
			host?.AddScope(this);
		}

		protected void NotifyMessage(string message) => host?.RaiseMessage(message);
	}
}
