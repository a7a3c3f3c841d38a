using Dravidor.Core;
using System.Web;
using DravidorDevTools.Tools.CallableTools;
using DravidorDevTools.Documents;
using static ObroVex.Session.SavedAISession.PostprocessingResults.IDEControlSummary;
using ObroVex.Debugger;
