/*
 * Attaches focus behavior to Avalonia visuals through two public attached properties. Each
 * property's change handler creates a per-element context object and stores it in one private
 * attached slot. AutoFocusMode creates a FocuserImpl that focuses the control when it loads or its
 * visibility changes. AdvancedFocusRole creates either a receiver context, which registers with
 * its nearest initiator ancestor, or an initiator context that FocusOnPrimaryTarget uses. Because
 * both properties share the slot, setting one disposes and replaces the context made by the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.AttachedProperties
{
	/// <summary>
	/// Provides automatic and reliable focusing of elements in dialog windows and form-like UI's.
	/// </summary>
	public partial class AdvancedFocusManager
	{
		/// <summary>
		/// Holds one context per element. Each property change disposes the previous value before
		/// storing a new one or null, so the old context's event subscriptions are released.
		/// </summary>
		static readonly AttachedProperty<IFocusingContext> FocusingContextProperty =
			AvaloniaProperty.RegisterAttached<AdvancedFocusManager, Visual, IFocusingContext>
			("FocusingContext");

		/// <summary>
		/// Determines the role of an element in the focusing logic.
		/// </summary>
		public static readonly AttachedProperty<AdvancedFocusRole> AdvancedFocusRoleProperty =
			AvaloniaProperty.RegisterAttached<AdvancedFocusManager, Visual, AdvancedFocusRole>
			("AdvancedFocusRole", AdvancedFocusRole.None);

		public static AdvancedFocusRole GetAdvancedFocusRole(Visual target) => target.GetValue(AdvancedFocusRoleProperty);
		public static void SetAdvancedFocusRole(Visual target, AdvancedFocusRole value) => target.SetValue(AdvancedFocusRoleProperty, value);

		/// <summary>
		/// Static field initializers run before this body whatever their position, so
		/// AutoFocusModeProperty, declared below, is already registered when its handler is added.
		/// </summary>
		static AdvancedFocusManager()
		{
			AdvancedFocusRoleProperty.Changed.AddClassHandler<Visual>(OnAdvancedFocusRoleChanged);
			AutoFocusModeProperty.Changed.AddClassHandler<Visual>(OnFocusOnLoadChanged);
		}

		/// <summary>
		/// Toggles automatic focus of the target element.
		/// </summary>
		public static readonly AttachedProperty<AutoFocusMode> AutoFocusModeProperty =
			AvaloniaProperty.RegisterAttached<AdvancedFocusManager, Visual, AutoFocusMode>
			("AutoFocusMode", AutoFocusMode.None);

		public static AutoFocusMode GetAutoFocusMode(Visual target) => target.GetValue(AutoFocusModeProperty);
		public static void SetAutoFocusMode(Visual target, AutoFocusMode value) => target.SetValue(AutoFocusModeProperty, value);

		private static void OnFocusOnLoadChanged(Visual obj, AvaloniaPropertyChangedEventArgs e)
		{
			// Only Control targets get auto-focus, since FocuserImpl relies on the Loaded event;
			// other visuals leave the slot untouched.
			if (e.NewValue is AutoFocusMode mode && obj is Control control)
			{
				obj.GetValue(FocusingContextProperty)?.Dispose();

				if (mode == AutoFocusMode.None)
					obj.SetValue(FocusingContextProperty, null);
				else
					obj.SetValue(FocusingContextProperty, new FocuserImpl(control, mode));
			}
		}

		private static void OnAdvancedFocusRoleChanged(Visual obj, AvaloniaPropertyChangedEventArgs e)
		{
			if (e.NewValue is AdvancedFocusRole role)
			{
				if (obj is Visual control)
				{
					obj.GetValue(FocusingContextProperty)?.Dispose();
					// Both target roles produce a receiver, which keeps the role to decide on
					// select-all; None or any other role clears the slot.
					if (role == AdvancedFocusRole.FocusTarget || role == AdvancedFocusRole.FocusTargetWithSelectAll)
						obj.SetValue(FocusingContextProperty, new FocusReceiverContext(control, role));
					else if (role == AdvancedFocusRole.FocusInitiator)
						obj.SetValue(FocusingContextProperty, new FocusInitiatorContext(control));
					else
						obj.SetValue(FocusingContextProperty, null);
				}
			}
		}

		class FocuserImpl : IFocusingContext
		{
			private Control _Element;
			private AutoFocusMode _Mode;
			private IDisposable _VisibilityMonitor;

			public FocuserImpl(Control element, AutoFocusMode mode)
			{
				_Element = element;
				_Mode = mode;
				_Element.Loaded += _Element_Loaded;
				_VisibilityMonitor = PortableSimpleControl.MonitorVisibility(element, OnVisibilityChanged);
			}

			private void OnVisibilityChanged(bool isVisible)
			{
				// Posted at ContextIdle rather than run inline, and posted whether the element
				// became visible or hidden; DoFocusDelayed checks the state when the post actually
				// runs.
				Dispatcher.UIThread.Post(DoFocusDelayed, DispatcherPriority.ContextIdle);
			}

			private void DoFocus()
			{
				if (_Element is IElementWithFocusHook fh)
					fh.FocusProgrammatically();
				else
					_Element.Focus();

				if (_Mode == AutoFocusMode.FocusAndSelectAllOnLoad)
				{
					if (_Element is TextBox tb)
						tb.SelectAll();
				}
				// Focused once, the element is left alone from now on.
				if (_Mode == AutoFocusMode.OnFirstLoad)
					Dispose();
			}

			private void DoFocusDelayed()
			{
				try
				{
					// State is re-read because the control may have been unloaded or hidden
					// between the post and this call; exceptions are swallowed so they do not
					// propagate into the dispatcher.
					if (_Element.IsLoaded && _Element.IsVisible)
						DoFocus();
				}
				catch (Exception)
				{ }
			}

			private void _Element_Loaded(object sender, RoutedEventArgs e)
			{
				if (_Element.IsLoaded && _Element.IsVisible)
					DoFocus();
			}

			public void Dispose()
			{
				_Element.Loaded -= _Element_Loaded;
				DisposableHelper.Dispose(ref _VisibilityMonitor);
			}
		}

		class FocusReceiverContext : IFocusingContext
		{
			private readonly Visual _Element;
			private readonly AdvancedFocusRole _Role;
			private FocusInitiatorContext _Initiator;

			public FocusReceiverContext(Visual element, AdvancedFocusRole role)
			{
				_Element = element;
				_Role = role;
				_Element.AttachedToVisualTree += _Element_AttachedToVisualTree;
				_Element.DetachedFromVisualTree += _Element_DetachedFromVisualTree;
			}

			public void Focus()
			{
				// With the hook the method returns early, so select-all is not applied on that
				// path.
				if (_Element is IElementWithFocusHook fh)
				{
					fh.FocusProgrammatically();
					return;
				}

				(_Element as InputElement)?.Focus();

				if (_Element is TextBox tb && _Role == AdvancedFocusRole.FocusTargetWithSelectAll)
					tb.SelectAll();
			}

			public bool IsVisible => _Element.IsEffectivelyVisible;

			private void _Element_DetachedFromVisualTree(object sender, VisualTreeAttachmentEventArgs e)
			{
				_Initiator?.RemoveReceiver(this);
				_Initiator = null;
			}

			/// <summary>
			/// Walks Parent links upward from the element. A nearer ancestor with a target role
			/// ends the search, so a receiver nested inside another receiver does not register with
			/// an outer initiator. Any earlier registration is dropped first, so re-attachment
			/// leaves the receiver in at most one initiator.
			/// </summary>
			private void _Element_AttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e)
			{
				_Initiator?.RemoveReceiver(this);
				_Initiator = null;
				try
				{
					for (var p = _Element.Parent; p != null; p = p.Parent)
					{
						if (p is Visual pv)
						{
							var role = GetAdvancedFocusRole(pv);
							if (role == AdvancedFocusRole.FocusTarget || role == AdvancedFocusRole.FocusTargetWithSelectAll)
								break;
							else if (role == AdvancedFocusRole.FocusInitiator)
							{
								// If the initiator's slot holds anything other than an initiator
								// context, the cast yields null and nothing registers.
								_Initiator = pv.GetValue(AdvancedFocusManager.FocusingContextProperty) as FocusInitiatorContext;
								_Initiator?.AddReceiver(this);
								break;
							}
						}
					}
				}
				catch (Exception)
				{ }
			}

			public void Dispose()
			{
				_Element.AttachedToVisualTree -= _Element_AttachedToVisualTree;
				_Element.DetachedFromVisualTree -= _Element_DetachedFromVisualTree;
				_Initiator?.RemoveReceiver(this);
				_Initiator = null;
			}

			public bool IsSameElement(FocusReceiverContext focusReceiverContext) => _Element == focusReceiverContext?._Element;
		}

		class FocusInitiatorContext : IFocusingContext
		{
			public void Dispose()
			{
			}

			/// <summary>
			/// Receivers currently in the tree below this initiator. It is a set, so repeated adds
			/// of the same context are ignored.
			/// </summary>
			private HashSet<FocusReceiverContext> _ActiveReceivers = new HashSet<FocusReceiverContext>();

			public FocusInitiatorContext(Visual visual)
			{
			}

			internal void AddReceiver(FocusReceiverContext focusReceiverContext) => _ActiveReceivers.Add(focusReceiverContext);
			internal void RemoveReceiver(FocusReceiverContext focusReceiverContext) => _ActiveReceivers.Remove(focusReceiverContext);

			/// <summary>
			/// Focuses the first effectively visible receiver in the set's enumeration order; with
			/// none visible, nothing happens.
			/// </summary>
			public void FocusOnPrimaryTarget()
			{
				_ActiveReceivers.Where(r => r.IsVisible).ToList().FirstOrDefault()?.Focus();
			}
		}

		/// <summary>
		/// This method can be called to tell the focus manager to focus the element on the primary target (i.e. first one in the focus order).
		/// </summary>
		public static void FocusOnPrimaryTarget(Visual visual)
		{
			// Only a visual whose slot holds an initiator context reacts; for any other visual the
			// call does nothing.
			var role = GetAdvancedFocusRole(visual);

			(visual.GetValue(FocusingContextProperty) as FocusInitiatorContext)?.FocusOnPrimaryTarget();

		}
	}
}
