/*
 * Describes an XML-serializable prompt template: a list of parts that each write lines into the
 * shared PromptBuilder of an EditPromptContext, plus options for timeline, postprocessing, merging
 * and preprocessing. ComputeInitialPrompt runs InitialTemplate's parts in order and returns the
 * accumulated text, so the order of parts in the template is the order of sections in the prompt.
 * The XmlInclude attributes list the concrete subclasses XmlSerializer may read for each abstract
 * base, so a new subclass needs its own entry there.
 */
using System.Linq;
using System.Xml.Serialization;
using Dravidor.Core.Tools;
using static ObroVex.Augmentations.AIGuidelineSheet;
using static ObroVex.Augmentations.AITechniqueSheet;
using ObroVex.Session;
using DravidorDevTools.Parsing.SemanticOutline;

namespace ObroVex.Templates
{
	public class AdvancedPromptTemplate
	{
		public string Name;
		public int Order;
		public string DisplayName;
		public string BasedOn;
		public PromptTemplate InitialTemplate;
		public AISessionTimelineType Timeline;
		public PostprocessingRequest Postprocessor;
		public bool AlwaysShowInList;
		public CodeMergingStrategy MergingStrategy;
		public string NextTemplate;
		public PreprocessingLayer[] PreprocessingLayers;
		public bool AllowEditingAllSnippets;
		public bool PreciseEditOnly;
		public string[] AllowedToolSets;
		/// <summary>
		/// Defaults to the Editing session kind.
		/// </summary>
		public SavedAISession.SavedAISessionKind AppliesTo = SavedAISession.SavedAISessionKind.Editing;

		internal string ComputeInitialPrompt(EditPromptContext context)
		{
			// Parts append to the context's builder, which is never cleared here, so the result
			// also contains any lines already in it.
			foreach (var part in InitialTemplate.Parts)
				part.Output(context);
			return context.Builder.ToText();
		}

		public class PromptTemplate
		{
			public Part[] Parts;
		}

		[XmlInclude(typeof(FixedText))]
		[XmlInclude(typeof(PrimarySnippet))]
		[XmlInclude(typeof(AuxiliarySnippets))]
		[XmlInclude(typeof(UserPrompt))]
		[XmlInclude(typeof(GuidelinesBlock))]
		[XmlInclude(typeof(TechniquesBlock))]
		[XmlInclude(typeof(LocationReference))]
		[XmlInclude(typeof(EditingPlan))]
		[XmlInclude(typeof(MergingInstructions))]
		[XmlInclude(typeof(IncludeChunk))]
		public abstract class Part
		{
			internal abstract void Output(EditPromptContext context);

			public class FixedText : Part
			{
				public string[] Lines;

				internal override void Output(EditPromptContext context)
				{
					foreach (var line in Lines.EnsureNotNull())
						context.Builder.AddLine(line);
				}
			}

			public class PrimarySnippet : Part
			{
				public string[] Header;

				internal override void Output(EditPromptContext context)
				{
					// With Warning placement the code is not inlined here; a placeholder line
					// stands in for it, and AuxiliarySnippets writes nothing.
					if (context.Placement == MessageSeverity2.Warning)
					{
						context.Builder.AddLine("(code moved to the end of the last message)");
						return;
					}

					if (context.Snippets.Length == 0)
						return;

					foreach (var line in Header.EnsureNotNull())
						context.Builder.AddLine(line);

					// The first snippet is the primary one; AuxiliarySnippets skips it.
					context.Builder.AppendSnippet(context.Snippets[0], context.Placement);
				}
			}

			public class MergingInstructions : Part
			{
				public string[] Header;

				internal override void Output(EditPromptContext context)
				{
					// Without a merging strategy the whole part is skipped, header included.
					if (context.MergingStrategy == null)
						return;

					foreach (var line in Header.EnsureNotNull())
						context.Builder.AddLine(line);

					foreach (var line in context.MergingStrategy.Instructions ?? new string[0])
						context.Builder.AddLine(line);
				}
			}

			public class AuxiliarySnippets : Part
			{
				public string[] Header;
				public AuxiliarySnippetFilter Filter = AuxiliarySnippetFilter.All;

				internal override void Output(EditPromptContext context)
				{
					if (context.Placement == MessageSeverity2.Warning)
						return;

					var snippets = context.Snippets.Skip(1).Where(MatchesSnippet).ToArray();
					if (snippets.Length == 0)
						return;

					foreach (var line in Header.EnsureNotNull())
						context.Builder.AddLine(line);

					foreach (var snippet in snippets)
						context.Builder.AppendSnippet(snippet, context.Placement);
				}

				bool MatchesSnippet(CodeEdit snippet)
				{
					if (Filter == AuxiliarySnippetFilter.All)
						return true;

					// A snippet without a Source counts as writable; the Writable filter keeps
					// writable snippets, and any other non-All filter keeps only read-only ones.
					return (snippet.Source?.IsWritable ?? true) == (Filter == AuxiliarySnippetFilter.Writable);
				}
			}

			public class LocationReference : Part
			{
				public string[] Lines;

				internal override void Output(EditPromptContext context)
				{
					string primaryEntity = context.Request.Scopes.PrimaryScope.Node.PrimaryName;
					// With no primary name the part writes nothing; otherwise every
					// "$$PRIMARYENTITY$$" in each line is replaced by that name.
					if (primaryEntity == null)
						return;

					foreach (var line in Lines.EnsureNotNull())
						context.Builder.AddLine(line.Replace("$$PRIMARYENTITY$$", primaryEntity));
				}
			}

			public class UserPrompt : Part
			{
				public PromptKind Kind;
				public string[] Header;
				public string[] Footer;

				internal override void Output(EditPromptContext context)
				{
					// Refinement uses the request's refinement hint; any other kind uses the user
					// prompt text.
					string prompt = Kind == PromptKind.Refinement ? context.Request.RefinementHint : context.UserPromptText;

					foreach (var line in Header.EnsureNotNull())
						context.Builder.AddLine(line);

					// Splitting on '\n' and trimming '\r' turns CRLF text into clean lines; a null
					// prompt yields one empty line.
					foreach (var line in (prompt ?? "").Split('\n'))
						context.Builder.AddLine(line.TrimEnd('\r'));

					foreach (var line in Footer.EnsureNotNull())
						context.Builder.AddLine(line);
				}
			}

			public class EditingPlan : Part
			{
				public string[] Header;
				public string[] Footer;
				public string[] NoPlanText;

				internal override void Output(EditPromptContext context)
				{
					// When there is no plan, only NoPlanText is written and the header and footer
					// are skipped.
					if (context.PlanLines.IsNullOrEmpty())
					{
						foreach (var line in NoPlanText ?? new string[0])
							context.Builder.AddLine(line.TrimEnd('\r'));
						return;
					}

					foreach (var line in Header.EnsureNotNull())
						context.Builder.AddLine(line);

					foreach (var line in context.PlanLines)
						context.Builder.AddLine(line.TrimEnd('\r'));

					foreach (var line in Footer.EnsureNotNull())
						context.Builder.AddLine(line);
				}
			}

			public class GuidelinesBlock : Part
			{
				public string[] Header;
				public string[] Footer;
				public string PrimaryLinePrefix;
				public string SecondaryLineTemplate;

				internal override void Output(EditPromptContext context)
				{
					// No guidelines means no header or footer either.
					if (context.Request.Guidelines.IsNullOrEmpty())
						return;

					foreach (var line in Header.EnsureNotNull())
						context.Builder.AddLine(line);

					foreach (AIGuidelineReference guideline in context.Request.Guidelines)
					{
						context.Builder.AddLine(PrimaryLinePrefix + guideline.Body.PrimaryText);
						if (!string.IsNullOrEmpty(guideline.Body.Details))
						{
							// Each line of the guideline's details is written through the
							// template, with "$(Line)" replaced by that line.
							foreach (var line in guideline.Body.Details.Split('\n'))
								context.Builder.AddLine(SecondaryLineTemplate.Replace("$(Line)", line));
						}
					}

					foreach (var line in Footer.EnsureNotNull())
						context.Builder.AddLine(line);
				}
			}

			public class TechniquesBlock : Part
			{
				public string[] Header;
				public string[] Footer;
				public string HeaderFormat;
				public string LineTemplate;

				internal override void Output(EditPromptContext context)
				{
					if (context.Request.ParsedPrompt.ReferencedTechniques.IsNullOrEmpty())
						return;

					foreach (var line in Header.EnsureNotNull())
						context.Builder.AddLine(line);

					foreach (AITechniqueReference technique in context.Request.ParsedPrompt.ReferencedTechniques)
					{
						// A technique with empty text is skipped entirely, title included.
						if (!string.IsNullOrEmpty(technique.Body.Text))
						{
							// "$(Title)" in HeaderFormat becomes the technique's name.
							context.Builder.AddLine(HeaderFormat.Replace("$(Title)", technique.Name));
							foreach (var line in technique.Body.Text.Split('\n'))
								context.Builder.AddLine(LineTemplate.Replace("$(Line)", line));
						}
					}

					foreach (var line in Footer.EnsureNotNull())
						context.Builder.AddLine(line);
				}
			}

			public class IncludeChunk : Part
			{
				public string Name;

				internal override void Output(EditPromptContext context)
				{
					// A missing template directory, name or file contributes no lines.
					foreach (var line in context.ReadIncludedLines(Name) ?? new string[0])
						context.Builder.AddLine(line);
				}
			}

			public enum PromptKind
			{
				Primary = 0,
				Refinement = 1,
			}
		}

		[XmlInclude(typeof(PullContext))]
		[XmlInclude(typeof(ExpandInstructions))]
		[XmlInclude(typeof(ForcedRaw))]
		[XmlInclude(typeof(AnalyzeEditImpact))]
		[XmlInclude(typeof(StructuredReport))]
		public abstract class PostprocessingRequest
		{
			/// <summary>
			/// These subclasses carry no behavior here; only ExpandInstructions holds fields.
			/// </summary>
			public class PullContext : PostprocessingRequest
			{
			}

			public class ExpandInstructions : PostprocessingRequest
			{
				public string BeginLine;
				public string EndLine;
				public string NumberPrefix;
				public string TitlePrefix;
				public string MostLikelyOptionNumber;
			}

			public class ForcedRaw : PostprocessingRequest
			{
			}

			public class AnalyzeEditImpact : PostprocessingRequest
			{
			}

			public class StructuredReport : PostprocessingRequest
			{
			}
		}
	}

	public class EditMergingStrategy
	{
		public string Name;
		/// <summary>
		/// These lines are written into the prompt by the MergingInstructions part, after its
		/// header.
		/// </summary>
		public string[] Instructions;
	}

	[XmlInclude(typeof(AttachActionableErrors))]
	public abstract class PreprocessingLayer
	{
		public class AttachActionableErrors : PreprocessingLayer
		{
			public DravidorCore.SerializableRegex ErrorFixTag;
		}
	}
}
