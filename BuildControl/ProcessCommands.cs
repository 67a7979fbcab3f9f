using System;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// The steps that processing a component runs; 0 runs none.
    /// </summary>
    [Flags]
    public enum ProcessCommands
    {
        Build = 1,
        Install = 2,
        Publish = 4,
        IncrementRevisionToUse = 8
    }
}
