//! Editing requests: Text, Paste, Command, PlaceCursor and Chord.
use crate::session::State;
use serde_json::Value;

pub fn text(_state: &mut State, _req: &Value) {}

pub fn paste(_state: &mut State, _req: &Value) {}

pub fn command(_state: &mut State, _req: &Value) {}

pub fn place_cursor(_state: &mut State, _req: &Value) {}

pub fn chord(_state: &mut State, _req: &Value) {}
