/*
 * Edits an integer as text, with optional up/down buttons, and keeps the text and a bindable
 * NumberWrapper value in step. Changes to Value, NumberFormat or MinHexCharacters go through
 * OnPropertyChanged into ControllerImpl.UpdateText, which rewrites Text. Edits to Text are parsed
 * back into a NumberWrapper and raised through ValueChanged, which the control stores into Value.
 * A reentrancy counter in the controller stops each direction from triggering the other while it
 * runs. The type of the last value passed in decides whether text parses as int, uint or ulong, so
 * Value must be set before typed text or button clicks can produce a value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.ComponentModel;
using System.Linq;

namespace Dravidor.GUI.Portable.FilesAndLists
{
    public partial class SimpleNumberEditor : UserControl
    {
        #region Indexed properties
        public static readonly StyledProperty<bool> ShowUpDownButtonsProperty = AvaloniaProperty.Register<SimpleNumberEditor, bool>(nameof(ShowUpDownButtons));
        public bool ShowUpDownButtons { get => GetValue(ShowUpDownButtonsProperty); set => SetValue(ShowUpDownButtonsProperty, value); }

        /// <summary>
        /// Registered as two-way by default, so a binding receives the values the controller raises
        /// from typed text and button clicks.
        /// </summary>
        public static readonly StyledProperty<NumberWrapper> ValueProperty = AvaloniaProperty.Register<SimpleNumberEditor, NumberWrapper>(nameof(Value), null, false, Avalonia.Data.BindingMode.TwoWay);
        public NumberWrapper Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }


        /// <summary>
        /// Plain CLR property that forwards to the controller's field, so it cannot be bound or
        /// styled; the default step is 1.
        /// </summary>
        public int ClickDelta { get => Controller.ClickDelta; set => Controller.ClickDelta = value; }

        public static readonly StyledProperty<NumberWrapper> MaxValueProperty = AvaloniaProperty.Register<SimpleNumberEditor, NumberWrapper>(nameof(MaxValue));
        public NumberWrapper MaxValue { get => GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }

        public static readonly StyledProperty<NumberWrapper> MinValueProperty = AvaloniaProperty.Register<SimpleNumberEditor, NumberWrapper>(nameof(MinValue));
        public NumberWrapper MinValue { get => GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }

        public static readonly StyledProperty<SimpleNumberEditorFormat> NumberFormatProperty = AvaloniaProperty.Register<SimpleNumberEditor, SimpleNumberEditorFormat>(nameof(NumberFormat), SimpleNumberEditorFormat.Decimal);
        public SimpleNumberEditorFormat NumberFormat { get => GetValue(NumberFormatProperty); set => SetValue(NumberFormatProperty, value); }

        public static readonly StyledProperty<int> MinHexCharactersProperty = AvaloniaProperty.Register<SimpleNumberEditor, int>(nameof(MinHexCharacters), 0);
        public int MinHexCharacters { get => GetValue(MinHexCharactersProperty); set => SetValue(MinHexCharactersProperty, value); }
        #endregion
        public SimpleNumberEditor()
        {
            // The controller is created and subscribed before the markup loads because property
            // changes applied during loading reach OnPropertyChanged, which dereferences
            // Controller.
            Controller = new ControllerImpl();
            Controller.ValueChanged += Controller_ValueChanged;
            InitializeComponent();
        }

        public ControllerImpl Controller { get; }

        /// <summary>
        /// During PropagateValue the counter is raised, so the resulting Value change reaches
        /// UpdateText without rewriting the text the user is typing.
        /// </summary>
        private void Controller_ValueChanged(object? sender, ControllerImpl.ValueChangedEventArgs e)
        {
            SetValue(ValueProperty, e.NewValue);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // A null Value leaves the current text unchanged and also leaves the controller
            // without a target type.
            if (change.Property == NumberFormatProperty || change.Property == ValueProperty || change.Property == MinHexCharactersProperty)
                if (Value != null)
                    Controller.UpdateText(Value, MinHexCharacters, NumberFormat);
            // Bounds are only stored here; ApplyDelta is the only place they are applied, so typed
            // text is not clamped.
            if (change.Property == MaxValueProperty || change.Property == MinValueProperty)
                Controller.SetRange(MinValue, MaxValue);
        }

        /// <summary>
        /// Down_Click passes the negated step, so both buttons share the clamping in ApplyDelta.
        /// </summary>
        private void Up_Click(object? sender, RoutedEventArgs e)
        {
            Controller.ApplyDelta(ClickDelta, MinHexCharacters, NumberFormat);
        }
        private void Down_Click(object? sender, RoutedEventArgs e)
        {
            Controller.ApplyDelta(-ClickDelta, MinHexCharacters, NumberFormat);
        }

        /// <summary>
        /// This class wraps different integer types used by SimpleNumberEditor as a single type. There are different constructors to get the value from different types.
        /// </summary>
        [TypeConverter(typeof(NumberWrapperConverter))]
        public class NumberWrapper
        {
            /// <summary>
            /// Holds an int, uint or ulong from the typed constructors; the object constructor
            /// stores whatever it is given, including an unparsed string or null.
            /// </summary>
            public readonly object RawValue;
            public readonly TargetType Type;

            /// <summary>
            /// Creates a NumberWrapper from a text representation of a number, or one of the supported integer types.
            /// </summary>
            /// <param name="raw">string, int, uint, long, ulong</param>
            public NumberWrapper(object raw)
            {
                // A string that int.TryParse accepts becomes an int; any other string stays a
                // string and is classified as Unknown, as are a long and null.
                if (raw is string s && int.TryParse(s, out var v))
                    raw = v; //Needed for XAML initializers
                RawValue = raw;
                Type = ClassifyType(raw?.GetType());
            }

            /// <summary>
            /// Creates a NumberWrapper from the given string, which is parsed according to the target type (e.g. int, uint, ulong).
            /// </summary>
            /// <param name="text">Can contain K, M or G suffixes meaning 1024, 1024*1024 and 1024*1024*1024 respectively</param>
            /// <param name="containsHexNumber">The text is a hexadecimal number without the 0x prefix</param>
            public NumberWrapper(string text, bool containsHexNumber, TargetType targetType)
            {
                // Integer allows surrounding whitespace and a leading sign; HexNumber allows hex
                // digits without sign or prefix. The suffix check below still runs, so hex "10K"
                // means 0x10 times 1024, which is 16384.
                var style = System.Globalization.NumberStyles.Integer;
                if (containsHexNumber)
                    style = System.Globalization.NumberStyles.HexNumber;

                Type = targetType;
                int mult = 1;

                // The suffix test ignores case, and only one suffix is stripped; for example "4k"
                // gives mult 1024 and text "4", which parses to 4096.
                if (text.EndsWith("K", StringComparison.InvariantCultureIgnoreCase))
                {
                    mult = 1024;
                    text = text.Substring(0, text.Length - 1);
                }
                else if (text.EndsWith("M", StringComparison.InvariantCultureIgnoreCase))
                {
                    mult = 1024 * 1024;
                    text = text.Substring(0, text.Length - 1);
                }
                else if (text.EndsWith("G", StringComparison.InvariantCultureIgnoreCase))
                {
                    mult = 1024 * 1024 * 1024;
                    text = text.Substring(0, text.Length - 1);
                }
                // Parsing and multiplying are checked, so out-of-range input throws: "3G" for an
                // int target is 3 × 1073741824, which exceeds int.MaxValue and throws
                // OverflowException. Empty text throws FormatException, and uint or ulong targets
                // reject negative numbers. Unknown targets are parsed as int while Type stays
                // Unknown.
                switch (targetType)
                {
                    case TargetType.UInt:
                        RawValue = checked(uint.Parse(text, style) * (uint)mult);
                        break;
                    case TargetType.Ulong:
                        RawValue = checked(ulong.Parse(text, style) * (uint)mult);
                        break;
                    default:
                        RawValue = checked(int.Parse(text, style) * mult);
                        break;
                }
            }

            /// <summary>
            /// Narrows without overflow checks, so values wrap: -1 with UInt becomes 4294967295,
            /// and 5000000000 with Int becomes 705032704.
            /// </summary>
            public NumberWrapper(long value, TargetType targetType)
            {
                Type = targetType;

                switch (targetType)
                {
                    case TargetType.UInt:
                        RawValue = unchecked((uint)value);
                        break;
                    case TargetType.Ulong:
                        RawValue = unchecked((ulong)value);
                        break;
                    default:
                        RawValue = unchecked((int)value);
                        break;
                }
            }

            public enum TargetType { Unknown, Int, UInt, Ulong }

            public override string ToString()
            {
                return RawValue?.ToString();
            }

            /// <summary>
            /// Convert.ToInt64 throws OverflowException for a ulong above long.MaxValue; ApplyDelta
            /// catches it and shows it as error text.
            /// </summary>
            public long ToLong() => Convert.ToInt64(RawValue);

            /// <summary>
            /// Megabytes are tested before kilobytes so the larger unit wins: 2097152 gives "2M",
            /// 3072 gives "3K", 1536 stays "1536", and a gigabyte shows as "1024M". Zero is
            /// excluded because it divides evenly and would otherwise read "0M". Negative multiples
            /// such as -2048 give "-2K". The text parsing constructor reads these suffixes back.
            /// </summary>
            public string ToSuffixedString()
            {
                var val = ToLong();
                if (val != 0)
                {
                    if (val % (1024 * 1024) == 0)
                        return (val / (1024 * 1024)).ToString() + "M";

                    if (val % (1024) == 0)
                        return (val / (1024)).ToString() + "K";
                }

                return val.ToString();
            }

            /// <summary>
            /// Only an exact type match counts, so long, short and every other type map to Unknown.
            /// </summary>
            public static TargetType ClassifyType(Type type)
            {
                if (type == typeof(int))
                    return TargetType.Int;
                if (type == typeof(uint))
                    return TargetType.UInt;
                if (type == typeof(ulong))
                    return TargetType.Ulong;
                return TargetType.Unknown;
            }
        }

        public class NumberWrapperConverter : TypeConverter
        {
            public NumberWrapperConverter()
            {
            }

            /// <summary>
            /// Only int, uint and ulong types are accepted in either direction; string is not among
            /// them.
            /// </summary>
            private static bool IsSupportedIntType(Type sourceType) => NumberWrapper.ClassifyType(sourceType) != NumberWrapper.TargetType.Unknown;
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => IsSupportedIntType(sourceType);
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => IsSupportedIntType(destinationType);
            public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
            {
                // An unsupported raw value yields null rather than an exception.
                var vw = new NumberWrapper(value);
                if (vw.Type == NumberWrapper.TargetType.Unknown)
                    return null;
                return vw;
            }

            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                if (!(value is NumberWrapper vw))
                    return null;

                // A raw value already of the requested type is returned as is. Otherwise
                // Convert.ChangeType converts it and throws when the value does not fit, such as a
                // negative int converted to uint.
                if (vw.RawValue?.GetType() == destinationType)
                    return vw.RawValue;

                return Convert.ChangeType(vw.RawValue, destinationType);
            }
        }

        /// <summary>
        /// Holds the editable Text and ErrorText for binding through INotifyPropertyChanged, and
        /// converts text to values and values to text.
        /// </summary>
        public class ControllerImpl : INotifyPropertyChanged
        {
            private void OnPropertyChanged(string s)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(s));
            }

            /// <summary>
            /// Reentrancy counter: it is above zero while PropagateValue or UpdateText runs, so
            /// each skips the work the other would start.
            /// </summary>
            private int _Updating;
            private string _Text, _ErrorText;
            private NumberWrapper _LastKnownValue;
            private SimpleNumberEditorFormat _Format;
            private NumberWrapper _MinValue, _MaxValue;
            public event PropertyChangedEventHandler PropertyChanged;
            public string Text
            {
                get => _Text;
                set
                {
                    _Text = value;
                    OnPropertyChanged(nameof(Text));
                    // Every assignment tries to parse, including those made by UpdateText; the
                    // counter turns that case into a no-op.
                    PropagateValue();
                }
            }

            public class ValueChangedEventArgs : EventArgs
            {
                public NumberWrapper NewValue;
            }
            public event EventHandler<ValueChangedEventArgs> ValueChanged;
            /// <summary>
            /// Parse failures are caught and their message is stored in ErrorText; on success
            /// ErrorText is cleared and the value is raised. A failed parse raises nothing, so
            /// Value keeps its previous number.
            /// </summary>
            private void PropagateValue()
            {
                if (_Updating > 0)
                    return;
                try
                {
                    _Updating++;
                    string errorText;
                    NumberWrapper val;
                    try
                    {
                        val = ParseValue();
                        errorText = null;
                    }
                    catch (Exception ex)
                    {
                        errorText = ex.Message;
                        val = null;
                    }
                    ErrorText = errorText;
                    if (val != null)
                    {
                        // The handler sets Value, which calls back into UpdateText; the raised
                        // counter limits that call to recording the value and format.
                        ValueChanged?.Invoke(this, new ValueChangedEventArgs() { NewValue = val });
                    }
                }
                finally
                {
                    _Updating--;
                }
            }

            private NumberWrapper ParseValue()
            {
                string t;
                bool containsHexNumber = false;
                // Only a lowercase "0x" prefix selects hex; "0X" text is parsed as decimal and
                // fails.
                if (Text?.StartsWith("0x") == true)
                {
                    t = Text.Substring(2);
                    containsHexNumber = true;
                }
                else
                    t = Text;

                // The last value given to UpdateText fixes the target type; before that, parsing
                // throws, and the message becomes the error text.
                return new NumberWrapper(t, containsHexNumber, (_LastKnownValue ?? throw new Exception("Unknown target type")).Type);
            }
            public string ErrorText
            {
                get => _ErrorText;
                private set
                {
                    _ErrorText = value;
                    OnPropertyChanged(nameof(ErrorText));
                }
            }

            /// <summary>
            /// The value and format are recorded even when the text is left alone, so later parsing
            /// and clamping use the newest type.
            /// </summary>
            public void UpdateText(NumberWrapper value, int minHexCharacters, SimpleNumberEditorFormat format)
            {
                _LastKnownValue = value ?? throw new ArgumentNullException(nameof(value));
                _Format = format;

                if (_Updating > 0)
                    return;

                try
                {
                    _Updating++;
                    switch (format)
                    {
                        case SimpleNumberEditorFormat.HexWithPrefix:
                            // The width becomes part of the format string, so 255 with 8 gives
                            // "0x000000ff" and with 0 gives "0xff". Negative ints print as their
                            // 32-bit pattern, so -1 becomes "0xffffffff", which int hex parsing
                            // reads back as -1.
                            Text = string.Format("0x{0:x" + minHexCharacters.ToString() + "}", value.RawValue);
                            break;
                        case SimpleNumberEditorFormat.Suffixed:
                            Text = value.ToSuffixedString();
                            break;
                        default:
                            // Uses NumberWrapper.ToString, which gives the raw value in decimal.
                            Text = $"{value}";
                            break;
                    }
                }
                finally
                {
                    _Updating--;
                }
            }

            internal int ClickDelta = 1;
            public void ApplyDelta(int delta, int minHexCharacters, SimpleNumberEditorFormat format)
            {
                long lv;
                try
                {
                    // Starts from the current text rather than from Value, so unparsable text
                    // stops the step and shows the error.
                    lv = ParseValue().ToLong();
                }
                catch (Exception ex)
                {
                    ErrorText = ex.Message;
                    return;
                }
                // The sum is held in a long, so it cannot overflow for int or uint ranges; it is
                // narrowed to the target type afterwards.
                lv += delta;
                // The minimum is applied before the maximum, so if min exceeds max the result ends
                // at max: with min 10, max 5 and 3, the value becomes 10 and then 5. A bound that
                // cannot convert to long is skipped.
                if (_MinValue != null)
                {
                    try
                    {
                        var mv = Convert.ToInt64(_MinValue.RawValue);
                        if (lv < mv)
                            lv = mv;
                    }
                    catch
                    {
                    }
                }
                if (_MaxValue != null)
                {
                    try
                    {
                        var mv = Convert.ToInt64(_MaxValue.RawValue);
                        if (lv > mv)
                            lv = mv;
                    }
                    catch
                    {
                    }
                }
                // The new wrapper keeps the previous type. UpdateText reformats the text with the
                // counter at zero, then ValueChanged updates Value, whose change runs UpdateText
                // once more with the same number.
                UpdateText(_LastKnownValue = new NumberWrapper(lv, _LastKnownValue.Type), minHexCharacters, format);
                ValueChanged?.Invoke(this, new ValueChangedEventArgs() { NewValue = _LastKnownValue });
            }

            /// <summary>
            /// Either bound may be null, which leaves that side unclamped.
            /// </summary>
            public void SetRange(NumberWrapper minValue, NumberWrapper maxValue)
            {
                _MinValue = minValue;
                _MaxValue = maxValue;
            }
        }
    }
}
