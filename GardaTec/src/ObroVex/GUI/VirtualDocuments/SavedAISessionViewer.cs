/*
 * Shows a saved AI session read-only, as a tree beside a colored text view. SessionModel adds one
 * SavedStepNode per session step. Each step flattens its added messages into a list of typed lines
 * and adds ArtifactNode children for code snippets, user-input chunks and tool calls, each holding
 * the index of its first line in that list. Selecting a node loads its step's lines into a text
 * buffer and moves the caret to the artifact. SessionBackend then colors every line as a whole by
 * its line type.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.Core.Tools;
using ObroVex.Session;
using ObroVex.Interfaces;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Interfaces;
using DravidorDevTools.FileFormats;
using DravidorDevTools.Tools.CallableTools;
using static ObroVex.Session.SavedAISession;

namespace ObroVex.GUI.VirtualDocuments
{
	public partial class SavedAISessionViewer : UserControl
	{
		public SessionModel Model { get; }

		public SavedAISessionViewer(SavedAISession session, string title, ITokenColors tokenColors)
		{
			// Model is assigned before InitializeComponent runs.
			Model = new SessionModel(title, session, tokenColors);
			InitializeComponent();
		}

		private void HyperTreeGridBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Moves keyboard focus from the tree to the edtLog editor.
			edtLog.Focus();
		}

		// ==========================================
		// 1. UI Node Definitions
		// ==========================================

		public abstract class SavedSessionNodeBase : TreeNodeBase<SavedSessionNodeBase>
		{
			public SavedSessionNodeBase(string name) : base(name) { }

			public abstract AIArtifactType ArtifactType { get; }
			public abstract string Size { get; }
		}

		public class SavedStepNode : SavedSessionNodeBase
		{
			public int Index { get; }
			public LinearAIEditingStep Step { get; }

			// Combined line array representing this step.
			public List<AIRelatedLine> CombinedLines { get; }

			public override AIArtifactType ArtifactType => AIArtifactType.Step;
			public override string Size { get; }

			public SavedStepNode(int index, LinearAIEditingStep step) : base(GetSummary(step))
			{
				Index = index;
				Step = step;

				var combinedLines = new List<AIRelatedLine>();
				var toolCalls = new Dictionary<string, IDebugCallObject>();

				// The code-fence state persists across messages, so a fence left open in one
				// message keeps collecting lines from the next. The user-chunk state is closed at
				// the end of each message.
				bool _insideCode = false;
				ArtifactNode _currentCodeNode = null;
				long _currentCodeSize = 0;
				ArtifactNode _currentUserNode = null;
				long _currentUserSize = 0;

				if (step.AddedMessages != null)
				{
					foreach (var msg in step.AddedMessages)
					{
						if (msg is TextChatMessage textMsg)
						{
							var type = msg.Origin == ChatMessageOrigin.AI ? AIRelatedLineType.ModelOutput : AIRelatedLineType.UserInput;
							// Null text gives one empty line; TrimEnd drops a trailing "\r" and
							// any trailing spaces.
							var lines = (textMsg.Text ?? "").Split('\n').Select(l => l.TrimEnd()).ToArray();

							bool _isUserMessage = type == AIRelatedLineType.UserInput;
							// When the instructions start marker appears anywhere in a user
							// message, only the lines between the start and end markers count as
							// user input.
							bool _instructionsBlock = _isUserMessage && (textMsg.Text ?? "").Contains("=== start of instructions ===");
							bool _instructionsBlockOpen = false;

							for (int i = 0; i < lines.Length; i++)
							{
								var lineContent = lines[i];
								// Read before Add, so this is the index the new line receives.
								int currentLineIndex = combinedLines.Count;
								combinedLines.Add(new AIRelatedLine(type, lineContent));

								// A fence line closes any open user chunk, then either opens or
								// closes a code artifact.
								if (lineContent.StartsWith("```"))
								{
									if (_currentUserNode != null)
									{
										_currentUserNode.SetCalculatedSize(_currentUserSize);
										_currentUserNode = null;
									}

									if (!_insideCode)
									{
										string snippetName = null;

										// Handle JSON snippet name attribute lookup
										for (int j = combinedLines.Count - 2; j >= 0; j--)
										{
											if (!string.IsNullOrEmpty(combinedLines[j].Text))
											{
												var match = _SnippetNameRegex.Match(combinedLines[j].Text);
												if (!match.Success) break;
												snippetName = match.Groups["name"].Value;
												break;
											}
										}

										if (snippetName == null)
										{
											// For example, "```csharp" yields "csharp" and a bare
											// "```" yields "Code Snippet".
											var lang = lineContent.Substring(3).Trim();
											snippetName = string.IsNullOrEmpty(lang) ? "Code Snippet" : lang;
										}

										var artType = type == AIRelatedLineType.UserInput ? AIArtifactType.OutgoingSnippet : AIArtifactType.IncomingSnippet;
										_currentCodeNode = new ArtifactNode(this, snippetName, currentLineIndex, artType);
										GetChildren().Add(_currentCodeNode);
										_insideCode = true;
										_currentCodeSize = 0;
									}
									else
									{
										if (_currentCodeNode != null)
											_currentCodeNode.SetCalculatedSize(_currentCodeSize);
										_insideCode = false;
										_currentCodeNode = null;
									}
								}
								else if (_insideCode)
								{
									_currentCodeSize += lineContent.Length + 1; // +1 for newline
								}
								else if (type == AIRelatedLineType.UserInput)
								{
									// Group consecutive plain-text lines into a user input chunk
									bool isChunkLine = false;
									if (_instructionsBlock)
									{
										// Only the lines between the block markers form the user input.
										if (lineContent.Contains("=== start of instructions ==="))
										{
											_instructionsBlockOpen = true;
											if (_currentUserNode == null)
											{
												// The chunk starts on the line after the start
												// marker; neither marker is counted in the size.
												_currentUserNode = new ArtifactNode(this, "User Input", currentLineIndex + 1, AIArtifactType.UserInput);
												GetChildren().Add(_currentUserNode);
												_currentUserSize = 0;
											}
										}
										else if (lineContent.Contains("=== end of instructions ==="))
										{
											_instructionsBlockOpen = false;
											if (_currentUserNode != null)
											{
												_currentUserNode.SetCalculatedSize(_currentUserSize);
												_currentUserNode = null;
											}
										}
										else if (_instructionsBlockOpen)
										{
											isChunkLine = true;
											if (_currentUserNode != null)
												_currentUserSize += lineContent.Length + 1;
										}
									}
									else
									{
										// Past the last line TryGet yields null here, which the
										// next check handles.
										var followingLine = lines.TryGet(i + 1);
										bool followingIsBackticks = followingLine != null && followingLine.StartsWith("```");

										// Non-blank lines are grouped into one chunk. A blank
										// line, or a line directly above a fence, ends the chunk;
										// such a line is often a snippet name line.
										if (!Pluralizer.IsNullOrWhiteSpace(lineContent) && !followingIsBackticks)
											isChunkLine = true;

										if (isChunkLine)
										{
											if (_currentUserNode == null)
											{
												_currentUserNode = new ArtifactNode(this, "User Input", currentLineIndex, AIArtifactType.UserInput);
												GetChildren().Add(_currentUserNode);
												_currentUserSize = 0;
											}
											_currentUserSize += lineContent.Length + 1;
										}
										else if (_currentUserNode != null)
										{
											_currentUserNode.SetCalculatedSize(_currentUserSize);
											_currentUserNode = null;
										}
									}
								}
							}

							// A user chunk still open at the end of a message is closed, so chunks
							// never span messages.
							if (_currentUserNode != null)
							{
								_currentUserNode.SetCalculatedSize(_currentUserSize);
								_currentUserNode = null;
							}

							// ModelOutput may carry the tool calls that (may have been) requested
							if (textMsg.Origin == ChatMessageOrigin.AI)
							{
								// Tool calls are keyed by ID for this step only; a repeated ID
								// overwrites the earlier call, and calls without an ID are
								// skipped.
								var _toolCalls = textMsg.ParsedMetadata?.TryLookupValue("tool_calls") as JSONObject.List;
								if (_toolCalls != null)
								{
									foreach (JSONObject tc in _toolCalls.Contents)
									{
										if (tc is JSONObject.Dictionary dict)
										{
											var call = new IDebugCallObject(dict);
											if (call.ID != null)
												toolCalls[call.ID] = call;
										}
									}
								}
							}
						}
						else if (msg is ToolChatMessage toolMsg)
						{
							string outputText = toolMsg.Text;
							string toolName = "Tool Call";
							var artType = AIArtifactType.ToolCall;
							var lineType = AIRelatedLineType.ToolCall;

							// A reply matched to an earlier call of the same step is shown in that
							// call's display format and named after it; otherwise the raw text is
							// used under the name "Tool Call".
							if (toolMsg.CallID != null && toolCalls.TryGetValue(toolMsg.CallID, out var matchedTool))
							{
								matchedTool.CompleteWithText(toolMsg.Text, ToolCompletionStatus.Succeeded);
								outputText = matchedTool.FormatForDisplay();
								toolName = matchedTool.Name ?? toolName;
							}
							else
							{
								outputText = toolMsg.Text;
							}

							// Leading whitespace is ignored and case does not matter: "  Error:
							// not found" marks the artifact as failed and its lines as errors.
							if (toolMsg.Text != null && toolMsg.Text.Trim().StartsWith("error", StringComparison.OrdinalIgnoreCase))
							{
								artType = AIArtifactType.FailedToolCall;
								lineType = AIRelatedLineType.Error;
							}

							int startIndex = combinedLines.Count;
							// Multi-line tool output takes one entry per line, so indices match the
							// lines of the joined document.
							foreach (var outputLine in (outputText ?? "").Split('\n'))
								combinedLines.Add(new AIRelatedLine(lineType, outputLine.TrimEnd('\r')));
							// Tool artifacts never get a calculated size, so their Size stays
							// empty.
							GetChildren().Add(new ArtifactNode(this, toolName, startIndex, artType));
						}
					}
				}

				CombinedLines = combinedLines;

				// Calculate total size
				long totalBytes = 0;
				// Counts characters only, without newlines; 2048 characters show as "2.0 KB".
				foreach (var line in combinedLines)
				{
					totalBytes += line.Text?.Length ?? 0;
				}
				Size = $"{(totalBytes / 1024.0):F1} KB";
			}

			// Short summary of the step (shown in the step node's name column), derived
			// from the actuation result and the edits the step made.
			private static string GetSummary(LinearAIEditingStep step)
			{
				// The checks run in order; any other result, including null, falls through to the
				// count of changed files.
				var result = step.PostprocessingResult;

				if (result is PostprocessingResults.RawReply)
					return "Raw reply";

				if (result is PostprocessingResults.ExpandedInstructions)
					return "Expanded instructions";

				if (result is PostprocessingResults.StructuredReport)
					return "Structured report";

				if (result is PostprocessingResults.IDEControlSummary)
					return "IDE control";

				if (result is PostprocessingResults.EditRequest)
					return "Start edit mode";

				if (result is PostprocessingResults.PulledContext)
					return result is PostprocessingResults.PulledContextWithPlan ? "Pulled context + plan" : "Pulled context";

				int editedFiles = step.ActuallyChangedFiles?.Length ?? 0;
				// A null file array counts as zero, giving "Edited 0 files".
				return editedFiles == 1 ? "Edited 1 file" : $"Edited {editedFiles} files";
			}
		}

		public partial class ArtifactNode : SavedSessionNodeBase
		{
			public SavedStepNode Step { get; }
			public int StartingLineIndex { get; }
			public AIArtifactType Type { get; }
			public override AIArtifactType ArtifactType => Type;
			public override string Size => _Size;

			/// <summary>
			/// Empty until SetCalculatedSize is called.
			/// </summary>
			string _Size;

			public ArtifactNode(SavedStepNode step, string name, int startingLineIndex, AIArtifactType type) : base(name)
			{
				_Size = "";

				Step = step;
				StartingLineIndex = startingLineIndex;
				Type = type;
			}

			internal void SetCalculatedSize(long sizeBytes)
			{
				// For example, 1536 becomes "1.5 KB".
				_Size = $"{(sizeBytes / 1024.0):F1} KB";
			}
		}

		// ==========================================
		// 2. Virtual Document Backend & Colorizer
		// ==========================================

		internal partial class SessionBackend : DocumentBackendBase, ILexer, IDocumentBackend
		{
			/// <summary>
			/// One wrapper per line type, shared by every line of that type.
			/// </summary>
			readonly ChunkSource _UserToken, _ModelToken, _ToolToken, _ReasoningToken, _ErrorToken;

			public List<AIRelatedLine> CurrentLines { get; set; }
			public ILexer Tokenizer => this;

			public IEnumerable<LexToken> TokenizeLine(LexerLineInput request, ref LexerState stateStorage)
			{
				// Returns no tokens before a step is shown or for lines beyond the current list.
				if (CurrentLines == null || request.LineIndex >= CurrentLines.Count)
					return null;

				var line = CurrentLines[request.LineIndex];

				ChunkSource type_wrapper;
				switch (line.LineType)
				{
					case AIRelatedLineType.UserInput:
						type_wrapper = _UserToken;
						break;
					case AIRelatedLineType.ModelOutput:
						type_wrapper = _ModelToken;
						break;
					case AIRelatedLineType.ToolCall:
						type_wrapper = _ToolToken;
						break;
					case AIRelatedLineType.Reasoning:
						type_wrapper = _ReasoningToken;
						break;
					case AIRelatedLineType.Error:
						type_wrapper = _ErrorToken;
						break;
					default:
						// Unknown line types use the model-output color.
						type_wrapper = _ModelToken;
						break;
				}

				// A single token covers the whole line, so each line takes exactly one color.
				// CurrentLines must match the buffer line by line.
				return new SingleItemCollection2<LexToken>(new LexToken(type_wrapper, 0, request.Text.Length, request.Text));
			}

			private partial class SessionTokenTypeWrapper : ChunkSource
			{
				public SessionTokenTypeWrapper(AIRelatedLineType type) { Type = type; }

				public readonly AIRelatedLineType Type;

				public TokenFlags Flags => TokenFlags.None;

				/// <summary>
				/// Color mapping is keyed on the line type value itself.
				/// </summary>
				public object RawValueForColorMapping => Type;

				public object PresenterCache { get; set; }
			}

			/// <summary>
			/// The remaining members do nothing: no click handling, word extents or smart
			/// indentation in this read-only view.
			/// </summary>
			public void OnLineTokenized(LineTokenizedEventArgs result) { }
			public void HandleClickWithModifiers(ClickModifiersArgs mods) { }
			public LexerLineInput CreateTokenizationRequestTemplate() { return null; }
			public SourceRange GetWordExtents(SourceCoordinates hoverCoordinates, WordExtentsOptions baseCharClass) => SourceRange.Invalid;
			public IndentationResult<IndentationEdit> HandleSmartIndentation(SourceCoordinates nextLineCoords, string nextLineText, DravidorDevTools.Editor.Interfaces.EditingParameters editingParams) => default(IndentationResult<IndentationEdit>);

			public SessionBackend()
			{
				_UserToken = new SessionTokenTypeWrapper(AIRelatedLineType.UserInput);
				_ModelToken = new SessionTokenTypeWrapper(AIRelatedLineType.ModelOutput);
				_ToolToken = new SessionTokenTypeWrapper(AIRelatedLineType.ToolCall);
				_ReasoningToken = new SessionTokenTypeWrapper(AIRelatedLineType.Reasoning);
				_ErrorToken = new SessionTokenTypeWrapper(AIRelatedLineType.Error);
			}
		}

		public partial class SessionModel : NotifyPropertyChangedImpl
		{
			public string Title { get; }
			public ITokenColors TokenColors { get; }
			public ObservableTree<SavedSessionNodeBase> Tree { get; }
			public EditorDocument5 SessionDocument { get; }

			readonly TextBuffer _RawDocument;
			readonly SessionBackend _Backend;
			SavedStepNode _ShownStep;

			public SessionModel(string title, SavedAISession session, ITokenColors colors)
			{
				// The tree exists even without steps. In that case SessionDocument and the backend
				// stay null, and no selection handler is attached.
				Tree = new ObservableTree<SavedSessionNodeBase>(true);
				Title = title;
				TokenColors = colors;

				if (session?.Steps == null)
					return;

				_RawDocument = new TextBuffer(null);
				SessionDocument = new EditorDocument5(null, _RawDocument, false, null, null);
				_Backend = new SessionBackend();
				SessionDocument.SetBackend(_Backend);

				// The handler is attached before nodes are added; DeferUpdates batches the
				// additions into one tree update.
				Tree.SelectionChanged += Tree_SelectionChanged;
				using (Tree.DeferUpdates(false))
				{
					for(int i=0; i<session.Steps.Length; i++)
						Tree.Nodes.Add(new SavedStepNode(i, session.Steps[i]));
				}
			}

			private void Tree_SelectionChanged(object sender, SelectionChangedArgs<SavedSessionNodeBase, ISelectionContext> e)
			{
				// An artifact selection resolves to its owning step, so both kinds of node show
				// the same text.
				var stepNode = Tree.GetSelectedItem() as SavedStepNode ?? (Tree.GetSelectedItem() as ArtifactNode)?.Step;
				// Text is reloaded only when the step changes; choosing another artifact of the
				// same step just moves the caret.
				if (stepNode != null && stepNode != _ShownStep)
				{
					_ShownStep = stepNode;
					_Backend.CurrentLines = stepNode.CombinedLines;
					// Joining with "\n" keeps buffer line i equal to CombinedLines[i], which the
					// artifact line indices and the lexer rely on.
					var text = String.Join("\n", _Backend.CurrentLines.ArraySelect(m => m.Text));
					_RawDocument.ApplyTextChanges(null, new[] { TextEdit.ReplaceWholeText(text, ReplaceMode.Right) });
					// The lexer reads CurrentLines and not the buffer, so colors must be
					// recomputed after the swap.
					SessionDocument.InvalidateDocumentColorization();
				}

				if (stepNode != null)
				{
					var artifact = Tree.GetSelectedItem() as ArtifactNode;
					// An artifact puts the caret on its first line; a step node puts it on the
					// last line.
					if (artifact != null)
						SessionDocument.GetCurrentSnapshot().SetCurrentCaretPosition(new SourceCoordinates(artifact.StartingLineIndex, 0));
					else if (_RawDocument.GetLineCount() > 0)
						SessionDocument.GetCurrentSnapshot().SetCurrentCaretPosition(new SourceCoordinates(_RawDocument.GetLineCount() - 1, 0));
				}
			}
		}

		static readonly Regex _SnippetNameRegex;

		static SavedAISessionViewer()
		{
			// Matches text such as "name":"Foo.cs" with no space around the colon and captures
			// Foo.cs as the snippet name.
			_SnippetNameRegex = new Regex(@"""name"":""(?<name>[^""]+)""", RegexOptions.Compiled);
		}
	}
}
