//! C entry points, in lockstep with the DllImports of src/Slice/Engine/SliceEngine.cs (cdecl).
//! Buffers follow a size-query convention: with a null buffer, or one too small, a call returns
//! the bytes it needs; with room it writes them and returns the count written.
use crate::session::{Callback, Session};
use crate::{highlight, settings};

/// Opens a session whose thread calls `callback(context, kind, json, len)` with each update.
#[no_mangle]
pub extern "C" fn slice_session_open(callback: Callback, context: usize) -> *mut Session {
    Box::into_raw(Box::new(Session::open(callback, context)))
}

/// Queues one JSON request; 0 when taken, 1 for malformed JSON or an unknown request type.
#[no_mangle]
pub unsafe extern "C" fn slice_session_send(session: *mut Session, json: *const u8, len: usize) -> u32 {
    if session.is_null() || json.is_null() {
        return 1;
    }
    let bytes = std::slice::from_raw_parts(json, len);
    match (*session).send(bytes) {
        Ok(()) => 0,
        Err(()) => 1,
    }
}

/// Stops the session; once this returns the callback is never called again.
#[no_mangle]
pub unsafe extern "C" fn slice_session_close(session: *mut Session) {
    if !session.is_null() {
        drop(Box::from_raw(session));
    }
}

/// The language names for the status-bar menu, as a JSON array of strings.
#[no_mangle]
pub unsafe extern "C" fn slice_language_choices(output: *mut u8, capacity: usize) -> usize {
    let names: Vec<&str> = highlight::LANGUAGES.iter().map(|l| l.name).collect();
    copy_out(&serde_json::to_string(&names).unwrap(), output, capacity)
}

/// The settings object as JSON text, with the theme filled in from the system preference.
#[no_mangle]
pub unsafe extern "C" fn slice_settings_load(system_prefers_dark: bool, output: *mut u8, capacity: usize) -> usize {
    copy_out(&settings::load(system_prefers_dark), output, capacity)
}

/// Writes the settings JSON text whole; 0 when written.
#[no_mangle]
pub unsafe extern "C" fn slice_settings_save(json: *const u8, len: usize) -> u32 {
    if json.is_null() {
        return 1;
    }
    match settings::save(std::slice::from_raw_parts(json, len)) {
        Ok(()) => 0,
        Err(_) => 1,
    }
}

unsafe fn copy_out(text: &str, output: *mut u8, capacity: usize) -> usize {
    let bytes = text.as_bytes();
    if !output.is_null() && capacity >= bytes.len() {
        std::ptr::copy_nonoverlapping(bytes.as_ptr(), output, bytes.len());
    }
    bytes.len()
}
