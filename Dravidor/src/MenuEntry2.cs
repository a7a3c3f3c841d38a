/*
 * A wizard-style page base that pairs an Avalonia control with a title and turns navigation calls
 * into events. PreparePage and CommitPage map a reason value onto the Entering, Preparing or
 * Committing events, and PageEnabled and IsActive raise PropertyChanged for bindings.
 * ValidationError runs the CheckInputsAndReturnErrorIfAny check lazily and caches the result until
 * RevalidateAsync clears the cache and queues a ValidationChanged notification on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.ComponentModel;
using Dravidor.GUI.Portable.Dialogs;

public class MenuEntry2 : INotifyPropertyChanged
{
    private readonly Control MainControl;
    private readonly string PageTitle;
    internal int Order;
    public Control Control => MainControl;
    public string Title => PageTitle;

    protected virtual Control CreateControl()
    {
        return null;
    }

    private bool _pageEnabled = true;

    public event Action<MenuEntry2> EnabledChanged;

    #region protected_items
    protected MenuEntry2(Control control, string title)
    {
        this.MainControl = control;
        this.PageTitle = title;
    }

    protected MenuEntry2(string title)
    {
        // CreateControl is virtual, so a derived override runs here before the derived
        // constructor's own body; the base version returns null.
        this.MainControl = this.CreateControl();
        this.PageTitle = title;
    }
    #endregion

    public override string ToString()
    {
        // With both flags set, a page titled Setup prints "Setup [disabled] [active]".
        string s = this.Title;
        if (!this.PageEnabled)
            s += " [disabled]";
        if (this.IsActive)
            s += " [active]";
        return s;
    }

    public virtual void PreparePage(DragState reason)
    {
        // Only Dragging and FORCED_SKIP raise an event; any other reason does nothing here.
        if (reason == DragState.Dragging)
            this.Entering?.Invoke(this);
        else if (reason == DragState.FORCED_SKIP)
            this.Preparing?.Invoke(this);
    }

    public virtual void CommitPage(ToggleState2 reason)
    {
        // Committing is raised only for FORWARD; other reasons are ignored.
        if ((this.Committing != null) && (reason == ToggleState2.FORWARD))
            this.Committing(this);
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public bool PageEnabled
    {
        get => _pageEnabled;
        set
        {
            // Returning on an equal value means EnabledChanged and PropertyChanged fire only on a
            // real change.
            if (this._pageEnabled == value)
                return;
            this._pageEnabled = value;

            this.EnabledChanged?.Invoke(this);
            this.OnPropertyChanged(nameof(PageEnabled));
        }
    }

    public event Action Invalidated;
    protected void RaiseInvalidated()
    {
        this.Invalidated?.Invoke();
    }

    private bool _isActive = false;
    public bool IsActive
    {
        get => _isActive;
        set
        {
            // There is no equality check here, so every assignment raises PropertyChanged, even
            // one that repeats the current value.
            _isActive = value;
            this.OnPropertyChanged(nameof(IsActive));
        }
    }

    private string _errorMessage;

    private bool _is_valid_calculated = false;

    public string ValidationError
    {
        get
        {
            // The check runs once per invalidation; a null result is cached too and means the
            // inputs are valid.
            if (!this._is_valid_calculated)
            {
                try
                {
                    this._errorMessage = this.CheckInputsAndReturnErrorIfAny();
                }
                catch (Exception ex)
                {
                    // A throwing check is treated as a failure, with the exception's message as
                    // the error, so IsValid becomes false.
                    this._errorMessage = ex.Message;
                }
                this._is_valid_calculated = true;
            }
            return _errorMessage;
        }
    }

    public bool IsValid => this.ValidationError == null;

    public event PageEventHandler Entering;
    public virtual string CheckInputsAndReturnErrorIfAny()
    {
        return null;
    }
    public virtual bool CanCommit()
    {
        return false;
    }
    public event PageEventHandler Preparing;
    public event PageEventHandler Committing;
    public event Action<MenuEntry2> ValidationChanged;
    public event Action StateChanged;
    public event PropertyChangedEventHandler PropertyChanged;

    protected void RevalidateAsync()
    {
        this._is_valid_calculated = false;
        // Posting defers ValidationChanged until the UI thread next processes queued work.
        Dispatcher.UIThread.Post(TheErrorMessageOfThePageHasChanged_ButDelayed);
    }

    protected void RaiseStateChanged()
    {
        this.StateChanged?.Invoke();
    }

    /// <summary>Raised when the page asks the wizard to go on to the next page.</summary>
    public event PageEventHandler NavigationRequested;

    protected void RaiseNavigationRequested()
    {
        this.NavigationRequested?.Invoke(this);
    }

    public event Action Reset;

    public virtual void ResetPage()
    {
        Reset?.Invoke();
    }

    private void TheErrorMessageOfThePageHasChanged_ButDelayed()
    {
        // The flag is cleared again because a read in the meantime would have cached a result;
        // clearing it makes handlers recompute.
        this._is_valid_calculated = false;
        try
        {
            // Exceptions thrown by ValidationChanged handlers are swallowed.
            this.ValidationChanged?.Invoke(this);
        }
        catch
        {
        }
    }

    public delegate void PageEventHandler(MenuEntry2 page);
}
