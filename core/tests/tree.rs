//! The folder sidebar: SetFolder and ActivateTreeRow, and the Tree update (job 15).
mod common;
use common::*;
use serde_json::{json, Value};
use std::path::PathBuf;

/// A folder with two subfolders (one nested deeper) and three files, names in mixed case.
fn sample(name: &str) -> PathBuf {
    let dir = temp_dir(name);
    std::fs::create_dir_all(dir.join("src/inner")).unwrap();
    std::fs::create_dir(dir.join("Docs")).unwrap();
    for file in ["beta.txt", "Alpha.txt", "gamma.md", "src/main.rs", "src/inner/deep.rs"] {
        std::fs::write(dir.join(file), format!("{file}\n")).unwrap();
    }
    dir
}

fn open_folder(core: &Core, dir: &PathBuf) {
    core.send(json!({"type": "SetFolder", "path": dir.to_str().unwrap()}));
}

/// The newest tree's rows as "name@depth", with a "+" for an expanded folder.
fn rows(core: &Core) -> Vec<String> {
    let tree = core.last(TREE);
    let plus = |r: &Value| if r["expanded"] == true { "+" } else { "" };
    tree["rows"].as_array().unwrap().iter().map(|r| format!("{}{}@{}", r["name"].as_str().unwrap(), plus(r), r["depth"])).collect()
}

fn row(core: &Core, index: usize) -> Value {
    core.last(TREE)["rows"][index].clone()
}

#[test]
fn open_folder_lists_folders_then_files_by_name_ignoring_case() {
    let dir = sample("open");
    let core = Core::open();
    open_folder(&core, &dir);
    let tree = core.last(TREE);
    assert_eq!(tree["folder_open"], true);
    assert_eq!(tree["folder_name"], dir.file_name().unwrap().to_str().unwrap());
    assert_eq!(tree["folder_path"], dir.to_str().unwrap());
    assert_eq!(rows(&core), ["Docs@0", "src@0", "Alpha.txt@0", "beta.txt@0", "gamma.md@0"]);
    assert_eq!(row(&core, 0), json!({"name": "Docs", "depth": 0, "is_dir": true, "expanded": false, "selected": false, "enabled": true}));
    assert_eq!(row(&core, 2), json!({"name": "Alpha.txt", "depth": 0, "is_dir": false, "expanded": false, "selected": false, "enabled": true}));
}

#[test]
fn activating_a_folder_row_expands_it_below_itself() {
    let dir = sample("expand");
    let core = Core::open();
    open_folder(&core, &dir);
    core.send(json!({"type": "ActivateTreeRow", "index": 1}));
    assert_eq!(rows(&core), ["Docs@0", "src+@0", "inner@1", "main.rs@1", "Alpha.txt@0", "beta.txt@0", "gamma.md@0"]);
}

#[test]
fn activating_a_file_row_opens_it_and_selects_its_row() {
    let dir = sample("file");
    let core = Core::open();
    open_folder(&core, &dir);
    core.send(json!({"type": "ActivateTreeRow", "index": 3}));
    let tabs = core.last(TABS);
    assert_eq!(tabs[0]["path"], dir.join("beta.txt").to_str().unwrap());
    assert_eq!(core.rows()[0], "beta.txt");
    assert_eq!(row(&core, 3)["selected"], true);
    assert_eq!(row(&core, 2)["selected"], false);
}

#[test]
fn closing_the_folder_clears_the_tree() {
    let dir = sample("close");
    let core = Core::open();
    open_folder(&core, &dir);
    core.send(json!({"type": "SetFolder", "path": null}));
    assert_eq!(core.last(TREE), json!({"rows": [], "folder_name": "", "folder_path": "", "folder_open": false}));
}

#[test]
fn selection_follows_the_active_tab_and_an_open_file_is_not_opened_twice() {
    let dir = sample("select");
    let core = Core::open();
    open_folder(&core, &dir);
    core.send(json!({"type": "ActivateTreeRow", "index": 2}));
    core.send(json!({"type": "Open", "path": dir.join("gamma.md").to_str().unwrap()}));
    assert_eq!(row(&core, 2)["selected"], false);
    assert_eq!(row(&core, 4)["selected"], true);
    core.send(json!({"type": "ActivateTreeRow", "index": 2}));
    let tabs = core.last(TABS);
    assert_eq!(tabs.as_array().unwrap().len(), 2);
    assert_eq!(tabs[0]["active"], true);
    assert_eq!(row(&core, 2)["selected"], true);
    core.send(json!({"type": "NewDocument"}));
    assert_eq!(core.last(TREE)["rows"].as_array().unwrap().iter().filter(|r| r["selected"] == true).count(), 0);
}

#[test]
fn collapsing_a_folder_hides_its_nested_rows_and_nothing_else() {
    let dir = sample("collapse");
    let core = Core::open();
    open_folder(&core, &dir);
    core.send(json!({"type": "ActivateTreeRow", "index": 1}));
    core.send(json!({"type": "ActivateTreeRow", "index": 2}));
    assert_eq!(rows(&core), ["Docs@0", "src+@0", "inner+@1", "deep.rs@2", "main.rs@1", "Alpha.txt@0", "beta.txt@0", "gamma.md@0"]);
    core.send(json!({"type": "ActivateTreeRow", "index": 1}));
    assert_eq!(rows(&core), ["Docs@0", "src@0", "Alpha.txt@0", "beta.txt@0", "gamma.md@0"]);
    // Out-of-range rows are ignored.
    core.send(json!({"type": "ActivateTreeRow", "index": 99}));
    assert_eq!(rows(&core).len(), 5);
}

/// Tests run as root here, which can read a chmod 000 file, so the unreadable entry is a
/// symlink to nothing: it cannot be opened by anyone.
#[cfg(unix)]
#[test]
fn an_unreadable_entry_is_disabled_and_its_click_does_nothing() {
    let dir = sample("unreadable");
    std::os::unix::fs::symlink(dir.join("missing.txt"), dir.join("broken.txt")).unwrap();
    let core = Core::open();
    open_folder(&core, &dir);
    assert_eq!(row(&core, 4), json!({"name": "broken.txt", "depth": 0, "is_dir": false, "expanded": false, "selected": false, "enabled": false}));
    assert_eq!(row(&core, 3)["enabled"], true);
    core.send(json!({"type": "ActivateTreeRow", "index": 4}));
    // Open would have failed too, but with a message; a disabled row is not even tried.
    assert_eq!(core.status()["status"], "Ready");
    assert_eq!(core.last(TABS), json!([]));
}
