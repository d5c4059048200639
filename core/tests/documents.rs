//! Documents: new, open, tabs, save, close and quit, status and viewport (jobs 3 to 6, 8, 17, 18).
mod common;
use common::*;
use serde_json::json;

fn labels(core: &Core) -> Vec<(String, bool)> {
    let tabs = core.last(TABS);
    tabs.as_array().unwrap().iter().map(|t| (t["label"].as_str().unwrap().to_string(), t["active"].as_bool().unwrap())).collect()
}

#[test]
fn new_document_opens_an_active_untitled_tab() {
    let core = Core::open();
    core.send(json!({"type": "NewDocument"}));
    core.send(json!({"type": "NewDocument"}));
    assert_eq!(core.last(TABS), json!([
        {"label": "Untitled", "path": "", "modified": false, "active": false},
        {"label": "Untitled 2", "path": "", "modified": false, "active": true},
    ]));
    assert_eq!(core.status()["has_path"], false);
}

#[test]
fn open_shows_the_file_once_with_status_and_rows() {
    let dir = temp_dir("open");
    let path = dir.join("app.log");
    std::fs::write(&path, "one\ntwo\nthree").unwrap();
    let core = Core::open();
    core.send(json!({"type": "Open", "path": path}));
    core.send(json!({"type": "NewDocument"}));
    core.send(json!({"type": "Open", "path": path}));
    assert_eq!(labels(&core), [("app.log".to_string(), true), ("Untitled".to_string(), false)]);
    let status = core.status();
    assert_eq!(status["file"], path.to_str().unwrap());
    assert_eq!((status["size"].as_str(), status["lines_label"].as_str(), status["total_lines"].as_u64()), (Some("13 B"), Some("3"), Some(3)));
    assert_eq!(core.rows(), ["one", "two", "three"]);
    assert_eq!(core.last(VIEWPORT)["longest_line"], 5);
}

#[test]
fn missing_file_leaves_tabs_alone_and_says_why() {
    let core = Core::open();
    core.send(json!({"type": "NewDocument"}));
    core.send(json!({"type": "Open", "path": temp_dir("missing").join("nope.txt")}));
    assert_eq!(labels(&core).len(), 1);
    assert!(core.status()["status"].as_str().unwrap().starts_with("Could not open"));
}

#[test]
fn tabs_switch_and_close_with_out_of_range_indexes_ignored() {
    let core = Core::open();
    for _ in 0..3 {
        core.send(json!({"type": "NewDocument"}));
    }
    core.send(json!({"type": "SelectTab", "index": 1}));
    core.send(json!({"type": "SelectTab", "index": 7}));
    core.send(json!({"type": "CloseTab", "index": 9}));
    assert_eq!(labels(&core)[1], ("Untitled 2".to_string(), true));
    core.send(json!({"type": "CloseTab", "index": 1}));
    assert_eq!(labels(&core), [("Untitled".to_string(), false), ("Untitled 3".to_string(), true)]);
    core.send(json!({"type": "CloseTab", "index": 0}));
    core.send(json!({"type": "CloseTab", "index": 0}));
    assert_eq!(core.last(TABS), json!([]));
    assert_eq!(core.last(VIEWPORT)["rows"], json!([]));
}

#[test]
fn save_writes_the_file_keeping_crlf() {
    let dir = temp_dir("save");
    let path = dir.join("notes.txt");
    std::fs::write(&path, "a\r\nb").unwrap();
    let core = Core::open();
    core.send(json!({"type": "Open", "path": path}));
    core.send(json!({"type": "Text", "text": "x"}));
    assert_eq!(core.last(TABS)[0]["modified"], true);
    core.send(json!({"type": "Save", "target": null, "then_quit": false}));
    assert_eq!(std::fs::read_to_string(&path).unwrap(), "xa\r\nb");
    assert_eq!(core.last(TABS)[0]["modified"], false);
    assert_eq!(core.status()["status"], "Saved notes.txt");
}

#[test]
fn untitled_save_asks_for_a_path_and_takes_it() {
    let dir = temp_dir("saveas");
    let core = Core::open();
    core.send(json!({"type": "NewDocument"}));
    core.send(json!({"type": "Save", "target": null, "then_quit": false}));
    assert_eq!(core.last(SAVE_REQUEST), json!({"suggested": "Untitled.txt", "then_quit": false}));
    let target = dir.join("trace.log");
    core.send(json!({"type": "Save", "target": target, "then_quit": false}));
    assert_eq!(core.last(TABS)[0]["label"], "trace.log");
    assert_eq!(core.last(TABS)[0]["path"], target.to_str().unwrap());
    assert!(target.exists());
}

#[test]
fn save_then_quit_saves_every_modified_document_then_quits() {
    let dir = temp_dir("quit");
    let path = dir.join("a.txt");
    std::fs::write(&path, "").unwrap();
    let core = Core::open();
    core.send(json!({"type": "Open", "path": path}));
    core.send(json!({"type": "Text", "text": "saved"}));
    core.send(json!({"type": "NewDocument"}));
    core.send(json!({"type": "Text", "text": "new"}));
    core.send(json!({"type": "SelectTab", "index": 0}));
    core.send(json!({"type": "Save", "target": null, "then_quit": true}));
    assert_eq!(std::fs::read_to_string(&path).unwrap(), "saved");
    assert_eq!(core.last(SAVE_REQUEST), json!({"suggested": "Untitled.txt", "then_quit": true}));
    assert!(core.all(QUIT).is_empty());
    core.send(json!({"type": "Save", "target": dir.join("b.txt"), "then_quit": true}));
    assert_eq!(std::fs::read_to_string(dir.join("b.txt")).unwrap(), "new");
    assert_eq!(core.all(QUIT).len(), 1);
    assert_eq!(core.status()["any_modified"], false);
}

#[test]
fn failed_write_reports_and_does_not_quit() {
    let dir = temp_dir("failquit");
    let core = Core::open();
    core.send(json!({"type": "NewDocument"}));
    core.send(json!({"type": "Text", "text": "x"}));
    core.send(json!({"type": "Save", "target": dir.join("no/such/folder.txt"), "then_quit": true}));
    assert!(core.status()["status"].as_str().unwrap().starts_with("Could not save"));
    assert!(core.all(QUIT).is_empty());
    assert_eq!(core.last(TABS)[0]["modified"], true);
}

#[test]
fn big_file_loads_on_a_core_thread_with_progress() {
    let dir = temp_dir("big");
    let path = dir.join("big.log");
    std::fs::write(&path, "0123456789abcdef\n".repeat(300_000)).unwrap();
    let core = Core::open();
    core.send(json!({"type": "Open", "path": path}));
    let done = core.wait_for(STATUS, |s| s["indexing"] == false && s["total_lines"] == 300_001);
    assert_eq!(done["fraction"], 1.0);
    let progress: Vec<f64> = core.all(STATUS).iter().filter(|s| s["indexing"] == true).map(|s| s["fraction"].as_f64().unwrap()).collect();
    assert!(progress.len() > 2 && progress.windows(2).all(|w| w[0] <= w[1]), "{progress:?}");
    assert_eq!(done["size"], "4.9 MB");
}

#[test]
fn viewport_gives_rows_from_first_line_clamped() {
    let dir = temp_dir("viewport");
    let path = dir.join("n.txt");
    std::fs::write(&path, (0..100).map(|i| i.to_string()).collect::<Vec<_>>().join("\n")).unwrap();
    let core = Core::open();
    core.send(json!({"type": "Open", "path": path}));
    core.send(json!({"type": "Viewport", "first_line": 40, "rows": 3}));
    let view = core.last(VIEWPORT);
    assert_eq!((view["first_line"].as_u64(), core.rows()), (Some(40), vec!["40".to_string(), "41".into(), "42".into()]));
    assert_eq!(view["rows"][0]["runs"], json!([["40", 0]]));
    core.send(json!({"type": "Viewport", "first_line": 500, "rows": 3}));
    assert_eq!(core.rows(), ["99"]);
}

#[test]
fn malformed_or_unknown_requests_are_refused() {
    let core = Core::open();
    assert_eq!(core.try_send("{\"type\": \"NewDocument\"}"), 0);
    assert_ne!(core.try_send("{not json"), 0);
    assert_ne!(core.try_send("{\"type\": \"Explode\"}"), 0);
    assert_ne!(core.try_send("[1, 2]"), 0);
}
