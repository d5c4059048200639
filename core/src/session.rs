//! A session: one core thread that takes the shell's requests in order, applies them to the
//! documents it holds, and answers through the callback with the updates that changed. Loading
//! big files and following files run on threads of their own, which post their results back
//! into the same queue, so only the session thread touches the state and calls the callback.
use crate::document::{file_label, split_text, Document};
use crate::{editing, evidence, follow, highlight, search, tree, views};
use serde_json::{json, Value};
use std::path::{Path, PathBuf};
use std::sync::mpsc::{channel, Receiver, Sender};
use std::thread::JoinHandle;

/// `void(context, kind, json, len)`, called on the session thread.
pub type Callback = extern "C" fn(context: usize, kind: u32, json: *const u8, len: usize);

// Update kinds, in lockstep with SliceEngine.cs.
pub const TABS: u32 = 1;
pub const STATUS: u32 = 2;
pub const VIEWPORT: u32 = 3;
pub const INVESTIGATION: u32 = 4;
pub const COPY_TEXT: u32 = 5;
pub const SAVE_REQUEST: u32 = 6;
pub const QUIT: u32 = 7;
pub const TREE: u32 = 8;

/// Every request type the shell sends.
pub const REQUESTS: &[&str] = &[
    "NewDocument", "Open", "SelectTab", "CloseTab", "Save", "Text", "Paste", "Command", "PlaceCursor", "Chord",
    "Viewport", "Search", "SearchNav", "CloseSearch", "ReplaceAll", "SetFollow", "ToggleBookmark", "BookmarkNav",
    "SetInvestigationOpen", "SetEvidenceContext", "ExportEvidence", "SetFolder", "ActivateTreeRow", "SetLanguage",
];

/// Files at least this big load on a thread of their own, with progress.
pub const BIG_FILE: u64 = 1 << 20;

pub enum Msg {
    Request(Value),
    /// A big file's loading progress, 0 to 1.
    Progress(u64, f64),
    /// A big file's text, or why it could not be read.
    Loaded(u64, Result<Vec<u8>, String>),
    /// What a follow watcher saw change in a document's file.
    Follow(u64, follow::Change),
    Close,
}

pub struct Session {
    tx: Sender<Msg>,
    thread: Option<JoinHandle<()>>,
}

impl Session {
    pub fn open(callback: Callback, context: usize) -> Session {
        let (tx, rx) = channel();
        let state_tx = tx.clone();
        let thread = std::thread::spawn(move || run(rx, State::new(state_tx), callback, context));
        Session { tx, thread: Some(thread) }
    }

    /// Queues a request; Err for malformed JSON or an unknown type.
    pub fn send(&self, bytes: &[u8]) -> Result<(), ()> {
        let request: Value = serde_json::from_slice(bytes).map_err(|_| ())?;
        let kind = request.get("type").and_then(Value::as_str).ok_or(())?;
        if !REQUESTS.contains(&kind) {
            return Err(());
        }
        self.tx.send(Msg::Request(request)).map_err(|_| ())
    }
}

impl Drop for Session {
    fn drop(&mut self) {
        let _ = self.tx.send(Msg::Close);
        if let Some(thread) = self.thread.take() {
            let _ = thread.join();
        }
    }
}

fn run(rx: Receiver<Msg>, mut state: State, callback: Callback, context: usize) {
    for msg in rx {
        if let Msg::Close = msg {
            break;
        }
        state.handle(msg);
        for (kind, json) in state.flush() {
            callback(context, kind, json.as_ptr(), json.len());
        }
    }
}

pub struct State {
    pub docs: Vec<Document>,
    /// Index of the active document; meaningful while docs is not empty.
    pub active: usize,
    /// The status text, such as "Saved" or why a file could not be opened.
    pub message: String,
    pub search: search::Search,
    pub investigation_open: bool,
    pub evidence_context: usize,
    pub tree: tree::Tree,
    /// True while a Save with then_quit is saving every modified document before Quit.
    pub quitting: bool,
    /// One-off updates (CopyText, SaveRequest, Quit) sent after the state updates.
    pub events: Vec<(u32, String)>,
    pub tx: Sender<Msg>,
    /// The rows the editor view last asked for.
    rows: usize,
    next_id: u64,
    untitled: usize,
    sent: [Option<String>; 5],
}

pub fn str_field<'a>(req: &'a Value, name: &str) -> Option<&'a str> {
    req.get(name).and_then(Value::as_str)
}

pub fn usize_field(req: &Value, name: &str) -> usize {
    req.get(name).and_then(Value::as_u64).unwrap_or(0) as usize
}

pub fn bool_field(req: &Value, name: &str) -> bool {
    req.get(name).and_then(Value::as_bool).unwrap_or(false)
}

impl State {
    pub fn new(tx: Sender<Msg>) -> State {
        State {
            docs: Vec::new(),
            active: 0,
            message: "Ready".into(),
            search: search::Search::default(),
            investigation_open: false,
            evidence_context: 0,
            tree: tree::Tree::default(),
            quitting: false,
            events: Vec::new(),
            tx,
            rows: 40,
            next_id: 1,
            untitled: 0,
            sent: Default::default(),
        }
    }

    /// A fresh id for a document or a version.
    pub fn next_id(&mut self) -> u64 {
        self.next_id += 1;
        self.next_id
    }

    pub fn doc(&self) -> Option<&Document> {
        self.docs.get(self.active)
    }

    pub fn doc_mut(&mut self) -> Option<&mut Document> {
        self.docs.get_mut(self.active)
    }

    /// The active document when it may be changed: not while it is still loading.
    pub fn editable(&mut self) -> Option<&mut Document> {
        self.docs.get_mut(self.active).filter(|d| d.loading.is_none())
    }

    pub fn event(&mut self, kind: u32, value: Value) {
        self.events.push((kind, value.to_string()));
    }

    pub fn handle(&mut self, msg: Msg) {
        match msg {
            Msg::Request(req) => self.request(&req),
            Msg::Progress(id, fraction) => {
                if let Some(doc) = self.docs.iter_mut().find(|d| d.id == id && d.loading.is_some()) {
                    doc.loading = Some(fraction);
                }
            }
            Msg::Loaded(id, result) => self.loaded(id, result),
            Msg::Follow(id, change) => follow::apply(self, id, change),
            Msg::Close => {}
        }
    }

    fn request(&mut self, req: &Value) {
        let text_before = self.doc().map(|d| (d.id, d.version, d.lines.len()));
        match str_field(req, "type").unwrap_or("") {
            "NewDocument" => self.new_document(),
            "Open" => {
                if let Some(path) = str_field(req, "path") {
                    self.open(Path::new(path));
                }
            }
            "SelectTab" => {
                let index = usize_field(req, "index");
                if index < self.docs.len() {
                    self.active = index;
                }
            }
            "CloseTab" => self.close_tab(usize_field(req, "index")),
            "Save" => self.save(str_field(req, "target").map(PathBuf::from), bool_field(req, "then_quit")),
            "Viewport" => {
                // One editor view shows every document, so each takes the rows it asks for.
                self.rows = usize_field(req, "rows").max(1);
                for doc in &mut self.docs {
                    doc.rows = self.rows;
                }
                if let Some(doc) = self.doc_mut() {
                    doc.first_line = usize_field(req, "first_line").min(doc.lines.len() - 1);
                }
            }
            "Text" | "Paste" => editing::text(self, req),
            "Command" => editing::command(self, req),
            "PlaceCursor" => editing::place_cursor(self, req),
            "Chord" => editing::chord(self, req),
            "Search" => search::search(self, req),
            "SearchNav" => search::nav(self, req),
            "CloseSearch" => search::close(self),
            "ReplaceAll" => search::replace_all(self, req),
            "SetLanguage" => highlight::set_language(self, req),
            "SetFollow" => follow::set_follow(self, req),
            "ToggleBookmark" => evidence::toggle_bookmark(self),
            "BookmarkNav" => evidence::bookmark_nav(self, req),
            "SetInvestigationOpen" => self.investigation_open = bool_field(req, "open"),
            "SetEvidenceContext" => self.evidence_context = usize_field(req, "context").min(evidence::MAX_CONTEXT),
            "ExportEvidence" => evidence::export(self, req),
            "SetFolder" => tree::set_folder(self, str_field(req, "path")),
            "ActivateTreeRow" => tree::activate_row(self, usize_field(req, "index")),
            _ => {}
        }
        // Matches follow the text and the active document.
        if self.doc().map(|d| (d.id, d.version, d.lines.len())) != text_before {
            search::refresh(self);
        }
    }

    pub fn new_document(&mut self) {
        self.untitled += 1;
        let label = if self.untitled == 1 { "Untitled".to_string() } else { format!("Untitled {}", self.untitled) };
        let id = self.next_id();
        self.push(Document::new(id, label, None, Vec::new(), cfg!(windows)));
    }

    /// Adds a document as the active tab.
    fn push(&mut self, mut doc: Document) {
        doc.rows = self.rows;
        self.docs.push(doc);
        self.active = self.docs.len() - 1;
    }

    /// Opens a file as a new active tab, or activates its tab when it is open already. A big
    /// file loads on a thread of its own while its tab shows the progress.
    pub fn open(&mut self, path: &Path) {
        let path = std::path::absolute(path).unwrap_or_else(|_| path.to_path_buf());
        if let Some(index) = self.docs.iter().position(|d| d.path.as_deref() == Some(&path)) {
            self.active = index;
            return;
        }
        let size = match std::fs::metadata(&path) {
            Ok(meta) if meta.is_file() => meta.len(),
            Ok(_) => return self.message = format!("Could not open {}: not a file", path.display()),
            Err(e) => return self.message = format!("Could not open {}: {}", path.display(), e),
        };
        let id = self.next_id();
        let mut doc = Document::new(id, file_label(&path), Some(path.clone()), Vec::new(), false);
        if size >= BIG_FILE {
            doc.loading = Some(0.0);
            self.message = format!("Loading {}", doc.label);
            let tx = self.tx.clone();
            std::thread::spawn(move || load(id, &path, size, tx));
        } else {
            match std::fs::read(&path) {
                Ok(bytes) => {
                    (doc.lines, doc.crlf) = split_text(&bytes);
                    self.message = format!("Opened {}", doc.label);
                }
                Err(e) => return self.message = format!("Could not open {}: {}", path.display(), e),
            }
        }
        self.push(doc);
    }

    fn loaded(&mut self, id: u64, result: Result<Vec<u8>, String>) {
        let Some(index) = self.docs.iter().position(|d| d.id == id) else { return };
        match result {
            Ok(bytes) => {
                let doc = &mut self.docs[index];
                (doc.lines, doc.crlf) = split_text(&bytes);
                doc.loading = None;
                self.message = format!("Opened {}", self.docs[index].label);
                if index == self.active {
                    search::refresh(self);
                }
            }
            Err(e) => {
                self.message = e;
                self.close_tab(index);
            }
        }
    }

    pub fn close_tab(&mut self, index: usize) {
        if index >= self.docs.len() {
            return;
        }
        self.docs.remove(index);
        if index < self.active || self.active >= self.docs.len() {
            self.active = self.active.saturating_sub(1);
        }
    }

    /// Save: a target saves the active document as that file; no target saves it to its own
    /// path, or asks the shell for one. With then_quit every modified document is saved in turn
    /// and Quit follows.
    fn save(&mut self, target: Option<PathBuf>, then_quit: bool) {
        self.quitting = then_quit;
        if self.doc().map_or(true, |d| d.loading.is_some()) || (then_quit && target.is_none()) {
            return self.finish_quit();
        }
        let path = match target.or_else(|| self.doc().unwrap().path.clone()) {
            Some(path) => path,
            None => return self.ask_for_path(),
        };
        if self.write(self.active, path) {
            self.finish_quit();
        }
    }

    fn ask_for_path(&mut self) {
        let label = &self.doc().unwrap().label;
        let suggested = if Path::new(label).extension().is_some() { label.clone() } else { format!("{label}.txt") };
        let then_quit = self.quitting;
        self.event(SAVE_REQUEST, json!({ "suggested": suggested, "then_quit": then_quit }));
    }

    /// Writes a document to `path`, which becomes its path, label and language; false, with the
    /// reason in the status text, when the write fails.
    fn write(&mut self, index: usize, path: PathBuf) -> bool {
        let doc = &mut self.docs[index];
        match doc.write(&path) {
            Ok(()) => {
                if doc.path.as_ref() != Some(&path) {
                    doc.label = file_label(&path);
                    doc.language = highlight::detect(&path);
                    doc.path = Some(path);
                }
                doc.saved_version = doc.version;
                self.message = format!("Saved {}", doc.label);
                true
            }
            Err(e) => {
                self.message = format!("Could not save {}: {}", path.display(), e);
                self.quitting = false;
                false
            }
        }
    }

    /// While quitting: saves the modified documents that have a path, asks for a path for the
    /// first untitled one, and sends Quit once none is left modified.
    fn finish_quit(&mut self) {
        if !self.quitting {
            return;
        }
        for index in 0..self.docs.len() {
            let doc = &self.docs[index];
            if !doc.modified() || doc.loading.is_some() {
                continue;
            }
            match doc.path.clone() {
                Some(path) => {
                    if !self.write(index, path) {
                        return;
                    }
                }
                None => {
                    self.active = index;
                    return self.ask_for_path();
                }
            }
        }
        self.quitting = false;
        self.event(QUIT, json!({}));
    }

    /// The updates to send after a message: each state update whose JSON changed since it was
    /// last sent, then the one-off events.
    pub fn flush(&mut self) -> Vec<(u32, String)> {
        let current = [
            (TABS, Some(views::tabs(self))),
            (STATUS, Some(views::status(self))),
            (VIEWPORT, Some(views::viewport(self))),
            (INVESTIGATION, evidence::investigation(self)),
            (TREE, Some(tree::json(self))),
        ];
        let mut out = Vec::new();
        for (slot, (kind, value)) in current.into_iter().enumerate() {
            let Some(value) = value else { continue };
            let text = value.to_string();
            if self.sent[slot].as_deref() != Some(text.as_str()) {
                self.sent[slot] = Some(text.clone());
                out.push((kind, text));
            }
        }
        out.append(&mut self.events);
        out
    }
}

/// Reads a big file in chunks on its own thread, posting progress and then the bytes.
fn load(id: u64, path: &Path, size: u64, tx: Sender<Msg>) {
    use std::io::Read;
    let read = || -> std::io::Result<Vec<u8>> {
        let mut file = std::fs::File::open(path)?;
        let mut bytes = Vec::with_capacity(size as usize);
        let mut chunk = vec![0; 1 << 18];
        loop {
            let n = file.read(&mut chunk)?;
            if n == 0 {
                return Ok(bytes);
            }
            bytes.extend_from_slice(&chunk[..n]);
            let _ = tx.send(Msg::Progress(id, (bytes.len() as f64 / size.max(1) as f64).min(1.0)));
        }
    };
    let result = read().map_err(|e| format!("Could not open {}: {}", path.display(), e));
    let _ = tx.send(Msg::Loaded(id, result));
}
