/*
 * Outcomes an update check can report, from current to failed verification.
 */
namespace KineticApp
{
    public enum UpdateCheckStatus
    {
        UpToDate,
        UpdateAvailable,
        MandatoryUpdate,
        ApiUnavailable,
        VerificationFailed
    }
}
