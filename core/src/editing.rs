//! Editing requests: Text, Paste, Command, PlaceCursor and Chord. They act on the active
//! document; a document that is still loading may be moved in but not changed. After each one
//! the view follows the cursor.
use crate::document::{Document, Pos};
use crate::session::{bool_field, str_field, usize_field, State, COPY_TEXT};
use serde_json::{json, Value};

/// Text and Paste: typing, Enter ("\n"), Tab ("    ") or the clipboard's text (CRLF already
/// turned to LF by the shell) inserted at the cursor as one undoable step, replacing the selection.
pub fn text(state: &mut State, req: &Value) {
    let text = str_field(req, "text").unwrap_or("");
    let version = state.next_id();
    let Some(doc) = state.editable() else { return };
    // An empty text would only add an empty undo step, unless it replaces a selection.
    if !text.is_empty() || doc.selection().is_some() {
        doc.edit(text, version);
    }
    doc.scroll_to_cursor();
}

/// Command: a cursor movement (extending the selection with shift, dropping it without), or
/// backspace and delete.
pub fn command(state: &mut State, req: &Value) {
    let name = str_field(req, "name").unwrap_or("");
    if name == "backspace" || name == "delete" {
        let version = state.next_id();
        if let Some(doc) = state.editable() {
            erase(doc, name == "delete", version);
            doc.scroll_to_cursor();
        }
        return;
    }
    let shift = bool_field(req, "shift");
    let Some(doc) = state.doc_mut() else { return };
    let cursor = doc.cursor;
    let rows = doc.rows.max(1);
    let target = match name {
        "left" => before(doc, cursor),
        "right" => after(doc, cursor),
        "home" => Pos::new(cursor.line, 0),
        "end" => Pos::new(cursor.line, doc.line_len(cursor.line)),
        "up" => vertical(doc, cursor.line.saturating_sub(1)),
        "down" => vertical(doc, cursor.line + 1),
        "page-up" => vertical(doc, cursor.line.saturating_sub(rows)),
        "page-down" => vertical(doc, cursor.line + rows),
        _ => return,
    };
    if name.starts_with("page-") {
        // The view pages with the cursor, so the cursor keeps its place on the screen.
        let last = doc.lines.len() - 1;
        doc.first_line = if target.line < cursor.line {
            doc.first_line.saturating_sub(cursor.line - target.line)
        } else {
            (doc.first_line + target.line - cursor.line).min(last)
        };
    }
    if !matches!(name, "up" | "down" | "page-up" | "page-down") {
        doc.goal_column = None;
    }
    doc.cursor = target;
    if !shift {
        doc.anchor = target;
    }
    doc.scroll_to_cursor();
}

/// The position one scalar before `pos`, the end of the previous line at a line's start.
fn before(doc: &Document, pos: Pos) -> Pos {
    match (pos.line, pos.column) {
        (0, 0) => pos,
        (line, 0) => Pos::new(line - 1, doc.line_len(line - 1)),
        (line, column) => Pos::new(line, column - 1),
    }
}

/// The position one scalar after `pos`, the start of the next line at a line's end.
fn after(doc: &Document, pos: Pos) -> Pos {
    if pos.column < doc.line_len(pos.line) {
        Pos::new(pos.line, pos.column + 1)
    } else if pos.line + 1 < doc.lines.len() {
        Pos::new(pos.line + 1, 0)
    } else {
        pos
    }
}

/// The cursor moved to `line` (clamped), keeping the goal column where the line allows.
fn vertical(doc: &mut Document, line: usize) -> Pos {
    let goal = *doc.goal_column.get_or_insert(doc.cursor.column);
    doc.clamp(Pos::new(line, goal))
}

/// Backspace and delete: removes the selection, or the scalar before (after) the cursor, which
/// joins two lines at a line's start (end).
fn erase(doc: &mut Document, forward: bool, version: u64) {
    let (start, end) = match doc.selection() {
        Some(range) => range,
        None if forward => (doc.cursor, after(doc, doc.cursor)),
        None => (before(doc, doc.cursor), doc.cursor),
    };
    if start != end {
        doc.edit_range(start, end, "", version);
    }
}

/// PlaceCursor: a click (or an evidence row) puts the cursor there; extend (shift-click, drag)
/// keeps the anchor so the selection runs from it.
pub fn place_cursor(state: &mut State, req: &Value) {
    let extend = bool_field(req, "extend");
    let Some(doc) = state.doc_mut() else { return };
    let pos = doc.clamp(Pos::new(usize_field(req, "line"), usize_field(req, "column")));
    doc.cursor = pos;
    if !extend {
        doc.anchor = pos;
    }
    doc.goal_column = None;
    doc.scroll_to_cursor();
}

/// Chord: copy and cut (both answer CopyText with the selected text), select-all, undo, redo.
pub fn chord(state: &mut State, req: &Value) {
    let name = str_field(req, "name").unwrap_or("");
    let version = state.next_id();
    let Some(doc) = state.doc_mut() else { return };
    match name {
        "copy" | "cut" => {
            let Some((start, end)) = doc.selection() else { return };
            let text = doc.slice(start, end);
            state.event(COPY_TEXT, json!({ "text": text }));
            if name == "cut" {
                if let Some(doc) = state.editable() {
                    doc.edit_range(start, end, "", version);
                }
            }
        }
        "select-all" => {
            doc.anchor = Pos::default();
            doc.cursor = doc.end();
            doc.goal_column = None;
        }
        "undo" | "redo" => {
            if let Some(doc) = state.editable() {
                let _ = if name == "undo" { doc.undo() } else { doc.redo() };
                doc.goal_column = None;
            }
        }
        _ => return,
    }
    if let Some(doc) = state.doc_mut() {
        doc.scroll_to_cursor();
    }
}
