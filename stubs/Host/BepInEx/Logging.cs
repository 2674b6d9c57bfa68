/*
 * Stand-in for BepInEx's ManualLogSource (BepInEx.Logging): a named log source that prints each
 * message as "[Level  :Source] message" to System.Console.Out, read at each call so the runner may
 * redirect it.
 */
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => System.Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
