using System;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    /// <summary>
    /// The revision that IncrementRevisionToUse writes, picked once for a whole build run.
    /// </summary>
    public static class VersionHelper
    {
        static VersionHelper()
        {
            RefreshVersion();
        }

        public static int Revision { get; private set; }

        /// <summary>
        /// Picks the revision: seconds since local midnight divided by two, which stays below the
        /// limit of 65535 for a version part.
        /// </summary>
        public static void RefreshVersion()
        {
            Revision = (int)(DateTime.Now.TimeOfDay.TotalSeconds / 2);
        }
    }
}
