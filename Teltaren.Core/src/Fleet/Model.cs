using Teltaren.Core.Browser;
using Teltaren.Core.Ipc;
using Teltaren.Core.Programs;
using Teltaren.Core.Quarantine;

namespace Teltaren.Core.Fleet;

/// <summary>Device-side fleet model: heartbeat and remote commands.</summary>
public sealed record Heartbeat(
    string Hostname,
    string OsVersion,
    ServiceStatus Status,
    /// <summary>Events not yet reported to the portal.</summary>
    IReadOnlyList<DetectionEvent> NewDetections,
    /// <summary>The device's current quarantine.</summary>
    IReadOnlyList<QuarantineItem> Quarantine,
    IReadOnlyList<NotificationSite> Notifications,
    /// <summary>Results of remote commands.</summary>
    IReadOnlyList<CommandResult> Results,
    /// <summary>The installed-program inventory; null when not supplied.</summary>
    IReadOnlyList<InstalledProgram>? Programs = null,
    /// <summary>Notification fixes this device has applied to browser data
    /// stores; null when not supplied.</summary>
    IReadOnlyList<NotificationFix>? NotificationFixes = null);

/// <summary>
/// A null Policy alone does not show whether the portal said anything about policy; HasPolicyInfo
/// separates a reply with no policy information from one that carried policy information but no
/// policy.
/// </summary>
public sealed record HeartbeatResponse(
    IReadOnlyList<RemoteCommand> Commands,
    int NextHeartbeatSeconds,
    /// <summary>Highest DetectionEvent.Id the portal has processed.</summary>
    long AckDetectionsUpTo,
    /// <summary>Policy sent by the portal, if any.</summary>
    ManagedPolicy? Policy = null,

    /// <summary>True when the portal's reply carries policy information, even if
    /// <see cref="Policy"/> is null.</summary>
    bool HasPolicyInfo = false);

public sealed record CommandResult(Guid Id, bool Ok, string Message);

/// <summary>
/// By default, real-time and web protection, unwanted-program removal and the local lock are on,
/// and sample submission is off. QuickScanAt is kept as text, such as "12:30".
/// </summary>
public sealed record ManagedPolicy(
    string ManagedBy,
    string Name,
    bool RealTime = true,
    bool RemoveUnwanted = true,
    bool SubmitSamples = false,
    string QuickScanAt = "12:30",
    IReadOnlyList<string>? ExcludedPaths = null,
    bool LockLocal = true,
    string? UnlockHash = null,
    long Version = 0,
    bool WebProtection = true);
