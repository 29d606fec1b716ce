/*
 * Stand-in for the Jotunn library's metadata that the plug-in names: the library's GUID and the
 * NetworkCompatibility attribute. Metadata only; nothing here checks versions.
 */
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}
