//! The folder sidebar: SetFolder opens a folder as a flat list of rows, ActivateTreeRow expands
//! or collapses a folder row or opens a file row, and the Tree update shows them (job 15).
use crate::session::State;
use serde_json::{json, Value};
use std::path::{Path, PathBuf};

/// The open folder and its visible rows, in display order.
#[derive(Default)]
pub struct Tree {
    /// The open folder's absolute path; None while no folder is open.
    folder: Option<PathBuf>,
    rows: Vec<Row>,
}

/// One visible entry: a folder's rows are followed by its entries' rows while it is expanded.
struct Row {
    /// Absolute, built by joining onto the folder's absolute path, so it compares equal to the
    /// path that `State::open` gives the document.
    path: PathBuf,
    name: String,
    depth: usize,
    is_dir: bool,
    expanded: bool,
    enabled: bool,
}

/// Opens a folder (replacing any open one), or closes it for None. A folder that cannot be
/// listed leaves the tree as it was and says why in the status text.
pub fn set_folder(state: &mut State, path: Option<&str>) {
    let Some(path) = path else {
        state.tree = Tree::default();
        return;
    };
    let folder = std::path::absolute(path).unwrap_or_else(|_| PathBuf::from(path));
    match entries(&folder, 0) {
        Ok(rows) => state.tree = Tree { folder: Some(folder), rows },
        Err(e) => state.message = format!("Could not open folder {}: {}", folder.display(), e),
    }
}

/// A click on a row: a folder expands or collapses, a file opens (or its tab is activated).
/// Disabled rows and indices past the end do nothing.
pub fn activate_row(state: &mut State, index: usize) {
    let Some(row) = state.tree.rows.get(index).filter(|r| r.enabled) else { return };
    if !row.is_dir {
        let path = row.path.clone();
        return state.open(&path);
    }
    let rows = &mut state.tree.rows;
    if rows[index].expanded {
        let depth = rows[index].depth;
        let end = rows[index + 1..].iter().position(|r| r.depth <= depth).map_or(rows.len(), |n| index + 1 + n);
        rows.drain(index + 1..end);
        rows[index].expanded = false;
        return;
    }
    match entries(&rows[index].path, rows[index].depth + 1) {
        Ok(children) => {
            rows.splice(index + 1..index + 1, children);
            rows[index].expanded = true;
        }
        // It was readable when listed but is not any more.
        Err(_) => rows[index].enabled = false,
    }
}

/// The Tree update; `selected` is worked out here from the active document, so the update
/// changes (and is sent again) when the active tab does.
pub fn json(state: &State) -> Value {
    let tree = &state.tree;
    let Some(folder) = &tree.folder else {
        return json!({ "rows": [], "folder_name": "", "folder_path": "", "folder_open": false });
    };
    let active = state.doc().and_then(|d| d.path.as_deref());
    let rows: Vec<Value> = tree
        .rows
        .iter()
        .map(|r| {
            json!({
                "name": r.name,
                "depth": r.depth,
                "is_dir": r.is_dir,
                "expanded": r.expanded,
                "selected": !r.is_dir && active == Some(r.path.as_path()),
                "enabled": r.enabled,
            })
        })
        .collect();
    // A root such as "/" or "C:\" has no name of its own, so it shows its path.
    let name = folder.file_name().map_or_else(|| folder.display().to_string(), |n| n.to_string_lossy().into_owned());
    json!({
        "rows": rows,
        "folder_name": name,
        "folder_path": folder.display().to_string(),
        "folder_open": true,
    })
}

/// A folder's entries as rows at `depth`: folders first, then files, each group by name
/// ignoring case.
fn entries(dir: &Path, depth: usize) -> std::io::Result<Vec<Row>> {
    let mut rows = Vec::new();
    for entry in std::fs::read_dir(dir)? {
        let entry = entry?;
        let path = dir.join(entry.file_name());
        // metadata follows symlinks, so a link shows as what it points to; a dangling one fails
        // and shows as a disabled file.
        let (is_dir, enabled) = match std::fs::metadata(&path) {
            Ok(meta) if meta.is_dir() => (true, std::fs::read_dir(&path).is_ok()),
            // Only regular files are opened to test them: opening a pipe could block, and Open
            // refuses anything that is not a file anyway.
            Ok(meta) => (false, meta.is_file() && std::fs::File::open(&path).is_ok()),
            Err(_) => (false, false),
        };
        let name = entry.file_name().to_string_lossy().into_owned();
        rows.push(Row { path, name, depth, is_dir, expanded: false, enabled });
    }
    // The exact name breaks ties between names that differ only in case, so the order is fixed.
    rows.sort_by_cached_key(|r| (!r.is_dir, r.name.to_lowercase(), r.name.clone()));
    Ok(rows)
}
