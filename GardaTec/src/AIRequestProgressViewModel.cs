/*
 * Declares the data and contracts around a chat model exchange: ChatExchange carries the messages
 * and the run summary, an IExchangeReader builds one from an IDocumentSource, and an
 * IExchangeReceiver, itself a disposable document source, is handed either an exchange through
 * Deliver or an exception through OnFailure. The other contracts turn tool call summaries into
 * statuses, accept batches of prompt references, expose search results that convert to references,
 * step through control steps and edit language filters.
 */
using System;
using ObroVex.Interfaces;
using ObroVex.Session;
using ObroVex.GUI.Models.Augmentations;
using Dravidor.Core.Trees.Presentable;
using DravidorDevTools.Debugging.Tracing.Annotations;
using DravidorDevTools.Documents;

/// <summary>
/// A plain struct; a default instance has null Messages and Summary.
/// </summary>
public struct ChatExchange
{
    public ChatMessageBase[] Messages;
    public ModelRunSummary Summary;
}

public interface IExchangeReceiver : IJsonSettingsLoader, IDocumentSource, IDisposable
{
    void OnFailure(Exception ex);
    void Deliver(ChatExchange exchange);
}

public interface IExchangeReader
{
    ChatExchange Read(IDocumentSource source);
}

internal interface IToolCallSummarizer
{
    DravidorDevTools.Tools.CallableTools.IToolCallStatus Summarize(AIToolCallSummary summary);
}

public interface IReferenceSink
{
    void AddReferences(PromptBasedReference[] references);
}

public interface ISearchResult2
{
    string Title { get; }
    bool IsBold { get; }
    string DisplayText { get; }
    string DetailText { get; }
    object Icon { get; }
    bool Matches(SymbolReferences references);
    PromptBasedReference ToReference();
}

public interface IControlStepper
{
    AIControlStepSummary GetControlStep();
    /// <summary>
    /// Callers are expected to stop requesting control steps once this returns true.
    /// </summary>
    bool IsDone();
}

public interface ILanguageFilterEditor : IPromptNode, IEditableTreeNode, ICheckableNode, ICopyableNode
{
    EditableSnippetScope CurrentScope { get; set; }
    LanguageOption[] LanguageFilters { get; }
    LanguageOption SelectedLanguageFilter { get; set; }
}
