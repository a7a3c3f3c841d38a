/*
 * Line types and artifact types for AI execution trees; AIRelatedLineType starts at 1, so its zero
 * default names no member.
 */
using ObroVex.Session;
using ObroVex.Engine;
using ObroVex.Interfaces;
using GardaTec;

#nullable enable

namespace ObroVex.GUI.VirtualDocuments
{
	public enum AIRelatedLineType
	{
		UserInput = 1,
		ModelOutput,
        ToolCall,
        Reasoning,
        Error,
    }

	public enum AIArtifactType
	{
        Step,
		ToolCall,
		IncomingSnippet,
        OutgoingSnippet,
        FailedToolCall,
        UserInput
    }
}
