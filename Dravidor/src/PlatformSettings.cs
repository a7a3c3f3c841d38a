/*
 * Derives a platform name from the command-line platform option, registers a settings container
 * under that name, and holds a callback that RaiseConfigured runs at most once.
 */
using Dravidor.Core.Settings;
using System;

public class PlatformSettings : ThemedSettingsRoot
{
    public PlatformSettings()
    {
    }

    public string PlatformName
    {
        get
        {
            // Any platform besides the three listed yields "Default", so containers registered on
            // such hosts are filed under that name.
            switch (CommandLineOptions.Platform2)
            {
                case HostPlatform.Windows:
                    return "Windows";
                case HostPlatform.Linux:
                    return "Linux";
                case HostPlatform.MacOSX:
                    return "MacOS";
                default:
                    return "Default";
            }
        }
    }

    public BoundSettingContainerBase RootContainer { get; private set; }

    public void RegisterPlatformSettings(BoundSettingContainerBase proc)
    {
        AddPlatformSettings(PlatformName, proc);
    }

    private Action<PlatformSettings> _postInitAction;
    public  Action<PlatformSettings> ConfiguredCallback { 
        get =>  _postInitAction;
        set => _postInitAction = value; 
    }
    bool _postInitInvoked;
    public void RaiseConfigured()
    {
        // The flag is set only when a callback exists, so a callback assigned after an earlier
        // call with none still runs on the next call.
        if(!_postInitInvoked && ConfiguredCallback != null)
        { 
            _postInitInvoked = true;
            ConfiguredCallback?.Invoke(this);
        }
    }
}
