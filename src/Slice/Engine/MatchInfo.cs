/*
 * One search hit: a row plus its start and end positions.
 */
namespace Slice.Engine;

public readonly record struct MatchInfo(int Row, int Start, int End);
