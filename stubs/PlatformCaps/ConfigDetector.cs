// Stand-in for the platform capability detector: the two switches come from the environment.
using System;

namespace PlatformCaps
{
    public class ConfigDetector
    {
        public bool IsFidoSilentEnabled()
        {
            return IsSet("FIDO_SILENT_ENABLED", "1");
        }

        public bool IsFidoU2fEnabled()
        {
            return IsSet("FIDO_U2F_ENABLED", "0");
        }

        private static bool IsSet(string name, string defaultValue)
        {
            return (Environment.GetEnvironmentVariable(name) ?? defaultValue) == "1";
        }
    }
}
