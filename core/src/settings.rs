//! settings.json in the user's config folder: APPDATA\Slice on Windows; elsewhere
//! XDG_CONFIG_HOME/slice, else ~/.config/slice. The shell's AppSettings reads and writes every
//! key but the theme default, which is filled here from the system preference.
use serde_json::{Map, Value};
use std::path::PathBuf;

pub fn path() -> Option<PathBuf> {
    let env = |name: &str| std::env::var_os(name).filter(|v| !v.is_empty()).map(PathBuf::from);
    let folder = if cfg!(windows) {
        env("APPDATA")?.join("Slice")
    } else if let Some(config) = env("XDG_CONFIG_HOME") {
        config.join("slice")
    } else {
        env("HOME")?.join(".config").join("slice")
    };
    Some(folder.join("settings.json"))
}

/// The file's object with "theme" filled when it has none; a fresh object with that theme when
/// the file is missing or is not a JSON object.
pub fn load(system_prefers_dark: bool) -> String {
    let text = path().and_then(|p| std::fs::read(p).ok());
    let mut object = match text.and_then(|t| serde_json::from_slice::<Value>(&t).ok()) {
        Some(Value::Object(map)) => map,
        _ => Map::new(),
    };
    if !object.get("theme").map_or(false, Value::is_string) {
        let theme = if system_prefers_dark { "dark" } else { "light" };
        object.insert("theme".into(), theme.into());
    }
    Value::Object(object).to_string()
}

pub fn save(json: &[u8]) -> std::io::Result<()> {
    let path = path().ok_or_else(|| std::io::Error::new(std::io::ErrorKind::NotFound, "no config folder"))?;
    std::fs::create_dir_all(path.parent().unwrap())?;
    std::fs::write(path, json)
}
