//! Drives a core session through its C entry points, as SliceEngine.cs does, and collects the
//! updates that its callback receives.
#![allow(dead_code, unused_imports)]
use serde_json::Value;
use slice_ffi::ffi::{slice_session_close, slice_session_open, slice_session_send};
use slice_ffi::session::Session;
use std::sync::{Condvar, Mutex};
use std::time::{Duration, Instant};

pub use slice_ffi::session::{COPY_TEXT, INVESTIGATION, QUIT, SAVE_REQUEST, STATUS, TABS, TREE, VIEWPORT};

#[derive(Default)]
struct Inbox {
    updates: Mutex<Vec<(u32, Value)>>,
    arrived: Condvar,
}

extern "C" fn collect(context: usize, kind: u32, json: *const u8, len: usize) {
    let inbox = unsafe { &*(context as *const Inbox) };
    let bytes = unsafe { std::slice::from_raw_parts(json, len) };
    inbox.updates.lock().unwrap().push((kind, serde_json::from_slice(bytes).expect("update is JSON")));
    inbox.arrived.notify_all();
}

pub struct Core {
    session: *mut Session,
    inbox: Box<Inbox>,
}

impl Core {
    pub fn open() -> Core {
        let inbox = Box::new(Inbox::default());
        let session = slice_session_open(collect, &*inbox as *const Inbox as usize);
        Core { session, inbox }
    }

    /// Sends a request and returns the core's answer code.
    pub fn try_send(&self, json: &str) -> u32 {
        unsafe { slice_session_send(self.session, json.as_ptr(), json.len()) }
    }

    /// Sends a request (a JSON value) and waits until the core has handled it.
    pub fn send(&self, request: Value) {
        assert_eq!(self.try_send(&request.to_string()), 0, "rejected: {request}");
        self.settle();
    }

    /// Waits until the updates stop coming for a moment, which is when the session has handled
    /// what was sent (it handles requests in order and answers each at once).
    pub fn settle(&self) {
        let mut updates = self.inbox.updates.lock().unwrap();
        loop {
            let count = updates.len();
            let (next, timeout) = self.inbox.arrived.wait_timeout(updates, Duration::from_millis(80)).unwrap();
            updates = next;
            if timeout.timed_out() && updates.len() == count {
                return;
            }
        }
    }

    /// Every update received so far of one kind, oldest first.
    pub fn all(&self, kind: u32) -> Vec<Value> {
        self.inbox.updates.lock().unwrap().iter().filter(|(k, _)| *k == kind).map(|(_, v)| v.clone()).collect()
    }

    /// The newest update of one kind.
    pub fn last(&self, kind: u32) -> Value {
        self.all(kind).pop().unwrap_or_else(|| panic!("no update of kind {kind}"))
    }

    /// Waits up to ten seconds for an update of one kind that satisfies `test`.
    pub fn wait_for(&self, kind: u32, test: impl Fn(&Value) -> bool) -> Value {
        let deadline = Instant::now() + Duration::from_secs(10);
        let mut updates = self.inbox.updates.lock().unwrap();
        loop {
            if let Some((_, v)) = updates.iter().rev().find(|(k, v)| *k == kind && test(v)) {
                return v.clone();
            }
            let left = deadline.checked_duration_since(Instant::now()).expect("timed out waiting for an update");
            updates = self.inbox.arrived.wait_timeout(updates, left).unwrap().0;
        }
    }

    /// The newest viewport's row texts.
    pub fn rows(&self) -> Vec<String> {
        self.last(VIEWPORT)["rows"].as_array().unwrap().iter().map(|r| r["text"].as_str().unwrap().to_string()).collect()
    }

    pub fn status(&self) -> Value {
        self.last(STATUS)
    }
}

impl Drop for Core {
    fn drop(&mut self) {
        unsafe { slice_session_close(self.session) }
    }
}

/// A fresh empty folder for one test's files.
pub fn temp_dir(name: &str) -> std::path::PathBuf {
    let dir = std::env::temp_dir().join(format!("slice-test-{}-{}", std::process::id(), name));
    let _ = std::fs::remove_dir_all(&dir);
    std::fs::create_dir_all(&dir).unwrap();
    dir
}
