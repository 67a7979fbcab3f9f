/*
 * Holds the command IDs that, together with the command-set GUID, identify the commands registered
 * by the package and the tool window.
 */
namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// Helper class that encapsulates all CommandIDs uses across VS Package.
    /// </summary>
    internal sealed class PkgCmdIDList
    {
        public const int ShowToolWindow = 0x0101;

        public const int buildActiveComponent = 0x0140;

		public const int buildToEnd = 0x0138;

        public const int navigateTo = 0x0136;

        public const int showConfigWindow = 0x0132;
        public const int buildSelected = 0x0133;
        public const int installSelected = 0x0134;
        public const int cancelBuild = 0x0135;
        public const int buildCurrentSolution = 0x0137;
        /// <summary>
        /// Equals navigateTo (0x0136), just as buildCurrentComponent equals buildActiveComponent
        /// (0x0140), so each pair names one command.
        /// </summary>
        public const int selectCurrentComponent = 0x0136;
        public const int autobuildToolbar = 0x1000;

        public const int buildCurrentComponent = 0x0140;

		public const int resumeBuild = 0x0139;

	}
}
