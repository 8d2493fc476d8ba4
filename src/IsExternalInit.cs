namespace System.Runtime.CompilerServices;

// net48 lacks it, and the compiler needs it for Updater's record Latest.
internal static class IsExternalInit { }
