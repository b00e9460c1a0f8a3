using System.Text.Json;
using Teltaren.Core.Security;
using Teltaren.Core.Signatures;

namespace Teltaren.Core.Fleet;

/// <summary>
/// Conserva la policy gestita e gestisce la protezione da manomissione locale.
/// Sbloccare l'app richiede la password dell'amministratore.
/// </summary>
public sealed class ManagedPolicyStore
{
    /// <summary>
    /// A successful unlock keeps the settings open for one hour from the moment the password is
    /// verified.
    /// </summary>
    public static readonly TimeSpan UnlockDuration = TimeSpan.FromHours(1);
    private static readonly TimeSpan Lockout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The attempt that reaches five failures starts a ten-minute lockout and resets the counter.
    /// Attempts 1 to 4 get WrongPassword, and the fifth gets TooManyAttempts.
    /// </summary>
    private const int MaxFailures = 5;

    private readonly TeltarenOptions _options;
    private ManagedPolicy? _current;
    private int _failures;
    private readonly object _lock = new();
    /// <summary>
    /// MinValue means the app has never been unlocked, so IsLocked is true as soon as a locking
    /// policy arrives.
    /// </summary>
    private DateTimeOffset _unlockedUntil = DateTimeOffset.MinValue;
    private DateTimeOffset _lockedOutUntil = DateTimeOffset.MinValue;
    private readonly TimeProvider _time;

    public ManagedPolicyStore(TeltarenOptions options, TimeProvider? time = null)
    {
        _options = options;
        _time = time ?? TimeProvider.System;
        try
        {
            // Una policy corrotta non deve impedire l'avvio: meglio nessuna che il servizio spento.
            if (File.Exists(PathOf))
                _current = JsonSerializer.Deserialize<ManagedPolicy>(
                    File.ReadAllText(PathOf), SignatureDatabase.Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            _current = null;
        }
    }

    private string PathOf => Path.Combine(_options.DataDirectory, "policy.json");

    /// <summary>La policy in vigore; null se questa postazione non è gestita.</summary>
    public ManagedPolicy? Current { get { lock (_lock) return _current; } }

    /// <summary>Salva la nuova policy e la rende subito attiva.</summary>
    public bool Save(ManagedPolicy? policy)
    {
        // Both sides are compared as serialized JSON, so saving null over null, or an equal
        // policy, returns false and leaves the file alone.
        lock (_lock)
        {
            // Rinnovi che lasciano il valore invariato: non risalvare.
            var same = JsonSerializer.Serialize(_current, SignatureDatabase.Json)
                == JsonSerializer.Serialize(policy, SignatureDatabase.Json);
            if (same) return false;

            _current = policy;
            Directory.CreateDirectory(_options.DataDirectory);
            if (policy is null)
            {
                // A null policy means this machine is no longer managed, so the file is removed
                // and the next start loads no policy.
                if (File.Exists(PathOf)) File.Delete(PathOf);
                return true;
            }
            // The policy is written to a .tmp file and then moved over the real one. The
            // constructor therefore reads either the old file or the complete new one, never a
            // half-written file.
            File.WriteAllText(PathOf + ".tmp",
                JsonSerializer.Serialize(policy, SignatureDatabase.Json));
            File.Move(PathOf + ".tmp", PathOf, overwrite: true);
            return true;
        }
    }

    /// <summary>True se l'app è bloccata da una policy e non è stata sbloccata.</summary>
    public bool IsLocked
    {
        get
        {
            // The app is locked only when the policy sets LockLocal and the unlock window has
            // passed. Without a policy it is never locked.
            lock (_lock) return _current is { LockLocal: true } && _time.GetUtcNow() >= _unlockedUntil;
        }
    }

    /// <summary>Fino a quando l'app è sbloccata, se lo è.</summary>
    public DateTimeOffset? UnlockedUntil
    {
        // This is null without a policy, even if an earlier unlock window has not yet run out.
        get { lock (_lock) return _current is not null && _time.GetUtcNow() < _unlockedUntil ? _unlockedUntil : null; }
    }

    public UnlockResult TryUnlock(string password)
    {
        ManagedPolicy? current;
        lock (_lock)
        {
            current = _current;
            if (current is not { LockLocal: true }) return UnlockResult.NotManaged;   // non serve sbloccare
            // The count check also rejects attempts whose verification is still running once five
            // of them are outstanding.
            if (_time.GetUtcNow() < _lockedOutUntil || _failures >= MaxFailures) return UnlockResult.TooManyAttempts;
            _failures++;   // contato prima della verifica: i tentativi in corso valgono già
        }
        // PBKDF2 runs outside the lock so that a slow hash does not block Current or IsLocked. A
        // policy without a hash never unlocks, and a null password is checked as an empty one.
        var hash = current.UnlockHash;
        var ok = hash is not null && Pbkdf2.Check(password ?? "", hash);

        lock (_lock)
        {
            if (ok)
            {
                _failures = 0;
                _unlockedUntil = _time.GetUtcNow() + UnlockDuration;
                return UnlockResult.Unlocked;
            }
            if (_failures >= MaxFailures)
            {
                _failures = 0;
                _lockedOutUntil = _time.GetUtcNow() + Lockout;
                return UnlockResult.TooManyAttempts;
            }
            return UnlockResult.WrongPassword;
        }
    }

    /// <summary>
    /// This only ends the unlock window. The failure count and any lockout stay as they are.
    /// </summary>
    public void Relock() { lock (_lock) _unlockedUntil = DateTimeOffset.MinValue; }
}
