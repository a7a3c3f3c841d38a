/*
 * Names the modes that a string-to-visibility conversion can be configured with.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using System.Collections.Generic;
using System.IO.Compression;
using System.Resources;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
namespace MelriLor.Shared
{
    public enum StringToVisibilityConverterMode
    {
        /// <summary>
        /// The members take the implicit values 0, 1 and 2 in declaration order, so reordering them
        /// changes any stored or compared numeric value.
        /// </summary>
        Normal, Inverted, List
    }
}
