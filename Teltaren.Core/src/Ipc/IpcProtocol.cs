using System.Text.Json;
using System.Text.Json.Serialization;

namespace Teltaren.Core.Ipc;

// Construct with `new IpcRequest(IpcCommand.Scan, ScanKind.Quick)`.
public sealed record IpcRequest(
    IpcCommand Command,
    ScanKind? Kind = null,
    Guid? Id = null,
    bool? Enabled = null,
    string? Path = null,
    long? After = null,
    string[]? Ids = null,
    /// <summary>Admin password, for commands that require one.</summary>
    string? Password = null,
    /// <summary>Enrolment code, for Enroll.</summary>
    string? Token = null);

// `Data` carries a command-specific JSON payload; consumers call
// IpcResponse.As<T>() to deserialize it into their typed result.
public sealed record IpcResponse(bool Ok, string? Error = null,
    JsonElement? Data = null)
{
    /// <summary>
    /// Missing Data yields default(T): null for reference types, and zero or false for value types.
    /// As&lt;int&gt;() therefore cannot tell an absent payload from 0. Malformed Data throws
    /// JsonException, which GetAsync turns into IOException.
    /// </summary>
    public T? As<T>() => Data is { } element
        ? JsonSerializer.Deserialize<T>(element, IpcPipe.Json)
        : default;
}

/// <summary>
/// Snapshot of the service's state, answered to the UI.
/// </summary>
public sealed record ServiceStatus(
    bool RealTimeEnabled,
    bool CloudConnected,
    long SignatureVersion,
    int SignatureCount,
    ScanKind? RunningScan,
    ScanProgress Progress,
    DateTimeOffset? LastScanAt,
    int LastScanDetections,
    int QuarantineCount,
    /// <summary>Also quarantine potentially unwanted programs.</summary>
    bool QuarantinePotentiallyUnwanted = false,
    /// <summary>Detection engine version.</summary>
    string? Version = null,
    /// <summary>Updater status line.</summary>
    string? UpdateMessage = null,
    /// <summary>Tamper alert text, when one is raised.</summary>
    string? TamperAlert = null,
    /// <summary>Cloud telemetry preference.</summary>
    bool SubmitUnknownSamples = false,
    /// <summary>Install directory.</summary>
    string? InstallDir = null,
    /// <summary>Non-null while a management profile owns the policy.</summary>
    string? ManagedBy = null,
    /// <summary>True when the settings are locked.</summary>
    bool SettingsLocked = false,
    /// <summary>When the current unlock expires.</summary>
    DateTimeOffset? UnlockedUntil = null,
    /// <summary>Web Protection is on.</summary>
    bool WebProtection = false,
    /// <summary>Sites blocked by Web Protection so far.</summary>
    int WebBlockedSites = 0);
