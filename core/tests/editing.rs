//! Editing: typing, cursor and selection, clipboard, undo and redo (job 7, and job 8's view
//! following the cursor).
mod common;
use common::*;
use serde_json::{json, Value};

/// A new document holding `text`, cursor at its start.
fn doc_with(text: &str) -> Core {
    let core = Core::open();
    core.send(json!({"type": "NewDocument"}));
    core.send(json!({"type": "Paste", "text": text}));
    place(&core, 0, 0, false);
    core
}

fn cmd(core: &Core, name: &str, shift: bool) {
    core.send(json!({"type": "Command", "name": name, "shift": shift}));
}

fn place(core: &Core, line: usize, column: usize, extend: bool) {
    core.send(json!({"type": "PlaceCursor", "line": line, "column": column, "extend": extend}));
}

fn chord(core: &Core, name: &str) {
    core.send(json!({"type": "Chord", "name": name}));
}

fn cursor(core: &Core) -> (u64, u64) {
    let v = core.last(VIEWPORT);
    (v["cursor_line"].as_u64().unwrap(), v["cursor_column"].as_u64().unwrap())
}

fn selections(core: &Core) -> Vec<Value> {
    core.last(VIEWPORT)["rows"].as_array().unwrap().iter().map(|r| r["selection"].clone()).collect()
}

#[test]
fn typing_enter_and_tab_insert_at_the_cursor() {
    let core = Core::open();
    core.send(json!({"type": "NewDocument"}));
    for text in ["a", "b", "\n", "    ", "c"] {
        core.send(json!({"type": "Text", "text": text}));
    }
    assert_eq!(core.rows(), ["ab", "    c"]);
    assert_eq!(cursor(&core), (1, 5));
    assert_eq!(core.last(TABS)[0]["modified"], true);
}

#[test]
fn shift_movement_extends_the_selection_and_plain_movement_drops_it() {
    let core = doc_with("abcdef\nab\nabcdef");
    cmd(&core, "right", true);
    cmd(&core, "right", true);
    assert_eq!(selections(&core), [json!([0, 2]), json!([0, 0]), json!([0, 0])]);
    // Down keeps the anchor; the first line's break is selected (end past its text).
    cmd(&core, "down", true);
    assert_eq!(selections(&core), [json!([0, 7]), json!([0, 2]), json!([0, 0])]);
    cmd(&core, "end", false);
    assert_eq!(selections(&core), [json!([0, 0]), json!([0, 0]), json!([0, 0])]);
    // Up and down keep the column past a shorter line.
    place(&core, 0, 5, false);
    cmd(&core, "down", false);
    assert_eq!(cursor(&core), (1, 2));
    cmd(&core, "down", false);
    assert_eq!(cursor(&core), (2, 5));
    cmd(&core, "home", false);
    cmd(&core, "left", false);
    assert_eq!(cursor(&core), (1, 2));
    cmd(&core, "right", false);
    assert_eq!(cursor(&core), (2, 0));
}

#[test]
fn click_and_drag_select_and_clicks_are_clamped() {
    let core = doc_with("one\ntwo\nthree");
    place(&core, 1, 2, false);
    place(&core, 0, 1, true);
    place(&core, 2, 1, true);
    assert_eq!(selections(&core), [json!([0, 0]), json!([2, 4]), json!([0, 1])]);
    place(&core, 99, 99, false);
    assert_eq!(cursor(&core), (2, 5));
    assert_eq!(selections(&core), [json!([0, 0]), json!([0, 0]), json!([0, 0])]);
}

#[test]
fn copy_and_cut_send_copy_text_and_cut_removes_it() {
    let core = doc_with("one\ntwo");
    place(&core, 0, 1, false);
    place(&core, 1, 2, true);
    chord(&core, "copy");
    assert_eq!(core.last(COPY_TEXT), json!({"text": "ne\ntw"}));
    assert_eq!(core.rows(), ["one", "two"]);
    chord(&core, "select-all");
    chord(&core, "cut");
    assert_eq!(core.last(COPY_TEXT), json!({"text": "one\ntwo"}));
    assert_eq!(core.rows(), [""]);
}

#[test]
fn undo_and_redo_step_through_edits_and_modified_follows() {
    let dir = temp_dir("editing-undo");
    let path = dir.join("a.txt");
    std::fs::write(&path, "base").unwrap();
    let core = Core::open();
    core.send(json!({"type": "Open", "path": path}));
    place(&core, 0, 4, false);
    core.send(json!({"type": "Text", "text": "!"}));
    core.send(json!({"type": "Paste", "text": "x\ny\nz"}));
    assert_eq!(core.rows(), ["base!x", "y", "z"]);
    // The paste is one step.
    chord(&core, "undo");
    assert_eq!(core.rows(), ["base!"]);
    assert_eq!(core.status()["modified"], true);
    chord(&core, "undo");
    assert_eq!(core.rows(), ["base"]);
    assert_eq!(core.status()["modified"], false);
    chord(&core, "redo");
    chord(&core, "redo");
    assert_eq!(core.rows(), ["base!x", "y", "z"]);
    assert_eq!(cursor(&core), (2, 1));
    assert_eq!(core.status()["modified"], true);
}

#[test]
fn backspace_and_delete_join_lines_and_remove_selections() {
    let core = doc_with("ab\ncd\nef");
    place(&core, 1, 0, false);
    cmd(&core, "backspace", false);
    assert_eq!(core.rows(), ["abcd", "ef"]);
    assert_eq!(cursor(&core), (0, 2));
    cmd(&core, "end", false);
    cmd(&core, "delete", false);
    assert_eq!(core.rows(), ["abcdef"]);
    // Nothing to remove at the document's edges.
    cmd(&core, "end", false);
    cmd(&core, "delete", false);
    place(&core, 0, 0, false);
    cmd(&core, "backspace", false);
    assert_eq!(core.rows(), ["abcdef"]);
    // A selection across lines goes as a whole, and typing replaces one.
    core.send(json!({"type": "Paste", "text": "1\n2\n3"}));
    place(&core, 0, 1, false);
    place(&core, 2, 1, true);
    cmd(&core, "delete", false);
    assert_eq!(core.rows(), ["1abcdef"]);
    place(&core, 0, 3, true);
    core.send(json!({"type": "Text", "text": "Z"}));
    assert_eq!(core.rows(), ["1Zcdef"]);
}

#[test]
fn an_emoji_is_one_position() {
    let core = doc_with("a🚀b");
    cmd(&core, "right", false);
    cmd(&core, "right", true);
    chord(&core, "copy");
    assert_eq!(core.last(COPY_TEXT)["text"], "🚀");
    assert_eq!(selections(&core), [json!([1, 2])]);
    cmd(&core, "delete", false);
    assert_eq!(core.rows(), ["ab"]);
    core.send(json!({"type": "Text", "text": "é🚀"}));
    cmd(&core, "backspace", false);
    assert_eq!(core.rows(), ["aéb"]);
    assert_eq!(cursor(&core), (0, 2));
}

#[test]
fn page_down_moves_by_the_viewport_rows_and_the_view_follows_the_cursor() {
    let text: Vec<String> = (0..100).map(|i| format!("line {i}")).collect();
    let core = doc_with(&text.join("\n"));
    core.send(json!({"type": "Viewport", "first_line": 0, "rows": 10}));
    cmd(&core, "page-down", false);
    assert_eq!(cursor(&core), (10, 0));
    let first = core.last(VIEWPORT)["first_line"].as_u64().unwrap();
    assert!(first <= 10 && 10 < first + 10, "first_line {first}");
    cmd(&core, "page-up", true);
    assert_eq!(cursor(&core), (0, 0));
    assert_eq!(core.last(VIEWPORT)["first_line"], 0);
    // Moving down past the last row asked for scrolls by one line.
    place(&core, 9, 0, false);
    cmd(&core, "down", false);
    assert_eq!(core.last(VIEWPORT)["first_line"], 1);
    assert_eq!(core.rows()[9], "line 10");
    // Select-all puts the cursor at the end, and the view goes with it.
    chord(&core, "select-all");
    assert_eq!(cursor(&core), (99, 7));
    assert_eq!(core.last(VIEWPORT)["first_line"], 90);
}
