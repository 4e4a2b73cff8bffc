using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// The app lock: an optional password over these screens, kept as a salted PBKDF2 hash in
/// app-password.dat in the home data folder (sealed to this computer's user with DataProtector), and an
/// idle timer (the LockIdleMinutes preference) that locks the app again after that long without a request.
/// Wrong passwords are throttled. The lock guards the screens only; the data files are not touched.
/// </summary>
public sealed class LockService
{
    public const string PasswordFileName = "app-password.dat";
    private const int Iterations = 210_000;
    private const int FreeAttempts = 5;
    private static readonly TimeSpan FirstThrottle = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxThrottle = TimeSpan.FromMinutes(15);

    public enum UnlockOutcome { Success, WrongPassword, Throttled, PasswordFileUnreadable }

    /// <summary>Why the password file can't be checked: not opened right now, or not readable on this computer/user at all.</summary>
    public enum PasswordFileProblem { None, CouldNotOpen, NotReadableHere }

    public sealed record UnlockResult(UnlockOutcome Outcome, TimeSpan RetryAfter = default);

    private sealed class PasswordRecord
    {
        public int FormatVersion { get; set; } = 1;
        public int Iterations { get; set; }
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";
    }

    private readonly DataService _data;
    private readonly PreferencesService _prefs;
    private readonly TimeProvider _clock;
    private readonly object _sync = new();
    private bool _unlocked;
    private DateTimeOffset _lastActivity;
    private int _failures;
    private DateTimeOffset _throttledUntil = DateTimeOffset.MinValue;

    public LockService(DataService data, PreferencesService prefs, TimeProvider? clock = null)
    {
        _data = data;
        _prefs = prefs;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The app lock is enforced outside Development.</summary>
    public static bool GateEnabled(IWebHostEnvironment env) => !env.IsDevelopment();

    private string PasswordPath => Path.Combine(_data.HomeDataFolder, PasswordFileName);

    public bool IsConfigured => PathProbe.MayBeOccupied(PasswordPath);

    public int IdleMinutes => Math.Max(1, _prefs.Get().LockIdleMinutes);

    public bool IsLocked
    {
        get
        {
            lock (_sync)
            {
                if (!_unlocked) return true;
                if (_clock.GetUtcNow() - _lastActivity > TimeSpan.FromMinutes(IdleMinutes)) _unlocked = false;
                return !_unlocked;
            }
        }
    }

    /// <summary>Counts a request as activity. An unlock already past the idle limit locks instead of being renewed.</summary>
    public void Touch()
    {
        lock (_sync)
        {
            if (!_unlocked) return;
            var now = _clock.GetUtcNow();
            if (now - _lastActivity > TimeSpan.FromMinutes(IdleMinutes)) _unlocked = false;
            else _lastActivity = now;
        }
    }

    /// <summary>True when a password file is there but can't be checked.</summary>
    public bool PasswordFileUnreadable => PasswordFileUnreadableCause != PasswordFileProblem.None;

    public PasswordFileProblem PasswordFileUnreadableCause
    {
        get
        {
            ReadRecord(out var problem);
            return problem;
        }
    }

    public UnlockResult Unlock(string password)
    {
        lock (_sync)
        {
            var now = _clock.GetUtcNow();
            if (now < _throttledUntil) return new UnlockResult(UnlockOutcome.Throttled, _throttledUntil - now);
            var record = ReadRecord(out var problem);
            if (record is null)
                return new UnlockResult(problem == PasswordFileProblem.None ? UnlockOutcome.WrongPassword : UnlockOutcome.PasswordFileUnreadable);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(record.Salt), record.Iterations,
                HashAlgorithmName.SHA256, 32);
            if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(record.Hash)))
            {
                _failures++;
                if (_failures >= FreeAttempts)
                {
                    var wait = TimeSpan.FromTicks(Math.Min(MaxThrottle.Ticks,
                        FirstThrottle.Ticks << Math.Min(_failures - FreeAttempts, 10)));
                    _throttledUntil = now + wait;
                }
                return new UnlockResult(UnlockOutcome.WrongPassword);
            }
            _failures = 0;
            _throttledUntil = DateTimeOffset.MinValue;
            _unlocked = true;
            _lastActivity = now;
            return new UnlockResult(UnlockOutcome.Success);
        }
    }

    /// <summary>Sets (or replaces) the app password and leaves the app unlocked for the one who set it.</summary>
    public void SetPassword(string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);
        var salt = RandomNumberGenerator.GetBytes(16);
        var record = new PasswordRecord
        {
            Iterations = Iterations,
            Salt = Convert.ToBase64String(salt),
            Hash = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32)),
        };
        lock (_sync)
        {
            DurableFile.WriteAllBytesAtomic(PasswordPath, DataProtector.ProtectString(JsonSerializer.Serialize(record)));
            _unlocked = true;
            _lastActivity = _clock.GetUtcNow();
            _failures = 0;
        }
    }

    private PasswordRecord? ReadRecord(out PasswordFileProblem problem)
    {
        problem = PasswordFileProblem.None;
        var path = PasswordPath;
        if (!PathProbe.MayBeOccupied(path)) return null;
        byte[] sealedBytes;
        try
        {
            sealedBytes = DurableFile.ReadAllBytesShared(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = PasswordFileProblem.CouldNotOpen;
            return null;
        }
        try
        {
            var record = JsonSerializer.Deserialize<PasswordRecord>(DataProtector.UnprotectString(sealedBytes));
            if (record is { Iterations: > 0 } && record.Salt.Length > 0 && record.Hash.Length > 0) return record;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        problem = PasswordFileProblem.NotReadableHere;
        return null;
    }
}
