// Debugger types that the files name under more than one name: the name on the left is the
// files' other name for the type on the right.
global using PollingTimer = StartableDispatcherTimer;
global using AddressBarBase = LineNumberMarginBase;
global using LayoutPassCompletedArgs = ILayoutPassResult;
global using RenderedLine = ILineSegment;
global using dcm2 = ExpressionPath;
global using RegisterSetList = DravidorDevTools.Debugging.RegisterSetServices;
global using WatchCreationMode = DravidorDevTools.Debugging.WatchEvaluationFlags;
global using DebugValueChangedEventArgs = NodeChangedEventArgs;
