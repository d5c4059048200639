//! Bookmarks, the evidence panel's rows, and exporting them to a file.
use crate::session::State;
use serde_json::Value;

pub const MAX_CONTEXT: usize = 50;

pub fn toggle_bookmark(_state: &mut State) {}

pub fn bookmark_nav(_state: &mut State, _req: &Value) {}

pub fn export(_state: &mut State, _req: &Value) {}

/// The Investigation update while the panel is open.
pub fn investigation(_state: &State) -> Option<Value> {
    None
}

/// True while there are matches or bookmarks to export.
pub fn can_export(_state: &State) -> bool {
    false
}
