namespace SwitchKeep.Core.Config;

internal static class AtomicFile
{
    /// <summary>
    /// Replaces <paramref name="path"/> with the finished <paramref name="temp"/> file, and survives
    /// brief failures such as another process holding the destination for an instant. Only the move is
    /// retried, never the write that produced the temp file.
    /// </summary>
    public static void Replace(string temp, string path)
    {
        // Up to 21 tries (attempts 0 to 20). The failure on the last try is thrown to the caller.
        const int last = 20;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Move(temp, path, overwrite: true);
                return;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < last)
            {
                // Waits 15 to 59 ms at random plus 10 ms per attempt, so competing processes do
                // not retry in step. Attempt 19 waits 205 to 249 ms.
                Thread.Sleep(Random.Shared.Next(15, 60) + 10 * attempt);
            }
        }
    }
}
