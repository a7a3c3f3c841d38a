/*
 * A user control that holds a folder choice in one of two modes: a default mode and a custom mode.
 * A button switches it to custom mode. Its settings are Avalonia styled properties registered
 * through PropertyRegistrar, and MapPath events from an inner selector are passed on with this
 * control as sender. A nested model exposes ButtonVisible, which is computed from IsReadOnly and
 * CustomModeEnabled. OnPropertyChanged tells the model to re-raise that value whenever either
 * property changes, so bindings stay current.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Dravidor.Core.Tools;
using Avalonia;

namespace Dravidor.GUI.Portable.FilesAndLists
{
    public partial class FolderSelectorWithDefault : UserControl
    {

        /// <summary>
        /// Assigned once in the constructor and never replaced, so the visibility notifications all
        /// come from this one instance.
        /// </summary>
        public ModelImpl Model { get; }

        public FolderSelectorWithDefault()
        {
            // The model is created before InitializeComponent, so markup loaded during that call
            // can already reach a non-null Model.
            Model = new ModelImpl(this);
            InitializeComponent();
        }

        /// <summary>
        /// Raised only from FolderSelector_MapPath, which passes the incoming args object on
        /// unchanged and sets the sender to this control.
        /// </summary>
        public event EventHandler<PathTransformEventArgs> MapPath;

        public static readonly StyledProperty<bool> IsReadOnlyProperty = PropertyRegistrar<bool>.RegisterAffectingProperty<FolderSelectorWithDefault>(nameof(IsReadOnly), false, HighlightFlags.None);
        public bool IsReadOnly
        {
            get => GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            // The base call runs first so Avalonia's own property handling completes before the
            // model is notified.
            base.OnPropertyChanged(e);
            // Only these two properties feed ButtonVisible, so a change to any other property does
            // not reach the model.
            if (e.Property == IsReadOnlyProperty || e.Property == CustomModeEnabledProperty)
                Model.UpdateButtonVisibility();
        }

        public static readonly StyledProperty<IBrush> DefaultTextBoxBackgroundProperty = PropertyRegistrar<IBrush>.RegisterAffectingProperty<FolderSelectorWithDefault>(nameof(DefaultTextBoxBackground),
            DefaultTextBoxBackgroundValue, HighlightFlags.None);
        public IBrush DefaultTextBoxBackground
        {
            get => GetValue(DefaultTextBoxBackgroundProperty);
            set => SetValue(DefaultTextBoxBackgroundProperty, value);
        }
        /// <summary>
        /// A null default means this property supplies no background brush unless one is set.
        /// </summary>
        private static IBrush DefaultTextBoxBackgroundValue => null;

        /// <summary>
        /// Button_Click sets this to true, and nothing in this class sets it back to false.
        /// </summary>
        public static readonly StyledProperty<bool> CustomModeEnabledProperty = PropertyRegistrar<bool>.RegisterAffectingProperty<FolderSelectorWithDefault>(nameof(CustomModeEnabled), false, HighlightFlags.Underline);
        public bool CustomModeEnabled
        {
            get => GetValue(CustomModeEnabledProperty);
            set => SetValue(CustomModeEnabledProperty, value);
        }

        public static readonly StyledProperty<string> DefaultModeLabelProperty = PropertyRegistrar<string>.RegisterAffectingProperty<FolderSelectorWithDefault>(nameof(DefaultModeLabel), null, HighlightFlags.Underline);
        public string DefaultModeLabel
        {
            get => GetValue(DefaultModeLabelProperty);
            set => SetValue(DefaultModeLabelProperty, value);
        }

        public static readonly StyledProperty<string> EffectiveTextProperty = PropertyRegistrar<string>.RegisterAffectingProperty<FolderSelectorWithDefault>(nameof(EffectiveText), null, HighlightFlags.Underline);
        public string EffectiveText
        {
            get => GetValue(EffectiveTextProperty);
            set => SetValue(EffectiveTextProperty, value);
        }

        public static readonly StyledProperty<string> FSAccessorKeyProperty = PropertyRegistrar<string>.RegisterAffectingProperty<FolderSelectorWithDefault>(nameof(FSAccessorKey), DefaultIdentifiers.FileSystemAccessorId, HighlightFlags.None);
        public string FSAccessorKey
        {
            get => GetValue(FSAccessorKeyProperty);
            set => SetValue(FSAccessorKeyProperty, value);
        }

        public static readonly StyledProperty<bool> RequestRelativePathsProperty = PropertyRegistrar<bool>.RegisterAffectingProperty<FolderSelectorWithDefault>(nameof(RequestRelativePaths), false, HighlightFlags.None);
        public bool RequestRelativePaths
        {
            get => GetValue(RequestRelativePathsProperty);
            set => SetValue(RequestRelativePathsProperty, value);
        }

        public static readonly StyledProperty<AutoPathTransformationTypes> AllowedPathTransformationsProperty = PropertyRegistrar<AutoPathTransformationTypes>.RegisterAffectingProperty<FolderSelectorWithDefault>(nameof(AllowedPathTransformations),
            AutoPathTransformationTypes.SubstituteVariables, HighlightFlags.None);
        public AutoPathTransformationTypes AllowedPathTransformations
        {
            get => GetValue(AllowedPathTransformationsProperty);
            set => SetValue(AllowedPathTransformationsProperty, value);
        }

        public static readonly StyledProperty<string> PathTransformerKeyProperty = PropertyRegistrar<string>.RegisterAffectingProperty<FolderSelectorWithDefault>(nameof(PathTransformerKey), DefaultIdentifiers.PathTransformerId, HighlightFlags.None);
        public string PathTransformerKey
        {
            get => GetValue(PathTransformerKeyProperty);
            set => SetValue(PathTransformerKeyProperty, value);
        }

        public static readonly StyledProperty<string> PersistentDirectoryManagerKeyProperty = PropertyRegistrar<string>.RegisterAffectingProperty<FolderSelectorWithDefault>(nameof(PersistentDirectoryManagerKey), DefaultIdentifiers.PersistDirsId, HighlightFlags.None);
        public string PersistentDirectoryManagerKey
        {
            get => GetValue(PersistentDirectoryManagerKeyProperty);
            set => SetValue(PersistentDirectoryManagerKeyProperty, value);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting this goes through OnPropertyChanged, which makes ButtonVisible false, so the
            // button hides itself after the first click.
            CustomModeEnabled = true;
        }

        private void FolderSelector_MapPath(object sender, PathTransformEventArgs e)
        {
            // The null-conditional call skips raising the event when there are no subscribers, so
            // forwarding is a no-op then.
            MapPath?.Invoke(this, e);
        }

        /// <summary>
        /// Stores no state of its own and reads both inputs live from the owning control each time.
        /// </summary>
        public class ModelImpl : NotifyPropertyChangedImpl
        {
            private readonly FolderSelectorWithDefault _control;
            public ModelImpl(FolderSelectorWithDefault control) => _control = control;
            /// <summary>
            /// For example, IsReadOnly false and CustomModeEnabled false give true. If either one
            /// is true, the result is false.
            /// </summary>
            public bool ButtonVisible => !_control.IsReadOnly && !_control.CustomModeEnabled;
            /// <summary>
            /// Only raises the change notification; binding clients then read ButtonVisible again
            /// and get a freshly computed value.
            /// </summary>
            public void UpdateButtonVisibility() => OnPropertyChanged(nameof(ButtonVisible));
        }
    }
}
