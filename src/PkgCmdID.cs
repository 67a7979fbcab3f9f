/*
 * Declares two bit-flag enums whose members combine with bitwise OR, and a static class of integer
 * identifier constants that its own comments group into solution explorer commands and toolbar
 * groups.
 */
using System;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Default is 1 | 2 | 4 = 7, so it leaves out InstantiatedNoFixedConstructorSignature (8).
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8
    }

    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default equals Itself (1), while WithMembers is 1 | 2 = 3.
        /// </summary>
        Default = Itself,
        Itself = 1,
        Members = 2,
        WithMembers = Itself | Members
    }


    static class PkgCmdID
    {
        public const int cmdidAutoBuildToolWindow = 0x0101;

        // Solution explorer
        public const int cmdidConfigAutoBuild = 0x0132;
        public const int cmdidBuildInstallSelected = 0x0133;
        public const int cmdidInstallSelected = 0x0134;
        public const int cmdidCancelBuild = 0x0135;
        public const int cmdidSelectActiveComponent = 0x0136;
        public const int cmdidBuildCurrentSolution = 0x0137;
        public const int cmdidBuildToEnd = 0x0138;
        public const int cmdidResumeBuild = 0x0139;
        /// <summary>
        /// Read as hex, 0x0140 is 320 and does not follow 0x0139 (313), so the values 0x013A
        /// through 0x013F are skipped.
        /// </summary>
        public const int cmdidBuildActiveComponent = 0x0140;

        // Toolbar groups
        public const int ToolbarID = 0x1000;
        public const int ToolbarGroupID = 0x1001;
        public const int ToolbarBuildGroupID = 0x1002;
        public const int ToolbarMiscGroupID = 0x1003;

        // Main toolbar components
        public const int MainToolbarGroupID = 0x1010;
        /// <summary>
        /// This has the same value as MainToolbarGroupID, so the two cannot be told apart when
        /// compared by value.
        /// </summary>
        public const int MainToolbarId = 0x1010;

    };
}
