//! Documents: new, open, tabs, save, close and quit, status and viewport (jobs 3 to 6, 8, 17, 18).
mod common;
use common::*;
use serde_json::json;

#[test]
fn new_document_opens_an_active_untitled_tab() {
    let core = Core::open();
    core.send(json!({"type": "NewDocument"}));
    core.send(json!({"type": "NewDocument"}));
    let tabs = core.last(TABS);
    assert_eq!(tabs, json!([
        {"label": "Untitled", "path": "", "modified": false, "active": false},
        {"label": "Untitled 2", "path": "", "modified": false, "active": true},
    ]));
}
