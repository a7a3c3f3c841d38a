/*
 * Base class for dockable content. Subclasses supply the Control, and this class holds the tab
 * text, icons, the default dock location fixed at construction, and the tool window the content
 * sits in. Start shows the content through its Spot and does nothing while Spot is unset. Setting
 * TabText raises TabTextChanged only when the value really differs.
 */
using Dravidor.DockingFramework;
using System;
using System.Windows.Controls;
using System.Xml;

public abstract class DockableContent : ToolWindowModelBase, IDockableTab, IActivatable, IFocusAware, IDisposable
{
    readonly XmlElement _Definition;
    string _TabText;
    Enum _Icon;
    Enum _StatusIcon;
    readonly DockableObjectLocation _DefaultLocation;
    IToolWindow _DockSpot;

    public DockableContent(SystematicScope scope, DockableObjectLocation defaultLocation) : base(scope)
    {
        _DefaultLocation = defaultLocation;
    }

    public abstract object Control { get; }

    public virtual object Tooltip { get { return null; } }
    public virtual XmlElement GetDefinition(LayoutNameRegistry serializer) { return _Definition; }
    public string TabText
    {
        get { return _TabText; }
        set
        {
            // Equal values, including null replaced by null, return before the field or the event
            // is touched, so listeners never see a no-op change.
            if (_TabText == value)
                return;

            _TabText = value;
            TabTextChanged?.Invoke(this, value);
        }
    }

    /// <summary>
    /// Defaults to the tab text; subclasses may override it with a longer title.
    /// </summary>
    public virtual string LongNameForTitle { get { return TabText; } }
    public virtual Enum Icon
    {
        get { return _Icon; }
        protected set { _Icon = value; }
    }

    public Enum StatusIcon
    {
        get { return _StatusIcon; }
        protected set { _StatusIcon = value; }
    }



    public virtual void PopulateContextMenu(ContextMenu contextMenu)
    {
    }

    public virtual IToolWindow Spot { get { return _DockSpot; } set { _DockSpot = value; } }

    public event ValueChangedHandler<IDockableTab, string> TabTextChanged;
    public virtual bool CanClose()
    {
        return true;
    }

    public virtual void OnDockAction(DockPosition configuration)
    {
    }

    public void Start()
    {
        Spot?.TryShow(VisibilityMode.Visible);
    }

    public void Finish()
    {
        Spot?.IsVisible();
    }

    public DockableObjectLocation Location => _DefaultLocation;
}
