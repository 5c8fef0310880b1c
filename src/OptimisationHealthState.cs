namespace KineticApp
{
    /// <summary>
    /// Optimisation health states, ordered from worst (0) to best (3).
    /// </summary>
    public enum OptimisationHealthState
    {
        /// <summary>No successful Optimise has ever been run on this install.</summary>
        NotOptimised,

        /// <summary>The tweak set has grown since the last observed set.</summary>
        NewTweaksAvailable,

        /// <summary>Optimised before, but live state no longer matches what was applied.</summary>
        WindowsDriftDetected,

        /// <summary>Optimised, no drift, and every current tweak already matches.</summary>
        UpToDate
    }
}
