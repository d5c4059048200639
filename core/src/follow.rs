//! Follow: a thread watches the active document's file and posts what was appended, or that the
//! file got shorter, back to the session.
use crate::session::State;
use serde_json::Value;

/// A running watcher; dropping it stops the thread.
pub struct Watch;

pub enum Change {
    Appended(Vec<u8>),
    Shrunk,
}

pub fn set_follow(_state: &mut State, _req: &Value) {}

pub fn apply(_state: &mut State, _id: u64, _change: Change) {}
