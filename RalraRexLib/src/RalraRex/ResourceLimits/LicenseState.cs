namespace RalraRex.ResourceLimits
{
    /// <summary>
    /// Whether the backup or sync licence lets the user go on, and why not.
    /// </summary>
    public enum LicenseState
    {
        OK, TRIAL_EXPIRED, LICENSE_EXPIRED, OVER_COMPUTER_LIMIT
    }
}
