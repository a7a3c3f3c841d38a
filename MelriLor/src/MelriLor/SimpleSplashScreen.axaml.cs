/*
 * Avalonia splash window that exposes the build version and a LaunchController as properties. On
 * construction it loads its XAML, then looks for an optional install job in the application
 * folder. If the job names an icon file, that icon is set on the window.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MelriLor.Shared;

namespace MelriLor;

public partial class SimpleSplashScreen : Window
{
    public string VersionText => BuildInfo.BuildVersion;
    public LaunchController Launcher { get; } = new();

    [AvaloniaHotReload]
    public SimpleSplashScreen()
    {
        this.InitializeComponent();
        // A null job or an empty icon name skips the pattern below and leaves the default icon.
        var settings = InstallJobManager.FindOptionalJob(AppContext.BaseDirectory);
        if(settings?.ApplicationIconFile is {Length: >0} f)
        {
            //On Linux the app icon does not seem to work without an explicit call, at least for XFCE
            Icon = new (Path.Combine(AppContext.BaseDirectory, f));
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
} 
