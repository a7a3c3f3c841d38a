/*
 * Converts a terminal color wrapper to a WPF Color by casting each channel to byte, and can wrap
 * that Color in a new SolidColorBrush.
 */
using System.Windows.Media;
using DravidorDevTools.Terminal.LowLevel;

public static class ColorWrapperExtensions
{
  public static Color ToColor(this DeviceTerminalSettings.ColorWrapper color)
  {
    return Color.FromArgb((byte)color.Alpha, (byte)color.Red, (byte)color.Green, (byte)color.Blue);
  }

  public static SolidColorBrush ToBrush(this DeviceTerminalSettings.ColorWrapper color)
  {
    return new SolidColorBrush(ToColor(color));
  }
}
