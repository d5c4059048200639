//! Bookmarks, the evidence panel, evidence export and follow (jobs 11 to 14).
mod common;
use common::*;
use serde_json::{json, Value};
use std::io::Write;
use std::time::Duration;

/// Opens a file of lines "line 0" .. "line {n-1}", with "err" on the lines given.
fn open_lines(core: &Core, name: &str, n: usize, err: &[usize]) -> std::path::PathBuf {
    let dir = temp_dir(name);
    let path = dir.join("app.log");
    let text: Vec<String> = (0..n).map(|i| format!("line {i}{}", if err.contains(&i) { " err" } else { "" })).collect();
    std::fs::write(&path, text.join("\n")).unwrap();
    core.send(json!({"type": "Open", "path": path}));
    path
}

fn bookmark(core: &Core, line: usize) {
    core.send(json!({"type": "PlaceCursor", "line": line, "column": 0, "extend": false}));
    core.send(json!({"type": "ToggleBookmark"}));
}

fn nav(core: &Core, forward: bool) -> Value {
    core.send(json!({"type": "BookmarkNav", "forward": forward}));
    core.last(VIEWPORT)["cursor_line"].clone()
}

fn row_lines(core: &Core) -> Vec<u64> {
    core.last(INVESTIGATION)["rows"].as_array().unwrap().iter().map(|r| r["line"].as_u64().unwrap()).collect()
}

fn search(core: &Core, query: &str) {
    core.send(json!({"type": "Search", "query": query, "case_sensitive": false, "regex": false}));
}

#[test]
fn bookmarks_toggle_and_navigation_wraps() {
    let core = Core::open();
    open_lines(&core, "bookmarks", 100, &[]);
    bookmark(&core, 20);
    bookmark(&core, 70);
    assert_eq!(core.status()["bookmark_count"], 2);
    assert_eq!(core.status()["current_bookmarked"], true);
    assert_eq!(nav(&core, true), 20, "forward from the last bookmark wraps to the first");
    assert_eq!(nav(&core, true), 70);
    assert_eq!(nav(&core, false), 20);
    assert_eq!(nav(&core, false), 70, "backward from the first bookmark wraps to the last");
    // The view follows the cursor to a bookmark out of sight.
    assert!(core.last(VIEWPORT)["first_line"].as_u64().unwrap() > 30);
    core.send(json!({"type": "ToggleBookmark"}));
    assert_eq!(core.status()["bookmark_count"], 1);
    assert_eq!(core.status()["current_bookmarked"], false);
}

#[test]
fn evidence_rows_merge_context_and_say_why_when_empty() {
    let core = Core::open();
    open_lines(&core, "evidence", 30, &[5, 8]);
    core.send(json!({"type": "SetInvestigationOpen", "open": true}));
    assert_eq!(core.status()["investigation_open"], true);
    search(&core, "ERR");
    bookmark(&core, 20);
    core.send(json!({"type": "SetEvidenceContext", "context": 2}));
    let view = core.last(INVESTIGATION);
    assert_eq!(view["label"], "2 matches, 1 bookmark");
    // 3..=7 and 6..=10 overlap: each line once, in order.
    assert_eq!(row_lines(&core), [3, 4, 5, 6, 7, 8, 9, 10, 18, 19, 20, 21, 22]);
    let row20 = &view["rows"][10];
    assert_eq!(row20["text"], "line 20");
    assert_eq!((row20["bookmarked"].clone(), row20["focused"].clone()), (json!(true), json!(true)));
    assert_eq!(view["rows"][2]["bookmarked"], false);
    assert_eq!(core.status()["can_export_evidence"], true);

    core.send(json!({"type": "SetEvidenceContext", "context": 500}));
    assert_eq!(core.status()["evidence_context"], 50);
    assert_eq!(row_lines(&core), (0..30).collect::<Vec<u64>>());

    core.send(json!({"type": "ToggleBookmark"}));
    search(&core, "nothing");
    let view = core.last(INVESTIGATION);
    assert_eq!(view["label"], "No matches for \"nothing\" and no bookmarks");
    assert_eq!(view["rows"], json!([]));
    assert_eq!(core.status()["can_export_evidence"], false);
}

#[test]
fn export_writes_numbered_groups_and_keeps_an_existing_file() {
    let core = Core::open();
    let path = open_lines(&core, "export", 30, &[4, 6, 20]);
    search(&core, "err");
    bookmark(&core, 12);
    let target = path.with_file_name("evidence.txt");
    let export = json!({"type": "ExportEvidence", "target": target, "include_matches": true,
                        "include_bookmarks": false, "context": 1});
    core.send(export.clone());
    let written = std::fs::read_to_string(&target).unwrap();
    assert_eq!(written, " 4- line 3\n 5: line 4 err\n 6- line 5\n 7: line 6 err\n 8- line 7\n--\n20- line 19\n21: line 20 err\n22- line 21\n");
    assert!(core.status()["status"].as_str().unwrap().contains("8 lines"), "{}", core.status()["status"]);

    core.send(json!({"type": "ExportEvidence", "target": target, "include_matches": false,
                     "include_bookmarks": true, "context": 0}));
    assert_eq!(std::fs::read_to_string(&target).unwrap(), written, "an existing file is not overwritten");
    assert!(core.status()["status"].as_str().unwrap().contains("exists"));
    std::fs::write(&target, "").unwrap();
    core.send(json!({"type": "ExportEvidence", "target": target, "include_matches": false,
                     "include_bookmarks": true, "context": 0}));
    assert_eq!(std::fs::read_to_string(&target).unwrap(), "13: line 12\n");
}

fn append(path: &std::path::Path, bytes: &[u8]) {
    std::fs::OpenOptions::new().append(true).open(path).unwrap().write_all(bytes).unwrap();
}

#[test]
fn follow_takes_in_appended_text_and_stays_at_the_end() {
    let core = Core::open();
    let path = open_lines(&core, "follow", 3, &[]);
    core.send(json!({"type": "SetFollow", "on": true}));
    assert_eq!(core.status()["following"], true);
    // A CRLF break and a two-byte character, each split across writes.
    append(&path, b"\r");
    std::thread::sleep(Duration::from_millis(400));
    append(&path, b"\nnext \xC3");
    std::thread::sleep(Duration::from_millis(400));
    append(&path, b"\xA9\r\n");
    let view = core.wait_for(VIEWPORT, |v| v["rows"].as_array().unwrap().len() == 5);
    assert_eq!(core.rows(), ["line 0", "line 1", "line 2", "next é", ""]);
    assert_eq!((view["cursor_line"].clone(), view["cursor_column"].clone()), (json!(4), json!(0)));
    assert_eq!(core.status()["modified"], false);
    core.send(json!({"type": "SetFollow", "on": false}));
    assert_eq!(core.status()["following"], false);
    append(&path, b"ignored\n");
    std::thread::sleep(Duration::from_millis(500));
    core.settle();
    assert_eq!(core.rows().len(), 5);
}

#[test]
fn follow_reads_a_truncated_file_again() {
    let core = Core::open();
    let path = open_lines(&core, "truncate", 40, &[]);
    core.send(json!({"type": "SetFollow", "on": true}));
    std::fs::write(&path, "fresh\n").unwrap();
    core.wait_for(VIEWPORT, |v| v["rows"][0]["text"] == "fresh");
    append(&path, b"more\n");
    core.wait_for(VIEWPORT, |v| v["rows"].as_array().unwrap().len() == 3);
    assert_eq!(core.rows(), ["fresh", "more", ""]);
    assert_eq!(core.last(VIEWPORT)["first_line"], 0);
}
