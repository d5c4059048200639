/*
 * Visible rows from FirstLine with cursor, LongestLine and search hits; Empty starts at zero with
 * no rows.
 */
using System;

namespace Slice.Engine;

public sealed record ViewportInfo(int FirstLine, RowInfo[] Rows, int CursorLine, int CursorColumn, int LongestLine, MatchInfo[] Matches) {
	public static readonly ViewportInfo Empty = new(0, Array.Empty<RowInfo>(), 0, 0, 0, Array.Empty<MatchInfo>());
}
