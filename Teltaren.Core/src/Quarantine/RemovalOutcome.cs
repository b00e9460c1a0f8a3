/*
 * Possible results of removing a detected item: quarantined, removed, pending reboot, or failed.
 */
namespace Teltaren.Core.Quarantine;

public enum RemovalOutcome
{
    Quarantined,
    Removed,
    PendingReboot,
    Failed,
}
