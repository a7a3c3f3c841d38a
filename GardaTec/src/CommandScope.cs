/*
 * A named scope of command targets that turns key presses into command invocations. Register gets
 * a node's bindings from the host, stores them as a TargetRegistration and notifies subscribed
 * SelectionManagers; disposing the registration removes it. The key tables are rebuilt lazily in
 * UpdateKeyMap whenever the host's Version differs from cachedVersion, which Register and Dispose
 * set to -1 to force a rebuild. TryExecute and GetKeyFor refresh the tables before reading them.
 * While a ScopeHandle is active the scope counts as handled, and BeginScope throws until that
 * handle is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;

internal class CommandScope : NodeOptions
{
    private SelectionManager manager;
    private string name;
    private ScopeHandle activeHandle;
    /// <summary>
    /// Every binding for a key, in registration order; TryExecute runs the first one whose
    /// condition holds.
    /// </summary>
    private System.Collections.Generic.Dictionary<ICommandArgs, System.Collections.Generic.List<CommandBinding>> bindingsByKey = new System.Collections.Generic.Dictionary<ICommandArgs, List<CommandBinding>>();
    /// <summary>
    /// Maps a command's LookupTag to its key, so GetKeyFor can show a shortcut for a context
    /// object.
    /// </summary>
    private System.Collections.Generic.Dictionary<object, ICommandArgs> keysByObject = new System.Collections.Generic.Dictionary<object, ICommandArgs>();
    private System.Collections.Generic.List<TargetRegistration> registrations = new List<TargetRegistration>();
    /// <summary>
    /// -1 forces the next UpdateKeyMap to rebuild the tables.
    /// </summary>
    private int cachedVersion = -1;
    private System.Collections.Generic.HashSet<SelectionManager> subscribers = new HashSet<SelectionManager>();

    public CommandScope(SelectionManager manager, string name)
    {
        this.manager = manager;
        this.name = name;
    }

    public IInteractionRoot Context => manager;

    public System.Collections.Generic.IEnumerable<global::CommandBinding> EnumerateTargets(bool includeSubBindings)
    {
        // Lazy: the sequence reflects the registrations present when it is enumerated, not when it
        // is created.
        var r = registrations.SelectMany(x => x.Nodes);
        if (includeSubBindings)
            r = r.Concat(r.SelectMany(x => x.GetSubBindings()));
        return r;
    }

    public ITargetRegistration Register(ISystematicNode node, ISystematicCommandTarget target, CommandFlags flags)
    {
        var bindings = manager.Host.CollectTargets(node, target);
        var t = new TargetRegistration(this, node, target, flags, bindings);
        registrations.Add(t);
        cachedVersion = -1;

        foreach (var subscriber in subscribers)
        {
            subscriber.RaiseSelectionChanged(this);
        }

        return t;
    }

    public bool IsHandled => activeHandle != null;

    public bool TryExecute(ICommandArgs key)
    {
        UpdateKeyMap();

        System.Collections.Generic.List<CommandBinding> l;
        // When no binding matches, or none is enabled, the method returns false so the key can be
        // handled elsewhere.
        if (bindingsByKey.TryGetValue(key, out l))
        {
            // With no enabled binding FirstOrDefault yields a default struct whose registration is
            // null, which the next check rejects.
            var t = l.FirstOrDefault(IsCommandEnabled);
            if (t.registration != null)
            {
                // The Alternative modifier marks a secondary invocation. Such keys exist only for
                // commands whose options set TakesShift.
                var IsSecondary = ((key.Modifiers & PortableKeyModifiers.Alternative) != 0);
                // fallbackTarget is the sub-target for commands that come from sub-bindings, and
                // null for the node's own commands.
                var inst = t.registration.Command.GetRunner().CreateContext(new CommandContextInfo(t.registration.Command, t.fallbackTarget));
                try
                {
                    t.command.Invoke(t.target, inst, IsSecondary);
                }
                catch (Exception ex)
                {
                    // A failing command is reported to the host but still counts as handled, so
                    // true is returned.
                    manager.Host.ReportError(ex);
                }

                return true;
            }
        }

        return false;
    }

    private bool IsCommandEnabled(CommandBinding binding)
    {
        EnumFlagTracker.ICondition condition = binding.command.options.ConditionMask;
        // A command without a condition is always enabled.
        return condition == null || condition.IsSatisfied;
    }

    private void UpdateKeyMap()
    {
        if (cachedVersion != manager.Host.Version)
        {
            cachedVersion = manager.Host.Version;
            bindingsByKey.Clear();
            keysByObject.Clear();
            foreach (var t in registrations)
            {
                foreach (var node in t.Nodes)
                {
                    foreach (var command in node.entry.Commands)
                    {
                        // A command whose primary has no key gets no entry at all, even if its
                        // secondary has one.
                        var k = command.Status;
                        if (k.Primary.HasKey())
                            AddBinding(new CommandBinding(t, node.target, command), k);
                    }

                    foreach (var subBinding in node.GetSubBindings())
                    {
                        foreach (var command in subBinding.entry.Commands)
                        {
                            var k = command.Status;
                            if (k.Primary.HasKey())
                                AddBinding(new CommandBinding(t, subBinding.target, command, subBinding.subTarget), k);
                        }
                    }
                }
            }
        }
    }

    private void AddBinding(CommandBinding binding, CommandMap.KeyBinding keys)
    {
        if (keys.Primary.HasKey())
            AddBinding(binding, keys.Primary);
        if (keys.Secondary.HasKey())
            AddBinding(binding, keys.Secondary);
    }

    private void AddBinding(CommandBinding binding, ICommandArgs key)
    {
        bindingsByKey.GetOrInsertNew(key).Add(binding);
        // A second entry under the key from WithModifiers(Alternative) lets TryExecute call the
        // same command with IsSecondary set.
        if (binding.command.options.TakesShift)
            bindingsByKey.GetOrInsertNew(key.WithModifiers(PortableKeyModifiers.Alternative)).Add(binding);
        var objectFromCommandContext = binding.command.options.LookupTag;
        if (objectFromCommandContext != null)
            keysByObject[objectFromCommandContext] = key;
    }

    public override string ToString()
    {
        return name;
    }

    public void SetSubscription(SelectionManager subscriber, bool subscribe)
    {
        // The set ignores a duplicate subscribe, and removing an absent subscriber does nothing.
        if (subscribe)
            subscribers.Add(subscriber);
        else
            subscribers.Remove(subscriber);
    }

    public ICommandScopeHandle BeginScope(object objectFromCommandContext = null)
    {
        if (activeHandle != null)
            throw new Exception("This command scope is already handled by " + activeHandle.Description);
        // The ScopeHandle constructor sets activeHandle, so IsHandled is true until it is
        // disposed.
        return new ScopeHandle(this, objectFromCommandContext);
    }

    /// <summary>
    /// The sink a window hands its keyboard shortcuts to, so that they run the commands of this
    /// scope while the window has the keyboard; disposing it ends that.
    /// </summary>
    public KeyboardShortcutSink CreateNativeKeyboardInputSink(object window) => (ScopeHandle)BeginScope(window);

    public ICommandArgs GetKeyFor(object contextObject)
    {
        UpdateKeyMap();

        // Returns the default key when no command has this object as its LookupTag.
        return keysByObject.GetOrDefault(contextObject);
    }

    public System.Collections.Generic.IEnumerable<T> GetTargetsOfType<T>()
    {
        // Only the registrations' own targets are checked, not the targets inside their bindings.
        return registrations.Select(x => x.Target).OfType<T>();
    }

    /// <summary>
    /// A command together with the registration and target it runs against, the value stored in
    /// bindingsByKey.
    /// </summary>
    struct CommandBinding
    {
        public readonly TargetRegistration registration;
        public readonly ISystematicCommandTarget target;
        public readonly CommandItem command;
        public readonly ISystematicCommandTarget fallbackTarget;

        public CommandBinding(TargetRegistration registration, ISystematicCommandTarget target, CommandItem command,
                    ISystematicCommandTarget fallbackTarget = null)
        {
            this.registration = registration;
            this.target = target;
            this.command = command;
            this.fallbackTarget = fallbackTarget;
        }

        public override string ToString()
        {
            return command.ToString();
        }
    }

    /// <summary>
    /// Returned by Register; Dispose removes it from its scope and forces the key tables to be
    /// rebuilt.
    /// </summary>
    class TargetRegistration : ITargetRegistration, IDisposable
    {
        private readonly CommandScope owner;
        public readonly ISystematicNode Command;

        public readonly CommandFlags Flags;

        public readonly System.Collections.Generic.List<global::CommandBinding> Nodes;

        public readonly ISystematicCommandTarget Target;

        public TargetRegistration(CommandScope owner, ISystematicNode command, ISystematicCommandTarget target, CommandFlags flags, List<global::CommandBinding> nodes)
        {
            this.owner = owner;
            Command = command;
            Flags = flags;
            Nodes = nodes;
            Target = target;
        }

        public void Dispose()
        {
            owner.cachedVersion = -1;
            owner.registrations.Remove(this);
        }

        public bool HasFlag2(CommandFlags flag)
        {
            return Flags.HasFlag(flag);
        }

        public override string ToString()
        {
            return Target?.ToString();
        }
    }

    /// <summary>
    /// Marks the scope as handled while it lives. Each of its key methods forwards to the scope's
    /// TryExecute.
    /// </summary>
    class ScopeHandle : ICommandScopeHandle, KeyboardShortcutSink, IDisposable
    {
        private CommandScope scope;
        private object owner;

        public ScopeHandle(CommandScope scope, object owner)
        {
            this.scope = scope;
            this.owner = owner;
            this.scope.activeHandle = this;
        }

        public void Dispose()
        {
            // A handle that was already replaced must not clear the handle that replaced it.
            if (scope.activeHandle == this)
                scope.activeHandle = null;
        }

        public bool TryExecute(ICommandArgs key)
        {
            return scope.TryExecute(key);
        }

        public bool TryHandleShortcut(ICommandArgs shortcut) => scope.TryExecute(shortcut);

        public bool CheckNativeKeyboardInputMatch(ICommandArgs shortcut) => scope.TryExecute(shortcut);

        /// <summary>
        /// Used in the message BeginScope throws while this handle is active.
        /// </summary>
        public string Description => owner?.ToString() ?? "(unspecified object)";
    }
}
