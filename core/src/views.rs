//! The Tabs, Status and Viewport updates, with the field names that ViewParser.cs reads.
use crate::document::Pos;
use crate::session::State;
use crate::{evidence, highlight, search};
use serde_json::{json, Value};

pub fn tabs(state: &State) -> Value {
    let tabs: Vec<Value> = state
        .docs
        .iter()
        .enumerate()
        .map(|(i, d)| {
            json!({
                "label": d.label,
                "path": d.path.as_ref().map(|p| p.display().to_string()).unwrap_or_default(),
                "modified": d.modified(),
                "active": i == state.active,
            })
        })
        .collect();
    Value::Array(tabs)
}

pub fn status(state: &State) -> Value {
    let doc = state.doc();
    let total_lines = doc.map_or(0, |d| d.lines.len());
    json!({
        "file": doc.and_then(|d| d.path.as_ref()).map(|p| p.display().to_string()).unwrap_or_default(),
        "size": doc.map(|d| human_size(d.size())).unwrap_or_default(),
        "status": state.message,
        "lines_label": group_digits(total_lines),
        "fraction": doc.and_then(|d| d.loading).unwrap_or(if doc.is_some() { 1.0 } else { 0.0 }),
        "indexing": doc.map_or(false, |d| d.loading.is_some()),
        "modified": doc.map_or(false, |d| d.modified()),
        "any_modified": state.docs.iter().any(|d| d.modified()),
        "has_path": doc.map_or(false, |d| d.path.is_some()),
        "total_lines": total_lines,
        "search_status": search::status(state),
        "active_language": doc.map(|d| highlight::LANGUAGES[d.language].name).unwrap_or(""),
        "following": doc.map_or(false, |d| d.follow.is_some()),
        "bookmark_count": doc.map_or(0, |d| d.bookmarks.len()),
        "current_bookmarked": doc.map_or(false, |d| d.bookmarks.contains(&d.cursor.line)),
        "investigation_open": state.investigation_open,
        "evidence_context": state.evidence_context,
        "can_export_evidence": evidence::can_export(state),
    })
}

/// The rows from first_line with their selection (scalar indices; an end past the text means the
/// line break is selected) and highlighted runs, the cursor, and the matches in view.
pub fn viewport(state: &State) -> Value {
    let Some(doc) = state.doc() else {
        return json!({ "first_line": 0, "rows": [], "cursor_line": 0, "cursor_column": 0, "longest_line": 0, "matches": [] });
    };
    let end = (doc.first_line + doc.rows).min(doc.lines.len());
    let selection = doc.selection();
    let rows: Vec<Value> = (doc.first_line..end)
        .map(|line| {
            let text = &doc.lines[line];
            let (start, stop) = match selection {
                Some((s, e)) if s.line <= line && line <= e.line => (
                    if s.line == line { s.column } else { 0 },
                    if e.line == line { e.column } else { text.chars().count() + 1 },
                ),
                _ => (0, 0),
            };
            let runs: Vec<Value> = highlight::runs(doc.language, text).into_iter().map(|(t, style)| json!([t, style])).collect();
            json!({ "text": text, "selection": [start, stop], "runs": runs })
        })
        .collect();
    let Pos { line, column } = doc.cursor;
    json!({
        "first_line": doc.first_line,
        "rows": rows,
        "cursor_line": line,
        "cursor_column": column,
        "longest_line": doc.longest_line(),
        "matches": search::viewport_matches(state),
    })
}

/// A short human figure for a byte count: "512 B", "12.4 KB", "3.0 MB".
pub fn human_size(bytes: u64) -> String {
    const UNITS: [&str; 4] = ["KB", "MB", "GB", "TB"];
    if bytes < 1024 {
        return format!("{bytes} B");
    }
    let mut value = bytes as f64 / 1024.0;
    let mut unit = 0;
    while value >= 1024.0 && unit < UNITS.len() - 1 {
        value /= 1024.0;
        unit += 1;
    }
    format!("{value:.1} {}", UNITS[unit])
}

/// A count with group separators: 1234567 gives "1,234,567".
pub fn group_digits(n: usize) -> String {
    let digits = n.to_string();
    let mut out = String::new();
    for (i, c) in digits.chars().enumerate() {
        if i > 0 && (digits.len() - i) % 3 == 0 {
            out.push(',');
        }
        out.push(c);
    }
    out
}
