//! Bookmarks, the evidence panel's rows, and exporting them to a file. Evidence is the set of
//! lines that match the current search and the bookmarked lines of the active document, each
//! shown with some lines of context around it.
use crate::document::{Document, Pos};
use crate::session::{bool_field, str_field, usize_field, State};
use serde_json::{json, Value};
use std::collections::BTreeSet;
use std::path::Path;

/// The most context lines shown or exported on each side of a collected line.
pub const MAX_CONTEXT: usize = 50;

/// ToggleBookmark: bookmarks the cursor's line, or removes its bookmark.
pub fn toggle_bookmark(state: &mut State) {
    let Some(doc) = state.doc_mut() else { return };
    let line = doc.cursor.line;
    if !doc.bookmarks.remove(&line) {
        doc.bookmarks.insert(line);
    }
}

/// BookmarkNav {forward}: the cursor goes to the start of the next (or previous) bookmarked line,
/// wrapping around the document, and into view.
pub fn bookmark_nav(state: &mut State, req: &Value) {
    let forward = bool_field(req, "forward");
    let Some(doc) = state.doc_mut() else { return };
    let here = doc.cursor.line;
    let marks = &doc.bookmarks;
    let target = if forward {
        marks.range(here + 1..).next().or_else(|| marks.iter().next())
    } else {
        marks.range(..here).next_back().or_else(|| marks.iter().next_back())
    };
    let Some(&line) = target else { return };
    let pos = doc.clamp(Pos::new(line, 0));
    doc.cursor = pos;
    doc.anchor = pos;
    doc.goal_column = None;
    doc.scroll_to_cursor();
}

/// The lines collected as evidence: the lines with a match and the bookmarked lines.
fn collected(state: &State, doc: &Document, matches: bool, bookmarks: bool) -> BTreeSet<usize> {
    let mut lines = BTreeSet::new();
    if matches {
        lines.extend(state.search.matches.iter().map(|m| m.line));
    }
    if bookmarks {
        lines.extend(doc.bookmarks.iter().copied());
    }
    lines.retain(|&l| l < doc.lines.len());
    lines
}

/// The groups of lines to show: each collected line with `context` lines on either side, groups
/// that overlap or touch merged, in line order.
fn groups(lines: &BTreeSet<usize>, context: usize, total: usize) -> Vec<(usize, usize)> {
    let mut out: Vec<(usize, usize)> = Vec::new();
    for &line in lines {
        let (start, end) = (line.saturating_sub(context), (line + context).min(total - 1));
        match out.last_mut() {
            Some(last) if start <= last.1 + 1 => last.1 = last.1.max(end),
            _ => out.push((start, end)),
        }
    }
    out
}

fn count(n: usize, one: &str, many: &str) -> String {
    format!("{n} {}", if n == 1 { one } else { many })
}

/// What the panel collected, such as "12 matches, 2 bookmarks", or why it is empty. Empty when
/// there is no search and no bookmark, so the shell shows its hint.
fn label(state: &State, doc: &Document) -> String {
    let search = &state.search;
    let marks = doc.bookmarks.len();
    let found = if search.query.is_empty() {
        None
    } else if let Some(error) = &search.error {
        Some(error.clone())
    } else if search.matches.is_empty() {
        Some(format!("No matches for \"{}\"", search.query))
    } else {
        Some(count(search.matches.len(), "match", "matches"))
    };
    match (found, marks) {
        (None, 0) => String::new(),
        (None, _) => count(marks, "bookmark", "bookmarks"),
        (Some(found), 0) if search.error.is_none() && search.matches.is_empty() => format!("{found} and no bookmarks"),
        (Some(found), 0) => found,
        (Some(found), _) => format!("{found}, {}", count(marks, "bookmark", "bookmarks")),
    }
}

/// The Investigation update while the panel is open and a document is active: the collected lines
/// with state.evidence_context lines around each, every line once, in order. `line` counts from
/// 0, as PlaceCursor does.
pub fn investigation(state: &State) -> Option<Value> {
    if !state.investigation_open {
        return None;
    }
    let doc = state.doc()?;
    let lines = collected(state, doc, true, true);
    let mut rows = Vec::new();
    for (start, end) in groups(&lines, state.evidence_context, doc.lines.len()) {
        for line in start..=end {
            rows.push(json!({
                "line": line,
                "text": doc.lines[line],
                "focused": line == doc.cursor.line,
                "bookmarked": doc.bookmarks.contains(&line),
            }));
        }
    }
    Some(json!({ "label": label(state, doc), "rows": rows }))
}

/// True while there are matches or bookmarks to export.
pub fn can_export(state: &State) -> bool {
    state.doc().map_or(false, |d| !d.bookmarks.is_empty() || !state.search.matches.is_empty())
}

/// ExportEvidence {target, include_matches, include_bookmarks, context}: writes the chosen lines
/// with their 1-based numbers and context into a new file, "--" between groups that do not touch.
/// Collected lines read "12: text", context lines "11- text". An existing non-empty file is left
/// alone.
pub fn export(state: &mut State, req: &Value) {
    let Some(target) = str_field(req, "target").map(Path::new) else { return };
    let Some(doc) = state.doc() else { return };
    let lines = collected(state, doc, bool_field(req, "include_matches"), bool_field(req, "include_bookmarks"));
    if lines.is_empty() {
        state.message = "No evidence to export".into();
        return;
    }
    if std::fs::metadata(target).map_or(false, |m| m.len() > 0) {
        state.message = format!("Did not export: {} already exists", target.display());
        return;
    }
    let context = usize_field(req, "context").min(MAX_CONTEXT);
    let groups = groups(&lines, context, doc.lines.len());
    let width = (groups.last().unwrap().1 + 1).to_string().len();
    let mut out = Vec::new();
    for (i, &(start, end)) in groups.iter().enumerate() {
        if i > 0 {
            out.push("--".to_string());
        }
        for line in start..=end {
            let mark = if lines.contains(&line) { ':' } else { '-' };
            out.push(format!("{:>width$}{mark} {}", line + 1, doc.lines[line]));
        }
    }
    let written = out.len() - (groups.len() - 1);
    let newline = if doc.crlf { "\r\n" } else { "\n" };
    let mut text = out.join(newline);
    text.push_str(newline);
    state.message = match std::fs::write(target, text) {
        Ok(()) => format!("Exported {} to {}", count(written, "line", "lines"), target.display()),
        Err(e) => format!("Could not export to {}: {}", target.display(), e),
    };
}
