// Types that the files name under more than one name.
global using DebugSessionGlobalConditions = DravidorDevTools.Debugging.DebugSessionState;
