/*
 * Immutable description of a labelled, styled command with optional confirmation text.
 */
namespace SimOs.Core.Content.Markdown;

public sealed record MarkdownAction(
    string Label,
    string CommandName,
    MarkdownActionStyle Style,
    string? ConfirmationMessage = null);
