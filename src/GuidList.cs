using System;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// Helper class that exposes all GUIDs used across VS Package.
    /// </summary>
    internal static class GuidList
    {
        /// <summary>
        /// Must equal the package GUID declared in the command table, or the shell cannot tie
        /// commands to this package.
        /// </summary>
        public const string guidGarvotiaAutoBuildPkgString = "0D759080-8F65-4E1A-B86C-31E51E7CDDD3";

        public const string guidGarvotiaAutoBuildCmdSetString = "1CBACEA6-311D-4725-8F28-F6D999EA3EAD";
        /// <summary>
        /// The Guid of AutoBuildToolWindow; the shell stores the window layout under it.
        /// </summary>
        public const string guidToolWindowPersistanceString = "5B2B066A-0127-4EB1-9FBE-B2EB17E5A492";

        public static readonly Guid guidGarvotiaAutoBuildCmdSet = new Guid(guidGarvotiaAutoBuildCmdSetString);

        // build output window
        public static readonly Guid guidOutputPane = new Guid("10EC0601-0A3A-4C2D-89C2-7078C2E6E203");
    }
}
