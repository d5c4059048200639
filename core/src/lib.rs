//! Slice's native core. The Windows shell (src/Slice) turns every user action into a JSON
//! request and sends it through the C entry points in ffi.rs; a session thread applies the
//! requests in order to the documents it holds and answers with JSON updates through the
//! shell's callback (update kinds and field names as src/Slice/Engine/ViewParser.cs reads them).
pub mod document;
pub mod editing;
pub mod evidence;
pub mod ffi;
pub mod follow;
pub mod highlight;
pub mod search;
pub mod session;
pub mod settings;
pub mod tree;
pub mod views;
