/*
 * Appends a timestamped exception report to a log file under local app data and ignores I/O
 * failures.
 */
namespace Slice;

internal static class CrashLog
{
    public static void Write(Exception? error)
    {
        // Null arrives when the process-level handler's exception object is not an Exception.
        if (error == null) return;

        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Slice");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "crash.log"), $"{DateTime.Now:u}\n{error}\n\n");
        }
        catch (IOException)
        {
        }
    }
}
