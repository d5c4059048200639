//! Languages: the names the status-bar menu offers, detection from a file's name, and the styled
//! runs of a line (styles as Palette.ForStyle numbers them).
use crate::session::State;
use serde_json::Value;
use std::path::Path;

pub struct Language {
    pub name: &'static str,
    pub extensions: &'static [&'static str],
}

pub static LANGUAGES: &[Language] = &[Language { name: "Plain Text", extensions: &["txt"] }];

/// The language index for a file's name; 0 (plain text) when none fits.
pub fn detect(_path: &Path) -> usize {
    0
}

/// A line split into (text, style) runs whose texts joined give the line.
pub fn runs(_language: usize, text: &str) -> Vec<(String, u8)> {
    vec![(text.to_string(), 0)]
}

pub fn set_language(_state: &mut State, _req: &Value) {}
