/*
 * Shows one debug expression detail and, when the detail points at memory or a buffer, builds a
 * memory controller for it. The constructor stores the detail, takes the bottom host from the
 * context and creates the model. Loading sets the detail's enabled flag and starts the model's
 * lookup. Unloading sets the flag again and disposes the controller. The lookup result goes to a
 * callback that either requests the hex document at an address or wraps a buffer as the data
 * source. Layout commands from the string, memory and graph viewers are passed to the host only
 * while this control is still linked to the visual tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Data;
using Avalonia.Interactivity;
using Dravidor.GUI.Portable.Controls.Status;
using DravidorDevTools.Debugging;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.RuleBased;
using GardaTec.Debugging.Watch.Details;
using Dravidor.GUI.Portable.Controls.Specialized;
using GardaTec.Debugging.ToolWindows;

namespace GardaTec.Debugging.Watch
{
  public partial class DebugExpressionDetailViewer : UserControl
  {
    readonly VisualDebuggerGui _Gui;
    public DebugExpressionDetail Detail { get; }
    public DebugExpressionDetailViewer(DebugExpressionDetail detail, IGuiContext context)
    {
      // Throwing here lets every later handler use Detail without a null check.
      Detail = detail ?? throw new ArgumentNullException("detail");

      _Gui = context.StartContext.GetBottomHost();
      InitializeComponent();
      Model = new ModelImpl(detail, context);
      Loaded += DebugExpressionDetailViewer_Loaded;
      Unloaded += DebugExpressionDetailViewer_Unloaded;
    }

    public ModelImpl Model { get; }

    void DebugExpressionDetailViewer_Unloaded(object sender, RoutedEventArgs e)
    {
      // Both handlers copy IsLoaded instead of a fixed value, so the flag tracks the control's
      // reported state at each event.
      Detail.IsEnabled = IsLoaded;
      Model.Cleanup();
    }

    void DebugExpressionDetailViewer_Loaded(object sender, RoutedEventArgs e)
    {
      Detail.IsEnabled = IsLoaded;
      Model.UpdateTask();
    }

    void StringDetailViewer_HandleCommand(object sender, StringLayoutCommand e)
    {
      this.InvokeIfStillLinkedToVisualTree(() => _Gui?.OnCommand(e));
    }

    void MemoryDetailViewer_HandleCommand(object sender, MemoryBytesLayoutCommand e)
    {
      this.InvokeIfStillLinkedToVisualTree(() => _Gui?.OnCommand(e));
    }

    void GraphDetailViewer_HandleCommand(object sender, GraphPointLayoutCommand e)
    {
      this.InvokeIfStillLinkedToVisualTree(() => _Gui?.OnCommand(e));
    }

    public class ModelImpl : NotifyPropertyChangedImpl
    {
      DebugExpressionDetail _Detail;
      IGuiContext _Context;
      MemoryController _MemoryController;
      public MemoryController MemoryController { get => _MemoryController; private set { _MemoryController = value; OnPropertyChanged(nameof(MemoryController)); } }
      public ModelImpl(DebugExpressionDetail detail, IGuiContext context)
      {
        _Detail = detail;
        _Context = context;
      }

      /// <summary>
      /// Only memory and buffer details start a lookup, and any other detail leaves
      /// MemoryController null. The memory check runs first, so a detail that implements both is
      /// treated as memory.
      /// </summary>
      internal void UpdateTask()
      {
        if (_Detail is IMemoryExpressionDetail m)
          m.GetAddress().OnUIThread(AddressLoaded);
        else if (_Detail is IBufferExpressionDetail b)
          b.GetBuffer().OnUIThread(BufferLoaded); 
      }

      private void BufferLoaded(BufferInformation buffer)
      {
         var binding = buffer.GetBinding();
         // With no binding there is no memory view, and MemoryController keeps its previous value.
         if(binding == null)
          return;
         // Only a ThreadListContextNoFrame supplies the debugger and session that the controller
         // needs, so any other context leaves it unset.
         var c = _Context as ThreadListContextNoFrame;
         if(c != null)
          MemoryController = new MemoryController(c.Debugger, _Context.StartContext,((DebuggerPreferenceSource)c.Session.Preferences).GetIfLoaded<DebuggerMemoryPreferences>(),c.Session.Evaluator, new MemoryBindingDataSourceBufferBacked(buffer));
      }

      private void AddressLoaded(NumericValueWithSource address)
      {
        if(address == null)
          return;
        var c = _Context as ThreadListContextNoFrame;
        if(c != null)
         {
           MemoryController = new MemoryController(c.Debugger, _Context.StartContext,((DebuggerPreferenceSource)c.Session.Preferences).GetIfLoaded<DebuggerMemoryPreferences>(),c.Session.Evaluator);
           MemoryController.HexDocument.Request(new NumericMemoryDataRequest(address.Value.AsUlong));
         }
      }

      internal void Cleanup()
      {
        // The property is cleared before Dispose, so listeners are told the controller is gone
        // before it is disposed.
        var old = _MemoryController;
        MemoryController = null;
        old?.Dispose();
      }
    }

  }
}
