//! One open document: its lines, where it lives on disk, cursor and selection, undo history,
//! bookmarks and language. Positions are (line, column) with the column in Unicode scalars.
use std::cell::Cell;
use std::collections::BTreeSet;
use std::path::{Path, PathBuf};

#[derive(Clone, Copy, Debug, Default, PartialEq, Eq, PartialOrd, Ord)]
pub struct Pos {
    pub line: usize,
    pub column: usize,
}

impl Pos {
    pub fn new(line: usize, column: usize) -> Pos {
        Pos { line, column }
    }
}

/// One undoable step: `removed` was replaced by `inserted` at `start`.
pub struct Edit {
    pub start: Pos,
    pub removed: String,
    pub inserted: String,
    /// Cursor and anchor before the step, restored by undo.
    pub before: (Pos, Pos),
    pub version_before: u64,
    pub version_after: u64,
}

pub struct Document {
    pub id: u64,
    pub lines: Vec<String>,
    pub path: Option<PathBuf>,
    pub label: String,
    pub crlf: bool,
    pub cursor: Pos,
    /// Where the selection started; equal to the cursor when nothing is selected.
    pub anchor: Pos,
    /// The column that up and down keep while they pass shorter lines.
    pub goal_column: Option<usize>,
    pub first_line: usize,
    pub rows: usize,
    /// Every edit gets a fresh version; the document is modified while it differs from the
    /// version last saved.
    pub version: u64,
    pub saved_version: u64,
    pub undo: Vec<Edit>,
    pub redo: Vec<Edit>,
    pub bookmarks: BTreeSet<usize>,
    /// Index into highlight::LANGUAGES.
    pub language: usize,
    /// Some(fraction) while a big file is still loading; the document is read-only then.
    pub loading: Option<f64>,
    /// Set while follow watches the file; dropping it stops the watcher.
    pub follow: Option<crate::follow::Watch>,
    longest: Cell<Option<usize>>,
}

/// Reads a file as UTF-8 (invalid bytes replaced) into lines, noting a CRLF line ending.
pub fn split_text(bytes: &[u8]) -> (Vec<String>, bool) {
    let text = String::from_utf8_lossy(bytes);
    let crlf = text.contains("\r\n");
    let lines = text.split('\n').map(|l| l.strip_suffix('\r').unwrap_or(l).to_string()).collect();
    (lines, crlf)
}

pub fn file_label(path: &Path) -> String {
    path.file_name().map(|n| n.to_string_lossy().into_owned()).unwrap_or_else(|| path.display().to_string())
}

impl Document {
    pub fn new(id: u64, label: String, path: Option<PathBuf>, lines: Vec<String>, crlf: bool) -> Document {
        let language = path.as_deref().map_or(0, crate::highlight::detect);
        Document {
            id,
            lines: if lines.is_empty() { vec![String::new()] } else { lines },
            path,
            label,
            crlf,
            cursor: Pos::default(),
            anchor: Pos::default(),
            goal_column: None,
            first_line: 0,
            rows: 40,
            version: 0,
            saved_version: 0,
            undo: Vec::new(),
            redo: Vec::new(),
            bookmarks: BTreeSet::new(),
            language,
            loading: None,
            follow: None,
            longest: Cell::new(None),
        }
    }

    pub fn modified(&self) -> bool {
        self.version != self.saved_version
    }

    pub fn line_len(&self, line: usize) -> usize {
        self.lines.get(line).map_or(0, |l| l.chars().count())
    }

    pub fn end(&self) -> Pos {
        let line = self.lines.len() - 1;
        Pos::new(line, self.line_len(line))
    }

    pub fn clamp(&self, pos: Pos) -> Pos {
        let line = pos.line.min(self.lines.len() - 1);
        Pos::new(line, pos.column.min(self.line_len(line)))
    }

    /// The ordered selection, or None when the cursor and anchor meet.
    pub fn selection(&self) -> Option<(Pos, Pos)> {
        match self.cursor.cmp(&self.anchor) {
            std::cmp::Ordering::Equal => None,
            std::cmp::Ordering::Less => Some((self.cursor, self.anchor)),
            std::cmp::Ordering::Greater => Some((self.anchor, self.cursor)),
        }
    }

    pub fn text(&self) -> String {
        self.lines.join("\n")
    }

    /// The text between two positions, lines joined with "\n".
    pub fn slice(&self, start: Pos, end: Pos) -> String {
        if start.line == end.line {
            let line = &self.lines[start.line];
            return line[byte_at(line, start.column)..byte_at(line, end.column)].to_string();
        }
        let first = &self.lines[start.line];
        let mut out = first[byte_at(first, start.column)..].to_string();
        for line in &self.lines[start.line + 1..end.line] {
            out.push('\n');
            out.push_str(line);
        }
        let last = &self.lines[end.line];
        out.push('\n');
        out.push_str(&last[..byte_at(last, end.column)]);
        out
    }

    /// Replaces the text between two ordered positions with `text` ("\n" splits lines) and
    /// returns the position after the inserted text. Bookmarks below the change move with their
    /// lines. No undo step is recorded here; see `edit`.
    pub fn replace(&mut self, start: Pos, end: Pos, text: &str) -> Pos {
        let tail = {
            let last = &self.lines[end.line];
            last[byte_at(last, end.column)..].to_string()
        };
        let head = {
            let first = &self.lines[start.line];
            first[..byte_at(first, start.column)].to_string()
        };
        let mut new_lines: Vec<String> = text.split('\n').map(str::to_string).collect();
        let last = new_lines.len() - 1;
        let after = Pos::new(start.line + last, new_lines[last].chars().count() + if last == 0 { start.column } else { 0 });
        new_lines[0].insert_str(0, &head);
        new_lines[last].push_str(&tail);
        let added = new_lines.len();
        self.lines.splice(start.line..=end.line, new_lines);
        let removed = end.line - start.line + 1;
        if added != removed {
            let moved: Vec<usize> = self.bookmarks.iter().copied().filter(|&b| b > start.line).collect();
            for b in &moved {
                self.bookmarks.remove(b);
            }
            for b in moved {
                if b > end.line {
                    self.bookmarks.insert(b + added - removed);
                }
            }
        }
        self.longest.set(None);
        after
    }

    /// Replaces the selection (or inserts at the cursor) with `text` as one undoable step and puts
    /// the cursor after it.
    pub fn edit(&mut self, text: &str, version: u64) {
        let (start, end) = self.selection().unwrap_or((self.cursor, self.cursor));
        self.edit_range(start, end, text, version);
    }

    /// Replaces the text between two ordered positions as one undoable step.
    pub fn edit_range(&mut self, start: Pos, end: Pos, text: &str, version: u64) {
        let removed = self.slice(start, end);
        let before = (self.cursor, self.anchor);
        let after = self.replace(start, end, text);
        self.undo.push(Edit { start, removed, inserted: text.to_string(), before, version_before: self.version, version_after: version });
        self.redo.clear();
        self.version = version;
        self.cursor = after;
        self.anchor = after;
        self.goal_column = None;
    }

    /// Steps back through the edits; false when there is nothing to undo.
    pub fn undo(&mut self) -> bool {
        let Some(edit) = self.undo.pop() else { return false };
        let end = self.end_of(edit.start, &edit.inserted);
        self.replace(edit.start, end, &edit.removed);
        (self.cursor, self.anchor) = edit.before;
        self.version = edit.version_before;
        self.redo.push(edit);
        true
    }

    /// Steps forward again through undone edits; false when there is nothing to redo.
    pub fn redo(&mut self) -> bool {
        let Some(edit) = self.redo.pop() else { return false };
        let end = self.end_of(edit.start, &edit.removed);
        let after = self.replace(edit.start, end, &edit.inserted);
        self.cursor = after;
        self.anchor = after;
        self.version = edit.version_after;
        self.undo.push(edit);
        true
    }

    /// Where `text` ends when it stands at `start`.
    fn end_of(&self, start: Pos, text: &str) -> Pos {
        match text.rfind('\n') {
            None => Pos::new(start.line, start.column + text.chars().count()),
            Some(i) => Pos::new(start.line + text.matches('\n').count(), text[i + 1..].chars().count()),
        }
    }

    /// Moves first_line so that the cursor's line is among the rows last asked for.
    pub fn scroll_to_cursor(&mut self) {
        let rows = self.rows.max(1);
        if self.cursor.line < self.first_line {
            self.first_line = self.cursor.line;
        } else if self.cursor.line >= self.first_line + rows {
            self.first_line = self.cursor.line + 1 - rows;
        }
    }

    /// The longest line's length in scalars, cached until the text changes.
    pub fn longest_line(&self) -> usize {
        if let Some(n) = self.longest.get() {
            return n;
        }
        let mut best = 0;
        for line in &self.lines {
            // A line's byte length bounds its scalar count, so most lines need no count.
            if line.len() > best {
                best = best.max(line.chars().count());
            }
        }
        self.longest.set(Some(best));
        best
    }

    /// The bytes the document takes on disk with its line ending.
    pub fn size(&self) -> u64 {
        let breaks = (self.lines.len() - 1) * if self.crlf { 2 } else { 1 };
        (self.lines.iter().map(String::len).sum::<usize>() + breaks) as u64
    }

    /// Writes the text with its line ending to `path`.
    pub fn write(&self, path: &Path) -> std::io::Result<()> {
        std::fs::write(path, self.lines.join(if self.crlf { "\r\n" } else { "\n" }))
    }
}

/// The byte index of scalar `column` in `line`, or its length past the end.
pub fn byte_at(line: &str, column: usize) -> usize {
    line.char_indices().nth(column).map_or(line.len(), |(i, _)| i)
}
