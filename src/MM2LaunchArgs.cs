/*
 * Reads the process's whole command line on every call; Has is true only when one argument equals
 * the key exactly.
 */
namespace Moonmail2 {
    /// <summary>
    /// The process's command-line arguments.
    /// </summary>
    public static class MM2LaunchArgs {
        public static string[] All {
            get { return System.Environment.GetCommandLineArgs(); }
        }

        public static bool Has(string key) { return System.Array.IndexOf(All, key) >= 0; }
    }
}
