/*
 * Wraps a tool window's control as dockable content, tracks whether it has been docked, and
 * identifies it by a ToolWindowKey. Subclasses can change the key's instance path. A dock action
 * in the Linking state counts as closing and raises Closed, and the layout definition is the key's
 * XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dravidor.Core.Tools;
using Dravidor.DockingFramework;

public class ToolWindowPanel : DockableContent
{
    readonly object _Control;
    private bool _HasBeenDocked;
    private Dravidor.IDE.GUI.Root.ToolWindowKey _TypeKey;
    public event TypedEventHandler<ToolWindowPanel, EventArgs> Closed;
    public event TypedEventHandler<ToolWindowPanel, ToolWindowEventArgs> InstancePathChanged;

    public virtual bool DisposeOnClose => true;

    public ToolWindowPanel(ToolWindowDescriptor descriptor, SystematicScope scope, object control, string title, Enum icon) : base(scope, descriptor.Location)
    {
        _Control = control;
        TabText = title;
        Icon = icon;
        _TypeKey = descriptor.WindowKey;
    }

    public override void OnDockAction(DockPosition e)
    {
        base.OnDockAction(e);
        // Linking raises Closed and clears the docked flag; any other state sets the flag.
        if (e.State == LoadStage.Linking)
        {
            Closed?.Invoke(this, EventArgs.Empty);
            _HasBeenDocked = false;
        }
        else
        {
            _HasBeenDocked = true;
        }
    }

    protected void SetInstancePath(string newPath)
    {
        // Handlers run before the key is updated, so WindowKey still holds the old path during the
        // event.
        InstancePathChanged?.Invoke(this, new ToolWindowEventArgs(newPath));
        // The key is a struct, so the path is set on a copy that is then stored back.
        Dravidor.IDE.GUI.Root.ToolWindowKey key = _TypeKey;
        key.InstancePath = newPath;
        _TypeKey = key;
    }

    public override object Control => _Control;

    /// <summary>
    /// A null stillExists counts as false.
    /// </summary>
    public virtual bool ShouldKeepForPerspective(DockPerspective perspective, bool? stillExists) => stillExists.GetValueOrDefault();

    public bool IsVisible2
    {
        get => _HasBeenDocked;
        private set => _HasBeenDocked = value;
    }

    internal SimpleToolWindowState GetSimpleState() => Spot is IToolWindow spot ? spot.State : SimpleToolWindowState.Closed;

    public override IToolWindow Spot
    {
        get => base.Spot;
        set
        {
            base.Spot = value;
            // Only a non-null spot sets the flag; clearing the spot leaves it unchanged.
            if (value != null)
                IsVisible2 = true;
        }
    }

    public Dravidor.IDE.GUI.Root.ToolWindowKey WindowKey
    {
        get => _TypeKey;
        private set => _TypeKey = value;
    }

    public override XmlElement GetDefinition(LayoutNameRegistry names)
    {
        // The name is registered even for an invalid key, whose element comes back as null.
        names?.AddName(WindowKey.ToString());
        return WindowKey.ToXMLElement();
    }
}
