/*
 * Groups evidence rows under one label for a single investigation.
 */
namespace Slice.Engine;

public sealed record InvestigationInfo(string Label, EvidenceRowInfo[] Rows);
