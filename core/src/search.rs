//! Find and replace all: Search, SearchNav, CloseSearch and ReplaceAll on the active document.
//! Matches are found line by line (the find box holds one line), as plain text or a regular
//! expression, and kept in document order with scalar columns.
use crate::document::Pos;
use crate::session::{bool_field, str_field, State};
use crate::views::group_digits;
use regex::Regex;
use serde_json::Value;

/// One match: its line and scalar start and end.
#[derive(Clone, Copy, Debug, PartialEq, Eq)]
pub struct Match {
    pub line: usize,
    pub start: usize,
    pub end: usize,
}

/// The find bar's query and the active document's matches.
#[derive(Default)]
pub struct Search {
    pub query: String,
    pub case_sensitive: bool,
    pub regex: bool,
    /// The pattern's error for an invalid regex.
    pub error: Option<String>,
    pub matches: Vec<Match>,
    /// The query compiled once, so that refreshing after each edit does not compile it again.
    compiled: Option<Regex>,
}

/// Compiles a query: a plain one is escaped, and (?i) makes it ignore case. The error is
/// shortened to its last line, which says what is wrong, for the status bar.
fn compile(query: &str, case_sensitive: bool, regex: bool) -> Result<Regex, String> {
    let pattern = if regex { query.to_string() } else { regex::escape(query) };
    let pattern = if case_sensitive { pattern } else { format!("(?i){pattern}") };
    Regex::new(&pattern).map_err(|e| {
        let text = e.to_string();
        let last = text.lines().last().unwrap_or("").trim();
        format!("Invalid pattern: {}", last.strip_prefix("error: ").unwrap_or(last))
    })
}

/// `Search {query, case_sensitive, regex}`: a new query and toggles; an empty query clears.
pub fn search(state: &mut State, req: &Value) {
    let s = &mut state.search;
    s.query = str_field(req, "query").unwrap_or("").to_string();
    s.case_sensitive = bool_field(req, "case_sensitive");
    s.regex = bool_field(req, "regex");
    s.error = None;
    s.compiled = None;
    if !s.query.is_empty() {
        match compile(&s.query, s.case_sensitive, s.regex) {
            Ok(re) => s.compiled = Some(re),
            Err(e) => s.error = Some(e),
        }
    }
    refresh(state);
}

/// `SearchNav {forward}`: selects the next match after the selection (or cursor), or the one
/// before it, wrapping at the ends, and scrolls it into view.
pub fn nav(state: &mut State, req: &Value) {
    let forward = bool_field(req, "forward");
    let Some(doc) = state.docs.get_mut(state.active) else { return };
    let matches = &state.search.matches;
    if matches.is_empty() {
        return;
    }
    let (from, to) = doc.selection().unwrap_or((doc.cursor, doc.cursor));
    let at = |m: &Match| Pos::new(m.line, m.start);
    let index = if forward {
        let i = matches.partition_point(|m| at(m) < to);
        if i == matches.len() { 0 } else { i }
    } else {
        match matches.partition_point(|m| at(m) < from) {
            0 => matches.len() - 1,
            i => i - 1,
        }
    };
    let m = matches[index];
    doc.anchor = Pos::new(m.line, m.start);
    doc.cursor = Pos::new(m.line, m.end);
    doc.goal_column = None;
    doc.scroll_to_cursor();
}

/// `CloseSearch`: forgets the query, its matches and its status.
pub fn close(state: &mut State) {
    state.search = Search::default();
}

/// `ReplaceAll {query, replacement}` with the toggles of the last Search: every match in the
/// active document is replaced as one undoable step. A document with a path is written to its
/// file at once; an untitled one is left modified.
pub fn replace_all(state: &mut State, req: &Value) {
    let query = str_field(req, "query").unwrap_or("");
    let replacement = str_field(req, "replacement").unwrap_or("");
    if query.is_empty() || state.doc().is_none_or(|d| d.loading.is_some()) {
        return;
    }
    let (case_sensitive, regex) = (state.search.case_sensitive, state.search.regex);
    let re = match compile(query, case_sensitive, regex) {
        Ok(re) => re,
        Err(e) => return state.message = e,
    };
    let doc = &state.docs[state.active];
    let mut count = 0;
    let mut lines = Vec::with_capacity(doc.lines.len());
    for line in &doc.lines {
        let mut out = String::new();
        let mut last = 0;
        for caps in re.captures_iter(line) {
            let whole = caps.get(0).unwrap();
            // Empty matches are never shown, so they are not replaced either.
            if whole.start() == whole.end() {
                continue;
            }
            out.push_str(&line[last..whole.start()]);
            if regex {
                caps.expand(replacement, &mut out);
            } else {
                out.push_str(replacement);
            }
            last = whole.end();
            count += 1;
        }
        out.push_str(&line[last..]);
        lines.push(out);
    }
    if count == 0 {
        return state.message = "No matches to replace".into();
    }
    let version = state.next_id();
    let doc = &mut state.docs[state.active];
    let cursor = doc.cursor;
    let end = doc.end();
    doc.edit_range(Pos::new(0, 0), end, &lines.join("\n"), version);
    // Stay near where the user was rather than jumping to the end of the text.
    doc.cursor = doc.clamp(cursor);
    doc.anchor = doc.cursor;
    doc.scroll_to_cursor();
    let replaced = format!("Replaced {} {}", group_digits(count), if count == 1 { "match" } else { "matches" });
    state.message = match doc.path.clone() {
        Some(path) => match doc.write(&path) {
            Ok(()) => {
                doc.saved_version = doc.version;
                replaced
            }
            Err(e) => format!("{replaced}; could not save {}: {}", path.display(), e),
        },
        None => replaced,
    };
}

/// Finds the query again in the active document after its text or the active tab changed.
pub fn refresh(state: &mut State) {
    state.search.matches.clear();
    let (Some(re), Some(doc)) = (&state.search.compiled, state.docs.get(state.active)) else { return };
    let matches = &mut state.search.matches;
    for (index, line) in doc.lines.iter().enumerate() {
        let ascii = line.is_ascii();
        // Scalar columns are counted forward from the previous match, so a line is walked once.
        let (mut byte, mut column) = (0, 0);
        for m in re.find_iter(line) {
            if m.start() == m.end() {
                continue;
            }
            let (start, end) = if ascii {
                (m.start(), m.end())
            } else {
                column += line[byte..m.start()].chars().count();
                let start = column;
                column += m.as_str().chars().count();
                byte = m.end();
                (start, column)
            };
            matches.push(Match { line: index, start, end });
        }
    }
}

/// "3 of 12", "12 matches", "No matches", the regex error, or "" without a query.
pub fn status(state: &State) -> String {
    let s = &state.search;
    if let Some(error) = &s.error {
        return error.clone();
    }
    let Some(doc) = state.doc().filter(|_| !s.query.is_empty()) else { return String::new() };
    let total = s.matches.len();
    if total == 0 {
        return "No matches".into();
    }
    if let Some((from, to)) = doc.selection().filter(|(a, b)| a.line == b.line) {
        let found = s.matches.binary_search_by(|m| Pos::new(m.line, m.start).cmp(&from));
        if let Some(i) = found.ok().filter(|&i| s.matches[i].end == to.column) {
            return format!("{} of {}", group_digits(i + 1), group_digits(total));
        }
    }
    if total == 1 { "1 match".into() } else { format!("{} matches", group_digits(total)) }
}

/// The matches in view as [row from first_line, start, end].
pub fn viewport_matches(state: &State) -> Vec<[usize; 3]> {
    let Some(doc) = state.doc() else { return Vec::new() };
    let matches = &state.search.matches;
    let first = matches.partition_point(|m| m.line < doc.first_line);
    matches[first..]
        .iter()
        .take_while(|m| m.line < doc.first_line + doc.rows)
        .map(|m| [m.line - doc.first_line, m.start, m.end])
        .collect()
}
