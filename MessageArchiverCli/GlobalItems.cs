/*
 * Process-wide settings and state live in static mutable properties, which stay null or false
 * until a caller assigns them.
 */
namespace MessageArchiverCli
{
    public static class GlobalItems
    {
        public static string CurrentEMLFolderPath { get; set; }
        public static string CurrentEMLFileName { get; set; }
        public static bool UserCancelationRequested { get; set; }

        public static string MessageFolderRoot { get; set; }
        public static bool UseCUMI { get; set; }
    }
}
