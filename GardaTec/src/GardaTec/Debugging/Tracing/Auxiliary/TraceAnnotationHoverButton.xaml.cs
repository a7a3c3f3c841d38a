/*
 * Provides a button whose popup shows a TraceComment. Its dependency properties are copied into
 * ControllerImpl, which the popup's bindings presumably use. Opening the popup loads the comment
 * and sizes the popup from GlobalTimelinePreferences. Closing it writes the current size back to
 * those preferences.
 */
using Dravidor.Core.Tools;
using GardaTec.Debugging.Tracing.ToolWindows;
using DravidorDevTools.Debugging.Tracing.Annotations;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Debugging.Tracing.Auxiliary
{
	public partial class TraceAnnotationHoverButton : UserControl
	{
		public event EventHandler<LinkActivatedEventArgs> ReferenceClicked;
		public static readonly DependencyProperty AnnotationProperty = DependencyProperty.Register(nameof(Annotation), typeof(TraceComment), typeof(TraceAnnotationHoverButton));
		public static readonly DependencyProperty PreferencesEngineProperty = DependencyProperty.Register(nameof(PreferencesEngine), typeof(IPreferencesEngine), typeof(TraceAnnotationHoverButton));
		public static readonly DependencyProperty TokenColorsProperty = DependencyProperty.Register(nameof(TokenColors), typeof(ITokenColors), typeof(TraceAnnotationHoverButton));

		public TraceComment Annotation { get => (TraceComment)GetValue(AnnotationProperty); set => SetValue(AnnotationProperty, value); }
		public IPreferencesEngine PreferencesEngine { get => (IPreferencesEngine)GetValue(PreferencesEngineProperty); set => SetValue(PreferencesEngineProperty, value); }
		public ITokenColors TokenColors { get => (ITokenColors)GetValue(TokenColorsProperty); set => SetValue(TokenColorsProperty, value); }

		public ControllerImpl Controller { get; }

		public TraceAnnotationHoverButton()
		{
			// The controller is created before InitializeComponent so XAML bindings to Controller
			// can find it.
			Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (ReferenceEquals(AnnotationProperty, e.Property))
				Controller.Annotation = Annotation;
			else if (ReferenceEquals(PreferencesEngineProperty, e.Property))
				Controller.Preferences = ((PreferenceProvider)PreferencesEngine)?.GetPreferences<GlobalTimelinePreferences>();
			else if (ReferenceEquals(TokenColorsProperty, e.Property))
				Controller.TokenColors = TokenColors;
		}

		/// <summary>
		/// Sends on link clicks from the inner comment viewer, with this button as the sender.
		/// </summary>
		private void StructuredTraceCommentViewer_ReferenceClicked(object sender, LinkActivatedEventArgs e)
		{
			ReferenceClicked?.Invoke(this, e);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			readonly TraceAnnotationHoverButton _Control;
			bool _IsPopupOpen;
			TraceComment _LoadedComment, _Annotation;
			ITokenColors _TokenColors;

			public ControllerImpl(TraceAnnotationHoverButton control) { _Control = control; }
			internal PreferenceStore<GlobalTimelinePreferences> Preferences { get; set; }
			public bool IsPopupOpen { get => _IsPopupOpen; set { if (value)
					{
						// The comment is loaded only the first time the popup opens. Later
						// Annotation changes are not shown, because LoadedComment is already set.
						LoadedComment ??= Annotation;
						var p = ((PreferenceHolder<GlobalTimelinePreferences>)Preferences)?.Value ?? new GlobalTimelinePreferences();
						// Sizes are held to at least 100. For example, a stored width of 40 opens
						// the popup 100 wide. Without preferences, the defaults of a new
						// GlobalTimelinePreferences are used.
						_Control.popup.Width = Math.Max(100, p.CommentPopupWidth);
						_Control.popup.Height = Math.Max(100, p.CommentPopupHeight);
					}
					else if (Preferences != null)
					{
						var p = Preferences.MarkUnsaved();
						// Casting to int drops the fraction, so a width of 250.7 is stored as 250.
						p.CommentPopupWidth = (int)_Control.popup.Width;
						p.CommentPopupHeight = (int)_Control.popup.Height;
						Preferences.NotifyValueChanged();
					}
					// The flag and its notification come after the resize or save, so both happen
					// whether the value changed or not.
					_IsPopupOpen = value; OnPropertyChanged(nameof(IsPopupOpen)); } }
			public TraceComment LoadedComment { get => _LoadedComment; private set { _LoadedComment = value; OnPropertyChanged(nameof(LoadedComment)); } }
			public TraceComment Annotation { get => _Annotation; set { _Annotation = value; OnPropertyChanged(nameof(Annotation)); } }
			public ITokenColors TokenColors { get => _TokenColors; set { _TokenColors = value; OnPropertyChanged(nameof(TokenColors)); } }
		}
	}
}
