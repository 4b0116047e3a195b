using System.Reflection;

namespace Zaldalia.Flare
{
    /// <summary>
    /// The one place that knows the Flare plugin's release version. The plugin API, the
    /// bridge and the panel all read it; the value comes from the assembly version.
    /// </summary>
    public static class PluginVersion
    {
        /// <summary>Bare 3-component version, e.g. "1.1.0".</summary>
        public static string Current { get; } =
            typeof(PluginVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
