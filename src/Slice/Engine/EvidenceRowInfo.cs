/*
 * One evidence line with its number, text, focus and bookmark flags.
 */
namespace Slice.Engine;

public sealed record EvidenceRowInfo(int Line, string Text, bool Focused, bool Bookmarked);
