namespace SyleVia.Services;

/// <summary>把运行异常与关键失败追加写入本机日志，日志本身出错时不影响主流程。</summary>
public static class CrashReporter
{
    /// <summary>
    /// Serializes appends from concurrent threads within this process so lines don't interleave.
    /// </summary>
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(SettingsStore.LogsDirectory, "client.log");

    public static void Log(string message)
    {
        try
        {
            lock (Gate)
            {
                // The logs folder is recreated on every call, so logging still works if the folder
                // was deleted while running.
                Directory.CreateDirectory(SettingsStore.LogsDirectory);
                // The timestamp uses local time with no offset.
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // 写日志失败时静默忽略。
        }
    }
}
