/*
 * Describes a scoped AI editing request and produces copies of it whose file paths are remapped by
 * a caller-supplied translator. Only PrimaryFile and the scopes are translated. All other fields
 * are copied as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using ObroVex.Augmentations;
using DravidorDevTools.Parsing.SemanticOutline;

namespace ObroVex.Session
{
	public class ScopedAIEditingRequest : AIRequestBase
	{
		public string TemplateID;
		public string OriginalUserPrompt;
		public ObroVex.Engine.LanguageModelKey LanguageModel;
		public DravidorDevTools.Documents.DocumentPath PrimaryFile;
		public DravidorDevTools.Editor.Coordinates.SourceCoordinates CaretPosition;
		public ScopedAIEditingRequest.PromptWithTechniques ParsedPrompt;
		public string RefinementHint;
		public bool IsAutoStarted;
		public ScopedAIEditingRequest.RequestScopeSummary Scopes;
		public AIGuidelineSheet.AIGuidelineReference[] Guidelines;
		public PromptBasedReference[] References;
		public CodeMergingStrategy MergingStrategy;

		/// <summary>
		/// MemberwiseClone copies fields only, so arrays such as Guidelines and References stay
		/// shared with the original.
		/// </summary>
		protected ScopedAIEditingRequest ShallowClone()
		{
			return (ScopedAIEditingRequest)this.MemberwiseClone();
		}

		public ScopedAIEditingRequest WithPathTransformation(Func<DravidorDevTools.Documents.DocumentPath, DravidorDevTools.Documents.DocumentPath> translator)
		{
			ScopedAIEditingRequest scopedAIEditingRequest = this.ShallowClone();
			scopedAIEditingRequest.PrimaryFile = translator(this.PrimaryFile);
			// The summary is a struct, so the new value replaces the clone's copy without touching
			// this request's Scopes.
			scopedAIEditingRequest.Scopes = this.Scopes.WithPathTransformation(translator);
			return scopedAIEditingRequest;
		}

		public struct RequestScopeSummary
		{
			public PersistentScope PrimaryScope;
			public PersistentScope[] SecondaryScopes;

			/// <summary>
			/// Yields the primary scope first and then the secondaries, dropping any scope whose
			/// FilePath is not valid.
			/// </summary>
			public IEnumerable<PersistentScope> AllScopes
			{
				get
				{
					return this.SecondaryScopes.EnsureNotNull().PrependSlow(this.PrimaryScope).Where((PersistentScope a) => a.FilePath.IsValid);
				}
			}

			public RequestScopeSummary WithPathTransformation(Func<DravidorDevTools.Documents.DocumentPath, DravidorDevTools.Documents.DocumentPath> translator)
			{
				// Copying the struct keeps the original summary unchanged while the copy's fields
				// are reassigned.
				RequestScopeSummary requestScopeSummary = this;
				requestScopeSummary.PrimaryScope = this.PrimaryScope.WithPathTransformation(translator);
				// A null array stays null rather than becoming empty.
				requestScopeSummary.SecondaryScopes = this.SecondaryScopes?.ArraySelect((PersistentScope e) => e.WithPathTransformation(translator));
				return requestScopeSummary;
			}
		}

		public struct PromptWithTechniques
		{
			public string Text;
			public AITechniqueSheet.AITechniqueReference[] ReferencedTechniques;
		}
	}
}
