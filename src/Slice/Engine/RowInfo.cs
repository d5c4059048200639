/*
 * One visible line: its text, selection bounds and styled runs.
 */
namespace Slice.Engine {
	public readonly record struct Run(string Text, int Style);

	public sealed record RowInfo(string Text, int SelectionStart, int SelectionEnd, Run[] Runs);
}
