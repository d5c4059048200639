/*
 * Snapshot of the folder tree; Empty stands for no folder open.
 */
using System;

namespace Slice.Engine;

public sealed record TreeInfo(FileRowInfo[] Rows, string FolderName, string FolderPath, bool FolderOpen) {
	public static readonly TreeInfo Empty = new(Array.Empty<FileRowInfo>(), "", "", false);
}
