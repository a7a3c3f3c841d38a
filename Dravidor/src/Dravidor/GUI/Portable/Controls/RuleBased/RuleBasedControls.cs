using System;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Threading;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    /// <summary>
    /// Shows the image that its rules give for <see cref="Value"/>: the rule's image, or the frames
    /// of its animation one after another.
    /// </summary>
    public class RuleBasedImage : Image
    {
        public static readonly StyledProperty<object> ValueProperty = AvaloniaProperty.Register<RuleBasedImage, object>(nameof(Value));
        public static readonly StyledProperty<IRuleLookup> RulesProperty = AvaloniaProperty.Register<RuleBasedImage, IRuleLookup>(nameof(Rules));

        DispatcherTimer _animationTimer;
        int _frame;

        protected override Type StyleKeyOverride => typeof(Image);

        public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public IRuleLookup Rules { get => GetValue(RulesProperty); set => SetValue(RulesProperty, value); }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ValueProperty || change.Property == RulesProperty)
                ApplyRule(Rules?.LookupRule(Value));
        }

        void ApplyRule(PresentationRule rule)
        {
            _animationTimer?.Stop();
            _animationTimer = null;
            var frames = rule?.Animation?.Images;
            if (frames != null && frames.Count > 0)
            {
                _frame = 0;
                Source = frames[0];
                _animationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(10, rule.Animation.Interval)) };
                _animationTimer.Tick += (s, e) => Source = frames[_frame = (_frame + 1) % frames.Count];
                if (IsLoaded)
                    _animationTimer.Start();
            }
            else
                Source = rule?.Image;
            if (rule != null && rule.ForcedImageSize > 0)
                Width = Height = rule.ForcedImageSize;
        }

        protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            base.OnLoaded(e);
            _animationTimer?.Start();
        }

        protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            base.OnUnloaded(e);
            _animationTimer?.Stop();
        }
    }

    /// <summary>
    /// An image and a text for <see cref="Value"/>, both from its rules: the text is the Text
    /// property when set, else the rule's text, else the value itself.
    /// </summary>
    public class RuleBasedLabel : UserControl
    {
        public static readonly StyledProperty<object> ValueProperty = AvaloniaProperty.Register<RuleBasedLabel, object>(nameof(Value));
        public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<RuleBasedLabel, string>(nameof(Text));
        public static readonly StyledProperty<IRuleLookup> RulesProperty = AvaloniaProperty.Register<RuleBasedLabel, IRuleLookup>(nameof(Rules));
        public static readonly StyledProperty<double> ImageSizeProperty = AvaloniaProperty.Register<RuleBasedLabel, double>(nameof(ImageSize), 16);

        readonly RuleBasedImage _image = new RuleBasedImage { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        readonly TextBlock _text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        public RuleBasedLabel()
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { _image, _text } };
            Update();
        }

        public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public string Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public IRuleLookup Rules { get => GetValue(RulesProperty); set => SetValue(RulesProperty, value); }
        public double ImageSize { get => GetValue(ImageSizeProperty); set => SetValue(ImageSizeProperty, value); }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ValueProperty || change.Property == TextProperty || change.Property == RulesProperty || change.Property == ImageSizeProperty)
                Update();
        }

        void Update()
        {
            _image.Width = _image.Height = ImageSize;
            _image.Rules = Rules;
            _image.Value = Value;
            var rule = Rules?.LookupRule(Value);
            _text.Text = Text ?? rule?.Text ?? Value?.ToString();
            _image.IsVisible = rule != null && (rule.Image != null || rule.Animation != null);
        }
    }

    /// <summary>
    /// Presents its content with the first of its conditional templates that matches it.
    /// </summary>
    public class RuleBasedContentControl : ContentControl
    {
        ConditionalDataTemplateCollection _templates;

        public RuleBasedContentControl()
        {
            DataTemplates = new ConditionalDataTemplateCollection();
        }

        protected override Type StyleKeyOverride => typeof(ContentControl);

        [Content]
        public new ConditionalDataTemplateCollection DataTemplates
        {
            get => _templates;
            set
            {
                if (_templates != null)
                    _templates.CollectionChanged -= OnTemplatesChanged;
                _templates = value ?? new ConditionalDataTemplateCollection();
                _templates.CollectionChanged += OnTemplatesChanged;
                OnTemplatesChanged(null, null);
            }
        }

        void OnTemplatesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.DataTemplates.Clear();
            base.DataTemplates.AddRange(_templates);
        }
    }

    /// <summary>
    /// Shows a glyph: an image given directly, or the icon that the host's icon catalog has for
    /// the value (an enum value whose type carries IconEnumAttribute).
    /// </summary>
    public class RuleBasedGlyphPresenter : Image
    {
        public static readonly StyledProperty<object> ValueProperty = AvaloniaProperty.Register<RuleBasedGlyphPresenter, object>(nameof(Value));

        protected override Type StyleKeyOverride => typeof(Image);

        public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        void Update()
        {
            if (Value is IImage image)
                Source = image;
            else
            {
                var rule = Value == null ? null : AppHost.FindHost(this, true)?.Icons.LookupRule(Value);
                Source = rule?.Image;
                if (rule != null && rule.ForcedImageSize > 0)
                    Width = Height = rule.ForcedImageSize;
            }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ValueProperty)
                Update();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Update();
        }
    }
}
