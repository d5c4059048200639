//! Find and replace all: Search, SearchNav, CloseSearch and ReplaceAll on the active document.
use crate::session::State;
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
}

pub fn search(_state: &mut State, _req: &Value) {}

pub fn nav(_state: &mut State, _req: &Value) {}

pub fn close(_state: &mut State) {}

pub fn replace_all(_state: &mut State, _req: &Value) {}

/// Finds the query again in the active document after its text or the active tab changed.
pub fn refresh(_state: &mut State) {}

/// "3 of 12", "12 matches", "No matches", the regex error, or "" without a query.
pub fn status(_state: &State) -> String {
    String::new()
}

/// The matches in view as [row from first_line, start, end].
pub fn viewport_matches(_state: &State) -> Vec<[usize; 3]> {
    Vec::new()
}
