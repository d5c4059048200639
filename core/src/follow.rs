//! Follow: a thread watches a document's file and posts what was appended, or that the file got
//! shorter, back to the session, which adds the text at the end of the document and keeps the
//! cursor and view there.
use crate::document::split_text;
use crate::search;
use crate::session::{bool_field, Msg, State};
use serde_json::Value;
use std::io::{Read, Seek, SeekFrom};
use std::path::{Path, PathBuf};
use std::sync::atomic::{AtomicBool, Ordering};
use std::sync::mpsc::Sender;
use std::sync::Arc;
use std::time::Duration;

/// How often the watcher looks at the file's length.
const POLL: Duration = Duration::from_millis(150);

/// A running watcher; dropping it (Off, or closing the tab) stops the thread.
pub struct Watch {
    stop: Arc<AtomicBool>,
}

impl Drop for Watch {
    fn drop(&mut self) {
        self.stop.store(true, Ordering::Relaxed);
    }
}

/// What the watcher saw change in the file.
pub enum Change {
    /// The bytes written past the end it knew.
    Appended(Vec<u8>),
    /// The file got shorter: its whole new text, read by the watcher so that nothing written
    /// after the read is taken in twice.
    Shrunk(Vec<u8>),
}

/// SetFollow {on}: starts or stops watching the active document's file.
pub fn set_follow(state: &mut State, req: &Value) {
    let on = bool_field(req, "on");
    let tx = state.tx.clone();
    let Some(doc) = state.doc_mut() else { return };
    if !on {
        doc.follow = None;
        return;
    }
    if doc.follow.is_some() {
        return;
    }
    let Some(path) = doc.path.clone() else {
        state.message = "Only a file saved on disk can be followed".into();
        return;
    };
    // An unmodified document holds the file as it was read, so watching from its size also
    // takes in what was appended since it was opened. Otherwise watch from the file's end now.
    let known = if !doc.modified() && doc.loading.is_none() {
        doc.size()
    } else {
        std::fs::metadata(&path).map_or(0, |m| m.len())
    };
    let stop = Arc::new(AtomicBool::new(false));
    let (id, flag) = (doc.id, stop.clone());
    std::thread::spawn(move || watch(id, path, known, flag, tx));
    doc.follow = Some(Watch { stop });
}

/// Polls the file's length until stopped or the session is gone, posting each change.
fn watch(id: u64, path: PathBuf, mut known: u64, stop: Arc<AtomicBool>, tx: Sender<Msg>) {
    loop {
        std::thread::sleep(POLL);
        if stop.load(Ordering::Relaxed) {
            return;
        }
        let Ok(len) = std::fs::metadata(&path).map(|m| m.len()) else { continue };
        let change = if len < known {
            let Ok(mut bytes) = std::fs::read(&path) else { continue };
            bytes.truncate(complete(&bytes));
            known = bytes.len() as u64;
            Change::Shrunk(bytes)
        } else if len > known {
            let Ok(mut bytes) = read_from(&path, known) else { continue };
            bytes.truncate(complete(&bytes));
            if bytes.is_empty() {
                continue;
            }
            known += bytes.len() as u64;
            Change::Appended(bytes)
        } else {
            continue;
        };
        if tx.send(Msg::Follow(id, change)).is_err() {
            return;
        }
    }
}

fn read_from(path: &Path, offset: u64) -> std::io::Result<Vec<u8>> {
    let mut file = std::fs::File::open(path)?;
    file.seek(SeekFrom::Start(offset))?;
    let mut bytes = Vec::new();
    file.read_to_end(&mut bytes)?;
    Ok(bytes)
}

/// How many bytes can be taken in now: a writer may have stopped in the middle of a UTF-8
/// character or between the "\r" and "\n" of a line break, and that tail waits for the next poll.
fn complete(bytes: &[u8]) -> usize {
    let mut end = bytes.len();
    for i in (bytes.len().saturating_sub(3)..bytes.len()).rev() {
        let b = bytes[i];
        if b & 0xC0 != 0x80 {
            let need = match b {
                0xF0.. => 4,
                0xE0.. => 3,
                0xC0.. => 2,
                _ => 1,
            };
            if bytes.len() - i < need {
                end = i;
            }
            break;
        }
    }
    if end > 0 && bytes[end - 1] == b'\r' {
        end -= 1;
    }
    end
}

/// Takes a watcher's change into its document on the session thread: appended text goes at the
/// end without an undo step (an unmodified document stays unmodified); a shorter file replaces
/// the text. The cursor and view go to the end.
pub fn apply(state: &mut State, id: u64, change: Change) {
    // Changes still queued after follow was turned off are dropped.
    let Some(index) = state.docs.iter().position(|d| d.id == id && d.follow.is_some()) else { return };
    let version = state.next_id();
    let doc = &mut state.docs[index];
    match change {
        Change::Appended(bytes) => {
            let (lines, crlf) = split_text(&bytes);
            doc.crlf |= crlf;
            let end = doc.end();
            doc.replace(end, end, &lines.join("\n"));
        }
        Change::Shrunk(bytes) => {
            let (lines, crlf) = split_text(&bytes);
            // The file now is the document: the old history no longer fits its text.
            let mut bookmarks = std::mem::take(&mut doc.bookmarks);
            let end = doc.end();
            doc.replace(Default::default(), end, &lines.join("\n"));
            bookmarks.retain(|&b| b < doc.lines.len());
            doc.bookmarks = bookmarks;
            doc.crlf = crlf;
            doc.undo.clear();
            doc.redo.clear();
            doc.version = version;
            doc.saved_version = version;
        }
    }
    doc.cursor = doc.end();
    doc.anchor = doc.cursor;
    doc.goal_column = None;
    doc.scroll_to_cursor();
    if index == state.active {
        search::refresh(state);
    }
}
