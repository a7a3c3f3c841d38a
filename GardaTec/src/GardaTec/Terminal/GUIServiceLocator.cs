using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;
using DravidorDevTools.Terminal.LowLevel;

namespace GardaTec.Terminal
{
	/// <summary>Brushes for the values of an enum (terminal colours, highlight kinds...).</summary>
	public interface IEnumBrushes<T>
	{
		IBrush GetBrush(T value);
	}

	/// <summary>
	/// Finds the services of the application that hosts a control (its AppHost): the UI dispatcher
	/// and the theme's brushes. Before the control is placed in a window of a host there are none.
	/// </summary>
	public class GUIServiceLocator
	{
		readonly Control _Control;

		public GUIServiceLocator(Control control)
		{
			_Control = control;
		}

		public class Services
		{
			readonly AppHost _Host;

			public Services(AppHost host)
			{
				_Host = host;
				ThemingEngine = new VisualThemingEngine(host);
			}

			public VisualThemingEngine ThemingEngine { get; }

			/// <summary>The UI dispatcher of the host.</summary>
			public UiDispatcher GetDispatcher() => _Host.Scheduler;
		}

		public Services TryGetServices()
		{
			var host = AppHost.FindHost(_Control, false);
			return host == null ? null : new Services(host);
		}
	}

	/// <summary>
	/// Stand-in for the theme engine's enum brush tables: the colours the terminal paints its
	/// special lines and device states with. They are fixed defaults here (the device colours are
	/// those of DeviceTerminalSettings); the theme editor does not change them.
	/// </summary>
	public class VisualThemingEngine
	{
		static readonly Dictionary<Type, Func<object, IBrush>> Tables = new Dictionary<Type, Func<object, IBrush>>
		{
			[typeof(SpecialTerminalColor)] = v =>
			{
				switch ((SpecialTerminalColor)v)
				{
					case SpecialTerminalColor.SuccessfulCommand: return new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
					case SpecialTerminalColor.FailedCommand: return new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));
					case SpecialTerminalColor.HighlightedMessage: return new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xC1, 0x07));
					case SpecialTerminalColor.SearchMatch: return new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0x98, 0x00));
					default: return null;
				}
			},
			[typeof(DeviceTerminalColor)] = v =>
			{
				var colors = new DeviceTerminalSettings.TerminalColors();
				switch ((DeviceTerminalColor)v)
				{
					case DeviceTerminalColor.Background: return ToBrush(colors.Background);
					case DeviceTerminalColor.Disconnected: return ToBrush(colors.Disconnected);
					case DeviceTerminalColor.Text: return ToBrush(colors.Text);
					case DeviceTerminalColor.Echo: return ToBrush(colors.Echo);
					case DeviceTerminalColor.GrayedOutText: return ToBrush(colors.Inactive);
					default: return null;
				}
			},
		};

		static IBrush ToBrush(DeviceTerminalSettings.ColorWrapper c) => new SolidColorBrush(Color.FromArgb((byte)c.Alpha, (byte)c.Red, (byte)c.Green, (byte)c.Blue));

		readonly AppHost _Host;

		public VisualThemingEngine(AppHost host)
		{
			_Host = host;
		}

		public VisualThemingEngine Engine => this;

		class EnumBrushes<T> : IEnumBrushes<T>
		{
			readonly Func<object, IBrush> _Table;
			readonly Dictionary<T, IBrush> _Cache = new Dictionary<T, IBrush>();

			public EnumBrushes(Func<object, IBrush> table) => _Table = table;

			public IBrush GetBrush(T value)
			{
				if (!_Cache.TryGetValue(value, out var brush))
					_Cache[value] = brush = _Table(value);
				return brush;
			}
		}

		/// <summary>
		/// The brushes of an enum's values: the program's theme when it has a palette for the enum,
		/// else the built-in terminal colours; null for an enum neither has colours for.
		/// </summary>
		public IEnumBrushes<T> GetEnumBrushes<T>() where T : struct, Enum
		{
			var provider = _Host?.Themes?.GetBrushProvider<T>(0);
			if (provider != null)
				return new EnumBrushes<T>(v => provider.GetBrush((T)v));
			return Tables.TryGetValue(typeof(T), out var table) ? new EnumBrushes<T>(table) : null;
		}

		/// <summary>The palette of an enum of the given kind of highlights (see GetEnumBrushes).</summary>
		public IEnumBrushes<T> TryGetPalette<T>(HighlightKindFlags kind) where T : struct, Enum => GetEnumBrushes<T>();

		/// <summary>The built-in terminal colours of T as a theme palette (foreground brushes); null for an enum without built-in colours.</summary>
		internal static global::EnumBrushes<T> CreateDefaultPalette<T>() where T : struct, Enum
		{
			if (!Tables.TryGetValue(typeof(T), out var table))
				return null;
			var palette = new global::EnumBrushes<T>();
			foreach (T value in Enum.GetValues<T>())
				palette.Entries[Convert.ToInt32(value)] = new BrushSet.BrushPair(table(value), null);
			return palette;
		}
	}

	/// <summary>
	/// What the smart terminal loads once per host before its first window: the terminal's colour
	/// sets (its special lines, the device terminal's states) become palettes of the host's theme,
	/// for those the theme has none of yet, so that everything asking the theme finds them.
	/// </summary>
	public class SmartTerminalManager
	{
		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AppHost, SmartTerminalManager> Managers = new System.Runtime.CompilerServices.ConditionalWeakTable<AppHost, SmartTerminalManager>();
		readonly AppHost _Host;
		bool _Loaded;

		SmartTerminalManager(AppHost host) => _Host = host;

		public static SmartTerminalManager For(AppHost host) => Managers.GetValue(host, h => new SmartTerminalManager(h));

		public void EnsureLoaded()
		{
			if (_Loaded)
				return;
			_Loaded = true;
			RegisterDefaultPalette<SpecialTerminalColor>();
			RegisterDefaultPalette<DeviceTerminalColor>();
		}

		void RegisterDefaultPalette<T>() where T : struct, Enum
		{
			if (_Host.Themes != null && _Host.Themes.GetBrushSet<T>() == null)
				_Host.Themes.RegisterLazyEnumColors(() => VisualThemingEngine.CreateDefaultPalette<T>());
		}
	}

	public static class AppHostTerminalExtensions
	{
		extension(AppHost host)
		{
			/// <summary>The host's smart terminal state (SmartTerminalToolWindow loads it before its first window).</summary>
			public SmartTerminalManager SmartTerminalManager => SmartTerminalManager.For(host);
		}
	}
}

/// <summary>Which group of highlight colours a palette is taken from.</summary>
[Flags]
public enum HighlightKindFlags
{
	None = 0,
	/// <summary>The colours of highlighted text (search results, references, review changes).</summary>
	TextHighlights = 1,
	/// <summary>The colours of the marks in the scroll bars.</summary>
	ScrollBarMarks = 2,
}
