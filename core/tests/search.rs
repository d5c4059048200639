//! Find, replace all and languages (jobs 9, 10 and 16).
mod common;
use common::*;
use serde_json::{json, Value};

/// A new untitled document holding `text`, cursor at the start.
fn doc_with(core: &Core, text: &str) {
    core.send(json!({"type": "NewDocument"}));
    core.send(json!({"type": "Paste", "text": text}));
    core.send(json!({"type": "PlaceCursor", "line": 0, "column": 0, "extend": false}));
}

fn search(core: &Core, query: &str, case_sensitive: bool, regex: bool) -> String {
    core.send(json!({"type": "Search", "query": query, "case_sensitive": case_sensitive, "regex": regex}));
    core.status()["search_status"].as_str().unwrap().to_string()
}

fn nav(core: &Core, forward: bool) -> (String, Value) {
    core.send(json!({"type": "SearchNav", "forward": forward}));
    let view = core.last(VIEWPORT);
    let sel = (view["first_line"].as_u64().unwrap(), view["cursor_line"].clone(), view["cursor_column"].clone());
    (core.status()["search_status"].as_str().unwrap().to_string(), json!([sel.0, sel.1, sel.2]))
}

#[test]
fn find_marks_matches_navigates_and_closes() {
    let core = Core::open();
    let mut text: Vec<String> = (0..30).map(|i| format!("line {i}")).collect();
    text[1] = "é cat, cat".into();
    text[25] = "the cat".into();
    doc_with(&core, &text.join("\n"));
    core.send(json!({"type": "Viewport", "first_line": 0, "rows": 10}));
    assert_eq!(search(&core, "cat", false, false), "3 matches");
    // Scalar columns: the "é" counts as one.
    assert_eq!(core.last(VIEWPORT)["matches"], json!([[1, 2, 5], [1, 7, 10]]));
    let (status, _) = nav(&core, true);
    assert_eq!(status, "1 of 3");
    assert_eq!(core.last(VIEWPORT)["rows"][1]["selection"], json!([2, 5]));
    nav(&core, true);
    // The third match lies below the rows in view, so the view moves to it.
    let (status, at) = nav(&core, true);
    assert_eq!((status.as_str(), at), ("3 of 3", json!([16, 25, 7])));
    assert_eq!(core.last(VIEWPORT)["matches"], json!([[9, 4, 7]]));
    core.send(json!({"type": "CloseSearch"}));
    assert_eq!(core.status()["search_status"], "");
    assert_eq!(core.last(VIEWPORT)["matches"], json!([]));
}

#[test]
fn nav_wraps_at_both_ends() {
    let core = Core::open();
    doc_with(&core, "ab\nab\nab");
    search(&core, "b", true, false);
    // From the start, backward wraps to the last match; forward from it wraps to the first.
    assert_eq!(nav(&core, false), ("3 of 3".to_string(), json!([0, 2, 2])));
    assert_eq!(nav(&core, true), ("1 of 3".to_string(), json!([0, 0, 2])));
    assert_eq!(nav(&core, false).0, "3 of 3");
}

#[test]
fn case_toggle_regex_errors_and_counts() {
    let core = Core::open();
    doc_with(&core, &format!("{}cat", "Cat cat CAT\n".repeat(400)));
    assert_eq!(search(&core, "cat", false, false), "1,201 matches");
    assert_eq!(search(&core, "CAT", true, false), "400 matches");
    // A plain query is literal; the same text as a regex is a pattern.
    assert_eq!(search(&core, "c.t", false, false), "No matches");
    assert_eq!(search(&core, "c.t", false, true), "1,201 matches");
    let error = search(&core, "ca(t", false, true);
    assert!(error.contains("unclosed group"), "{error}");
    assert_eq!(search(&core, "", false, true), "");
    assert_eq!(search(&core, "^Cat$", true, true), "No matches");
    assert_eq!(search(&core, "^cat$", true, true), "1 match");
}

#[test]
fn replace_all_rewrites_a_saved_file_in_one_undo_step() {
    let core = Core::open();
    let dir = temp_dir("replace-all");
    let path = dir.join("notes.txt");
    std::fs::write(&path, "one fish\r\ntwo fish\r\nred Fish").unwrap();
    core.send(json!({"type": "Open", "path": path}));
    search(&core, "fish", false, false);
    core.send(json!({"type": "ReplaceAll", "query": "fish", "replacement": "$1 cat"}));
    // A plain query's replacement is literal; the CRLF ending is kept.
    assert_eq!(std::fs::read_to_string(&path).unwrap(), "one $1 cat\r\ntwo $1 cat\r\nred $1 cat");
    let status = core.status();
    assert_eq!((status["status"].as_str(), status["modified"].as_bool()), (Some("Replaced 3 matches"), Some(false)));
    assert_eq!(status["search_status"], "No matches");
    core.send(json!({"type": "Chord", "name": "undo"}));
    assert_eq!(core.rows(), ["one fish", "two fish", "red Fish"]);
}

#[test]
fn regex_replacement_uses_groups_and_leaves_untitled_modified() {
    let core = Core::open();
    doc_with(&core, "ann@home, bob@work\nnone here");
    search(&core, r"(\w+)@(\w+)", true, true);
    core.send(json!({"type": "ReplaceAll", "query": r"(\w+)@(\w+)", "replacement": "$2:$1"}));
    assert_eq!(core.rows(), ["home:ann, work:bob", "none here"]);
    let status = core.status();
    assert_eq!((status["status"].as_str(), status["modified"].as_bool()), (Some("Replaced 2 matches"), Some(true)));
}

fn runs(core: &Core, row: usize) -> Vec<(String, u64)> {
    let view = core.last(VIEWPORT);
    let runs = view["rows"][row]["runs"].as_array().unwrap().iter();
    runs.map(|r| (r[0].as_str().unwrap().to_string(), r[1].as_u64().unwrap())).collect()
}

fn styled(runs: &[(String, u64)], text: &str) -> u64 {
    runs.iter().find(|(t, _)| t == text).unwrap_or_else(|| panic!("no run {text:?} in {runs:?}")).1
}

#[test]
fn set_language_styles_the_rows() {
    let core = Core::open();
    let mut buf = vec![0u8; unsafe { slice_ffi::ffi::slice_language_choices(std::ptr::null_mut(), 0) }];
    unsafe { slice_ffi::ffi::slice_language_choices(buf.as_mut_ptr(), buf.len()) };
    let choices: Vec<String> = serde_json::from_slice(&buf).unwrap();
    assert_eq!(&choices[..2], ["Plain Text", "Log"]);
    assert!(choices.contains(&"Rust".to_string()));

    let code = "fn main() { let s: String = \"hi\" + 42; } // done";
    doc_with(&core, &format!("{code}\n2024-01-02 10:11:12 ERROR disk full\n10:11:12.345 WARN low\nINFO took 15 ms"));
    assert_eq!(core.status()["active_language"], "Plain Text");
    core.send(json!({"type": "SetLanguage", "choice": "Rust"}));
    assert_eq!(core.status()["active_language"], "Rust");
    let row = runs(&core, 0);
    assert_eq!(row.iter().map(|r| r.0.as_str()).collect::<String>(), code);
    let expect = [("fn", 1), ("main", 3), ("String", 8), ("\"hi\"", 2), ("42", 5), ("// done", 4), ("+", 10)];
    for (text, style) in expect {
        assert_eq!(styled(&row, text), style, "{text}");
    }
    core.send(json!({"type": "SetLanguage", "choice": "Log"}));
    assert_eq!(runs(&core, 1), [("2024-01-02 10:11:12".into(), 9), (" ERROR disk full".into(), 6)]);
    assert_eq!(runs(&core, 2), [("10:11:12.345".into(), 9), (" WARN low".into(), 7)]);
    let info = runs(&core, 3);
    assert_eq!((styled(&info, "INFO"), styled(&info, "15"), styled(&info, " ms")), (1, 5, 0));
}

#[test]
fn language_follows_the_extension_on_open_and_save_as() {
    let core = Core::open();
    let dir = temp_dir("detect");
    for (name, language) in [("APP.LOG", "Log"), ("data.json", "JSON"), ("main.RS", "Rust"), ("notes.xyz", "Plain Text")] {
        std::fs::write(dir.join(name), "x").unwrap();
        core.send(json!({"type": "Open", "path": dir.join(name)}));
        assert_eq!(core.status()["active_language"], language, "{name}");
    }
    core.send(json!({"type": "NewDocument"}));
    core.send(json!({"type": "Save", "target": dir.join("tool.py"), "then_quit": false}));
    assert_eq!(core.status()["active_language"], "Python");
}
