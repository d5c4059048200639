//! Languages: the names the status-bar menu offers, detection from a file's name, and the styled
//! runs of a line (styles as Palette.ForStyle numbers them). Each line is styled on its own, so a
//! construct that spans lines (a block comment, a tag's attributes) is guessed from the line.
use crate::session::{str_field, State};
use regex::Regex;
use serde_json::Value;
use std::path::Path;
use std::sync::OnceLock;

// Palette.ForStyle's numbers.
const PLAIN: u8 = 0;
const KEYWORD: u8 = 1;
const STRING: u8 = 2;
const FUNCTION: u8 = 3;
const COMMENT: u8 = 4;
const NUMBER: u8 = 5;
const ERROR: u8 = 6;
const WARN: u8 = 7;
const TYPE: u8 = 8;
const TIME: u8 = 9;
const OPERATOR: u8 = 10;

/// A language the menu offers, with the file extensions (lower case) that select it.
pub struct Language {
    pub name: &'static str,
    pub extensions: &'static [&'static str],
}

/// The menu's languages; the first, plain text, is every document's default.
pub static LANGUAGES: &[Language] = &[
    Language { name: "Plain Text", extensions: &["txt"] },
    Language { name: "Log", extensions: &["log"] },
    Language { name: "C#", extensions: &["cs", "csx"] },
    Language { name: "C/C++", extensions: &["c", "h", "cpp", "hpp", "cc", "cxx"] },
    Language { name: "Rust", extensions: &["rs"] },
    Language { name: "Python", extensions: &["py", "pyw"] },
    Language { name: "JavaScript", extensions: &["js", "mjs", "cjs", "jsx", "ts", "tsx"] },
    Language { name: "JSON", extensions: &["json"] },
    Language { name: "XML", extensions: &["xml", "xaml", "csproj", "props", "config", "svg", "html", "htm"] },
    Language { name: "SQL", extensions: &["sql"] },
    Language { name: "Shell", extensions: &["sh", "bash", "zsh"] },
];

/// The language index for a file's name; 0 (plain text) when none fits. Rotated logs such as
/// "app.log.1" count as logs.
pub fn detect(path: &Path) -> usize {
    let name = path.file_name().map(|n| n.to_string_lossy().to_lowercase()).unwrap_or_default();
    if name.contains(".log.") {
        return 1;
    }
    let Some((_, ext)) = name.rsplit_once('.') else { return 0 };
    LANGUAGES.iter().position(|l| l.extensions.contains(&ext)).unwrap_or(0)
}

/// `SetLanguage {choice}`: the active document's language, by its menu name.
pub fn set_language(state: &mut State, req: &Value) {
    let Some(choice) = str_field(req, "choice") else { return };
    let Some(index) = LANGUAGES.iter().position(|l| l.name.eq_ignore_ascii_case(choice)) else { return };
    if let Some(doc) = state.doc_mut() {
        doc.language = index;
    }
}

/// A line split into (text, style) runs whose texts joined give the line.
pub fn runs(language: usize, text: &str) -> Vec<(String, u8)> {
    let mut out = Runs(Vec::new());
    match LANGUAGES.get(language).map_or("", |l| l.name) {
        "Log" => log(text, &mut out),
        "XML" => xml(text, &mut out),
        "C#" => code(&CSHARP, text, &mut out),
        "C/C++" => code(&CPP, text, &mut out),
        "Rust" => code(&RUST, text, &mut out),
        "Python" => code(&PYTHON, text, &mut out),
        "JavaScript" => code(&JAVASCRIPT, text, &mut out),
        "JSON" => code(&JSON, text, &mut out),
        "SQL" => code(&SQL, text, &mut out),
        "Shell" => code(&SHELL, text, &mut out),
        _ => out.push(text, PLAIN),
    }
    out.0
}

/// Runs being built; neighbours of one style merge.
struct Runs(Vec<(String, u8)>);

impl Runs {
    fn push(&mut self, text: &str, style: u8) {
        if text.is_empty() {
            return;
        }
        match self.0.last_mut() {
            Some((last, s)) if *s == style => last.push_str(text),
            _ => self.0.push((text.to_string(), style)),
        }
    }
}

/// What the source tokenizer needs to know about a language.
struct Syntax {
    keywords: &'static [&'static str],
    /// Builtin type names; capitalized names count as types anyway.
    types: &'static [&'static str],
    line_comments: &'static [&'static str],
    /// `/* ... */` comments, and doc-comment continuation lines starting with "* ".
    block_comments: bool,
    quotes: &'static [u8],
    ignore_case: bool,
    /// JSON: a string followed by ':' is a key, styled as a function name.
    keys: bool,
    /// Rust: a ' that does not close a character literal is a lifetime.
    lifetimes: bool,
    /// A line starting with '#' is a preprocessor directive.
    preprocessor: bool,
}

/// What most languages share; each syntax below says how it differs.
const C_LIKE: Syntax = Syntax {
    keywords: &[],
    types: &[],
    line_comments: &["//"],
    block_comments: true,
    quotes: b"\"'",
    ignore_case: false,
    keys: false,
    lifetimes: false,
    preprocessor: false,
};

const C_TYPES: &[&str] = &["bool", "char", "double", "float", "int", "long", "short", "void", "unsigned", "signed", "auto", "size_t"];

static CSHARP: Syntax = Syntax {
    keywords: &[
        "abstract", "as", "async", "await", "base", "break", "case", "catch", "class", "const", "continue", "default",
        "delegate", "do", "else", "enum", "event", "false", "finally", "for", "foreach", "get", "if", "in", "init",
        "interface", "internal", "is", "lock", "namespace", "new", "null", "out", "override", "params", "private",
        "protected", "public", "readonly", "record", "ref", "required", "return", "sealed", "set", "static", "struct",
        "switch", "this", "throw", "true", "try", "typeof", "using", "var", "virtual", "when", "where", "while", "yield",
    ],
    types: &["bool", "byte", "char", "decimal", "double", "float", "int", "long", "object", "sbyte", "short", "string", "uint", "ulong", "ushort", "void", "nint", "nuint"],
    preprocessor: true,
    ..C_LIKE
};

static CPP: Syntax = Syntax {
    keywords: &[
        "break", "case", "catch", "class", "const", "constexpr", "continue", "default", "delete", "do", "else", "enum",
        "extern", "false", "for", "goto", "if", "inline", "namespace", "new", "nullptr", "operator", "private",
        "protected", "public", "return", "sizeof", "static", "struct", "switch", "template", "this", "throw", "true",
        "try", "typedef", "typename", "union", "using", "virtual", "volatile", "while",
    ],
    types: C_TYPES,
    preprocessor: true,
    ..C_LIKE
};

static RUST: Syntax = Syntax {
    keywords: &[
        "as", "async", "await", "break", "const", "continue", "crate", "dyn", "else", "enum", "extern", "false", "fn",
        "for", "if", "impl", "in", "let", "loop", "match", "mod", "move", "mut", "pub", "ref", "return", "self", "static",
        "struct", "super", "trait", "true", "type", "unsafe", "use", "where", "while",
    ],
    types: &["bool", "char", "f32", "f64", "i8", "i16", "i32", "i64", "i128", "isize", "str", "u8", "u16", "u32", "u64", "u128", "usize"],
    lifetimes: true,
    ..C_LIKE
};

static PYTHON: Syntax = Syntax {
    keywords: &[
        "and", "as", "assert", "async", "await", "break", "class", "continue", "def", "del", "elif", "else", "except",
        "False", "finally", "for", "from", "global", "if", "import", "in", "is", "lambda", "None", "nonlocal", "not",
        "or", "pass", "raise", "return", "self", "True", "try", "while", "with", "yield",
    ],
    types: &["bool", "bytes", "dict", "float", "int", "list", "object", "set", "str", "tuple"],
    line_comments: &["#"],
    block_comments: false,
    ..C_LIKE
};

static JAVASCRIPT: Syntax = Syntax {
    keywords: &[
        "async", "await", "break", "case", "catch", "class", "const", "continue", "default", "delete", "do", "else",
        "export", "extends", "false", "finally", "for", "from", "function", "if", "import", "in", "instanceof",
        "interface", "let", "new", "null", "of", "return", "static", "super", "switch", "this", "throw", "true", "try",
        "type", "typeof", "undefined", "var", "void", "while", "yield",
    ],
    types: &["any", "boolean", "number", "string", "unknown", "never", "object"],
    quotes: b"\"'`",
    ..C_LIKE
};

static JSON: Syntax = Syntax {
    keywords: &["true", "false", "null"],
    block_comments: false,
    quotes: b"\"",
    keys: true,
    ..C_LIKE
};

static SQL: Syntax = Syntax {
    keywords: &[
        "add", "all", "alter", "and", "as", "asc", "begin", "between", "by", "case", "commit", "create", "delete", "desc",
        "distinct", "drop", "else", "end", "exists", "from", "group", "having", "if", "in", "index", "inner", "insert",
        "into", "is", "join", "key", "left", "like", "limit", "not", "null", "on", "or", "order", "outer", "primary",
        "right", "select", "set", "table", "then", "union", "update", "values", "view", "when", "where", "with",
    ],
    types: &["bigint", "bit", "blob", "char", "date", "datetime", "decimal", "float", "int", "integer", "nvarchar", "real", "text", "varchar"],
    line_comments: &["--"],
    quotes: b"'\"",
    ignore_case: true,
    ..C_LIKE
};

static SHELL: Syntax = Syntax {
    keywords: &[
        "case", "do", "done", "elif", "else", "esac", "exit", "export", "fi", "for", "function", "if", "in", "local",
        "return", "then", "until", "while",
    ],
    line_comments: &["#"],
    block_comments: false,
    ..C_LIKE
};

fn is_word(b: u8) -> bool {
    b.is_ascii_alphanumeric() || b == b'_' || b == b'$' || b >= 0x80
}

/// The next byte after `at` that is not a space or tab.
fn next_non_space(bytes: &[u8], at: usize) -> Option<u8> {
    bytes[at..].iter().copied().find(|b| *b != b' ' && *b != b'\t')
}

/// Styles source code: comments, strings, numbers, keywords, types, function names (a name
/// before "(") and operators. Splits happen only at ASCII bytes, so every run is whole UTF-8.
fn code(syntax: &Syntax, text: &str, out: &mut Runs) {
    let bytes = text.as_bytes();
    let trimmed = text.trim_start();
    if syntax.block_comments && (trimmed == "*" || trimmed.starts_with("* ") || trimmed.starts_with("*/")) {
        return out.push(text, COMMENT);
    }
    let mut i = 0;
    while i < bytes.len() {
        let b = bytes[i];
        let rest = &text[i..];
        // A '#' comment needs a word break before it, so shell's $# and ${#x} are no comments.
        let comment = syntax.line_comments.iter().any(|c| rest.starts_with(c))
            && !(b == b'#' && i > 0 && (is_word(bytes[i - 1]) || bytes[i - 1] == b'{'));
        if comment {
            return out.push(rest, COMMENT);
        }
        if syntax.block_comments && rest.starts_with("/*") {
            let end = rest[2..].find("*/").map_or(rest.len(), |e| e + 4);
            out.push(&rest[..end], COMMENT);
            i += end;
            continue;
        }
        let start = i;
        if syntax.preprocessor && b == b'#' && text[..i].trim().is_empty() {
            i += 1;
            while i < bytes.len() && is_word(bytes[i]) {
                i += 1;
            }
            out.push(&text[start..i], KEYWORD);
        } else if syntax.quotes.contains(&b) {
            if syntax.lifetimes && b == b'\'' && !is_char_literal(rest) {
                out.push("'", OPERATOR);
                i += 1;
                continue;
            }
            i += 1;
            while i < bytes.len() && bytes[i] != b {
                i += if bytes[i] == b'\\' { 2 } else { 1 };
            }
            i = (i + 1).min(bytes.len());
            let key = syntax.keys && next_non_space(bytes, i) == Some(b':');
            out.push(&text[start..i], if key { FUNCTION } else { STRING });
        } else if b.is_ascii_digit() {
            while i < bytes.len() && (bytes[i].is_ascii_alphanumeric() || bytes[i] == b'_' || (bytes[i] == b'.' && bytes.get(i + 1).is_some_and(u8::is_ascii_digit))) {
                i += 1;
            }
            out.push(&text[start..i], NUMBER);
        } else if is_word(b) {
            while i < bytes.len() && is_word(bytes[i]) {
                i += 1;
            }
            let word = &text[start..i];
            let listed = |list: &[&str]| list.iter().any(|k| if syntax.ignore_case { k.eq_ignore_ascii_case(word) } else { *k == word });
            let style = if listed(syntax.keywords) {
                KEYWORD
            } else if listed(syntax.types) {
                TYPE
            } else if next_non_space(bytes, i) == Some(b'(') {
                FUNCTION
            } else if word.as_bytes()[0].is_ascii_uppercase() {
                TYPE
            } else {
                PLAIN
            };
            out.push(word, style);
        } else {
            i += 1;
            let style = if b"+-*/%=<>!&|^~?:".contains(&b) { OPERATOR } else { PLAIN };
            out.push(&text[start..i], style);
        }
    }
}

/// Whether the ' that starts `rest` opens a character literal ('x' or '\n') rather than a Rust
/// lifetime ('a): an escape, or one scalar and then the closing quote.
fn is_char_literal(rest: &str) -> bool {
    let mut chars = rest[1..].chars();
    match chars.next() {
        Some('\\') => true,
        Some(_) => chars.next() == Some('\''),
        None => false,
    }
}

/// Styles markup: comments, tag names, attribute names, attribute values and entities. A line
/// that starts with an attribute (or the end of a tag) continues a tag from the line above.
fn xml(text: &str, out: &mut Runs) {
    let bytes = text.as_bytes();
    let trimmed = text.trim_start();
    let attribute = trimmed.find('=').is_some_and(|e| {
        let name = trimmed[..e].trim_end();
        !name.is_empty() && name.bytes().all(|b| is_word(b) || b == b':' || b == b'-' || b == b'.')
    });
    let mut in_tag = attribute || trimmed.starts_with('>') || trimmed.starts_with("/>");
    let mut i = 0;
    while i < bytes.len() {
        let start = i;
        let rest = &text[i..];
        if let Some(body) = rest.strip_prefix("<!--") {
            i += body.find("-->").map_or(rest.len(), |e| e + 7);
            out.push(&text[start..i], COMMENT);
        } else if bytes[i] == b'<' {
            i += 1;
            while i < bytes.len() && matches!(bytes[i], b'/' | b'?' | b'!') {
                i += 1;
            }
            out.push(&text[start..i], OPERATOR);
            let name = i;
            while i < bytes.len() && (is_word(bytes[i]) || matches!(bytes[i], b':' | b'-' | b'.')) {
                i += 1;
            }
            out.push(&text[name..i], KEYWORD);
            in_tag = true;
        } else if in_tag && (rest.starts_with("/>") || rest.starts_with("?>") || bytes[i] == b'>') {
            i += if bytes[i] == b'>' { 1 } else { 2 };
            out.push(&text[start..i], OPERATOR);
            in_tag = false;
        } else if in_tag && (bytes[i] == b'"' || bytes[i] == b'\'') {
            i += 1 + rest[1..].find(bytes[start] as char).map_or(rest.len() - 1, |e| e + 1);
            out.push(&text[start..i], STRING);
        } else if in_tag && is_word(bytes[i]) {
            while i < bytes.len() && (is_word(bytes[i]) || matches!(bytes[i], b':' | b'-' | b'.')) {
                i += 1;
            }
            out.push(&text[start..i], FUNCTION);
        } else if !in_tag && bytes[i] == b'&' {
            i += rest.find(';').filter(|&e| e < 12).map_or(1, |e| e + 1);
            out.push(&text[start..i], NUMBER);
        } else {
            i += 1;
            // Keep multi-byte scalars whole.
            while i < bytes.len() && !text.is_char_boundary(i) {
                i += 1;
            }
            out.push(&text[start..i], if in_tag && bytes[start] == b'=' { OPERATOR } else { PLAIN });
        }
    }
}

/// Timestamps such as 2024-01-02 10:11:12, 2024-01-02T10:11:12.345Z, 2024/01/02 or 10:11:12.345.
fn timestamps() -> &'static Regex {
    static RE: OnceLock<Regex> = OnceLock::new();
    RE.get_or_init(|| {
        Regex::new(concat!(
            r"\b[0-9]{4}[-/][0-9]{2}[-/][0-9]{2}(?:[T ][0-9]{2}:[0-9]{2}(?::[0-9]{2})?(?:[.,][0-9]+)?(?:Z|[+-][0-9]{2}:?[0-9]{2})?)?",
            r"|\b[0-9]{1,2}:[0-9]{2}:[0-9]{2}(?:[.,][0-9]+)?\b",
        ))
        .unwrap()
    })
}

/// How severe a log line is: ERROR for error lines, WARN for warnings, PLAIN otherwise. Upper
/// case levels count anywhere; other spellings only where a level stands ("[Error]", "error:",
/// "level=warn"), so that a message that mentions an error does not turn red. Exception and
/// error type names and stack frames ("   at X.Y()") count as errors.
fn severity(text: &str) -> u8 {
    let trimmed = text.trim_start();
    if text.len() > trimmed.len() && trimmed.starts_with("at ") && trimmed.contains('(') {
        return ERROR;
    }
    let bytes = text.as_bytes();
    let mut level = PLAIN;
    let mut i = 0;
    while i < bytes.len() {
        if !bytes[i].is_ascii_alphabetic() {
            i += 1;
            continue;
        }
        let start = i;
        while i < bytes.len() && bytes[i].is_ascii_alphanumeric() {
            i += 1;
        }
        let word = &text[start..i];
        let before = if start > 0 { bytes[start - 1] } else { b' ' };
        let after = bytes.get(i).copied().unwrap_or(b' ');
        let marked = matches!(before, b'[' | b'=' | b'<' | b'(') || matches!(after, b':' | b']' | b'>' | b')');
        let upper = word.bytes().all(|b| b.is_ascii_uppercase());
        let is = |names: &[&str]| names.iter().any(|n| n.eq_ignore_ascii_case(word)) && (upper || marked);
        if is(&["error", "err", "fatal", "critical", "crit", "severe", "panic", "emerg"])
            || word == "Traceback"
            || (word.len() > 5 && word.as_bytes()[0].is_ascii_uppercase() && (word.ends_with("Exception") || word.ends_with("Error")))
        {
            return ERROR;
        }
        if is(&["warn", "warning"]) {
            level = WARN;
        }
    }
    level
}

/// Styles a log line: error and warning lines whole in their color, timestamps, and on other
/// lines numbers and the lesser levels (INFO, DEBUG, TRACE).
fn log(text: &str, out: &mut Runs) {
    let level = severity(text);
    let mut last = 0;
    for m in timestamps().find_iter(text) {
        log_words(&text[last..m.start()], level, out);
        out.push(m.as_str(), TIME);
        last = m.end();
    }
    log_words(&text[last..], level, out);
}

fn log_words(text: &str, level: u8, out: &mut Runs) {
    if level != PLAIN {
        return out.push(text, level);
    }
    let bytes = text.as_bytes();
    let mut i = 0;
    while i < bytes.len() {
        let start = i;
        if is_word(bytes[i]) {
            while i < bytes.len() && (is_word(bytes[i]) || (bytes[i] == b'.' && bytes.get(i + 1).is_some_and(|b| is_word(*b)))) {
                i += 1;
            }
            let word = &text[start..i];
            let style = if bytes[start].is_ascii_digit() {
                NUMBER
            } else if ["INFO", "DEBUG", "TRACE", "NOTICE", "VERBOSE", "Info", "Information", "Debug", "Trace", "Verbose"].contains(&word) {
                KEYWORD
            } else {
                PLAIN
            };
            out.push(word, style);
        } else {
            i += 1;
            out.push(&text[start..i], PLAIN);
        }
    }
}
