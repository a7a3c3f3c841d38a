/*
 * Holds a color as hue, saturation and brightness for a WPF picker and keeps an effective brush in
 * step with it. HueSaturation stores hue as a 0 to 1 fraction in X and one minus saturation in Y,
 * and Brightness holds the HSV value. Setting either property rebuilds the color with HsvToColor,
 * publishes a new brush and raises ColorChanged. SetColorFromText goes the other way: it parses
 * text, converts it with ColorToHsv and updates the same state without raising ColorChanged. A
 * shared UpdateGuard lets SetColorFromText ignore text that arrives while another update is
 * running.
 */
using System;
using Dravidor.Core.Tools;
using System.Windows;
using System.Windows.Media;
using ColorConverter = System.Windows.Media.ColorConverter;

public class ColorPicker : NotifyPropertyChangedImpl
{
    public event Action<Color> ColorChanged;
    Point mColorPosition;
    public Point HueSaturation
    {
        get { return mColorPosition; }
        set { SetHueSaturation(value, true); }
    }

    double mV;
    public double Brightness
    {
        get { return mV; }
        set { SetBrightness(value, true); }
    }

    SolidColorBrush mEffectiveBrush;
    public SolidColorBrush EffectiveBrush
    {
        get { return mEffectiveBrush; }
        set { mEffectiveBrush = value; OnPropertyChanged("EffectiveBrush"); }
    }

    /// <summary>
    /// All three setters acquire this guard, so a SetColorFromText call made while one of them or
    /// its notifications is running finds its scope is not the outermost and returns.
    /// </summary>
    readonly UpdateGuard _mutex = new UpdateGuard();

    public ColorPicker()
    {
    }

    public static Color HsvToColor(double h, double s, double v)
    {
        double r, g, b;

        if (s == 0)
        {
            r = v;	// achromatic or black
            g = v;
            b = v;
        }
        else
        {
            // sector 0 to 5
            h = (h % 360) / 60.0;
            // The % operator keeps the sign of a negative hue, so -60 becomes -1 here and 5 after
            // adding 6, which the default case handles.
            if (h < 0)
            {
                h += 6;
            }

            int i = (int)h;
            double f = h - i;
            double p = v * (1.0 - s);
            double q = v * (1.0 - s * f);
            double t = v * (1.0 - s * (1.0 - f));

            // Example: h=120, s=1, v=1 gives sector 2 with f=0, p=0 and t=0, so the result is pure
            // green (0, 255, 0).
            switch (i)
            {
                case 0:
                    r = v;
                    g = t;
                    b = p;
                    break;
                case 1:
                    r = q;
                    g = v;
                    b = p;
                    break;
                case 2:
                    r = p;
                    g = v;
                    b = t;
                    break;
                case 3:
                    r = p;
                    g = q;
                    b = v;
                    break;
                case 4:
                    r = t;
                    g = p;
                    b = v;
                    break;
                default:
                    r = v;
                    g = p;
                    b = q;
                    break;
            }
        }
        // Byte casts truncate, so a channel of 0.5 becomes 127 rather than 128.
        return Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    /// <summary>
    /// Returns hue in degrees from 0 up to but not including 360, with saturation and value from 0
    /// to 1.
    /// </summary>
    public static void ColorToHsv(Color rgb, out double h, out double s, out double v)
    {
        double R, G, B;
        double max, min, delta;
        R = rgb.R / 255.0;
        G = rgb.G / 255.0;
        B = rgb.B / 255.0;

        max = Math.Max(Math.Max(R, G), B);
        min = Math.Min(Math.Min(R, G), B);

        v = max;		// value

        delta = max - min;

        if (max > 0)
            s = (delta / max);		// saturation
        else
        {
            // gray
            s = 0;
            h = 0;
            return;
        }

        if (delta == 0)
        {
            // gray
            h = 0;
            s = 0;
        }
        else
        {
            if (R == max)
            {
                // Adding 6 when G is below B keeps hue non-negative; for (255, 0, 128) this gives
                // about 5.5 sectors, or about 330 degrees.
                h = (G - B) / delta + ((G < B) ? 6 : 0);
            }
            else if (G == max)
            {
                h = (B - R) / delta + 2;
            }
            else
            {
                h = (R - G) / delta + 4;
            }
            h = h * 60;
        }
    }

    internal void SetColorFromText(string value)
    {
        if (string.IsNullOrEmpty(value))
            return;
        using (var scope = _mutex.Acquire())
        {
            if (!scope.IsOutermost)
                return;

            try
            {
                // An unparsable string throws here, before any state changes, so the catch leaves
                // the picker as it was.
                var c = (Color)ColorConverter.ConvertFromString(value);

                ColorToHsv(c, out var r, out var g, out var b);
                // Hue becomes a fraction again and saturation is inverted to match the
                // HueSaturation layout; false suppresses ColorChanged, and the brush is set from
                // the parsed color itself.
                SetHueSaturation(new Point(r / 360.0, 1 - g), false);
                SetBrightness(b, false);
                EffectiveBrush = new SolidColorBrush(c);
            }
            catch
            {

            }

        }
    }

    public void SetHueSaturation(Point position, bool fireEvent)
    {
        // An unchanged value returns with no notification and no event.
        if (mColorPosition == position) return;

        using (_mutex.Acquire())
        {
            mColorPosition = position;
            OnPropertyChanged("HueSaturation");
            if (fireEvent)
                UpdateColor();
        }
    }

    public void SetBrightness(double newAlphaValue, bool fireEvent)
    {
        if (mV == newAlphaValue) return;

        using (_mutex.Acquire())
        {
            mV = newAlphaValue;
            OnPropertyChanged("Brightness");
            if (fireEvent)
                UpdateColor();
        }
    }

    void UpdateColor()
    {
        var newColor = HsvToColor(mColorPosition.X * 360, 1 - mColorPosition.Y, mV);

        EffectiveBrush = new SolidColorBrush(newColor);
        ColorChanged?.Invoke(newColor);
    }
}
