// Files of every folder name these build types without their namespaces (the build runner,
// the message tracker, the diagnostics window, the workspace); each name here is the type it
// points at.
global using BuildMessage = DravidorDevTools.Parsing.BuildLog.BuildMessage;
global using BuildMessageSeverity = DravidorDevTools.Parsing.BuildLog.BuildMessageSeverity;
global using BuildSourceName = DravidorDevTools.Building.BuildSourceName;
global using BuildLog2 = DravidorDevTools.Building.BuildLog2;
