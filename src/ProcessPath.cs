using System.Reflection;

namespace LiteBrowser;

/// <summary>What net48 lacks beside Polyfill's members.</summary>
internal static class EnvironmentExtensions
{
    extension(Environment)
    {
        /// <summary>The program's own exe: under Mono the process itself is mono, so this is the
        /// entry assembly's path (in this namespace it wins over Polyfill's).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
