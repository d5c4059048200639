//! The folder sidebar: SetFolder and ActivateTreeRow, and the Tree update.
use crate::session::State;
use serde_json::{json, Value};

#[derive(Default)]
pub struct Tree {}

pub fn set_folder(_state: &mut State, _path: Option<&str>) {}

pub fn activate_row(_state: &mut State, _index: usize) {}

pub fn json(_state: &State) -> Value {
    json!({ "rows": [], "folder_name": "", "folder_path": "", "folder_open": false })
}
