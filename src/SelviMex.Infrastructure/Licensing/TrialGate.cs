using SelviMex.Infrastructure.Persistence;

namespace SelviMex.Infrastructure.Licensing;

/// <summary>Answers whether the engine may run.</summary>
public interface ITrialGate
{
    bool IsExpired();
}

/// <summary>Tells whether the user holds a licence.</summary>
public interface ILicenseService
{
    bool HasLicense();
}

/// <summary>
/// The trial runs <see cref="TrialDays"/> days from the first start, recorded in Settings;
/// after that it is over unless the licence service reports a licence.
/// </summary>
public sealed class TrialGate : ITrialGate
{
    public const int TrialDays = 14;

    private readonly ILicenseService _license;
    private readonly DateTime? _startedUtc;

    public TrialGate(SettingsStore settingsStore, ILicenseService license)
    {
        ArgumentNullException.ThrowIfNull(settingsStore);
        _license = license ?? throw new ArgumentNullException(nameof(license));
        // Exists is read before loading, so a first start is known by the missing file and not by
        // a null date. The start date is written only then.
        bool firstStart = !settingsStore.Exists();
        Settings settings = settingsStore.LoadOrDefault(new Settings());
        if (firstStart)
        {
            settings.TrialStartedUtc = DateTime.UtcNow;
            settingsStore.Save(settings);
        }
        _startedUtc = settings.TrialStartedUtc;
    }

    // A start date in the future is no trial either: the clock or the file was set back. Settings with no
    // start date were not made by a first start: the date was cleared.
    public bool IsExpired()
    {
        // With no start date, elapsed is null, and the pattern below counts that as expired.
        TimeSpan? elapsed = DateTime.UtcNow - _startedUtc;
        // The limit is exclusive. A trial started at noon on day 0 is still running at noon on day
        // 14 and is over a moment later.
        return (elapsed is not { } e || e > TimeSpan.FromDays(TrialDays) || e < TimeSpan.Zero) && !_license.HasLicense();
    }
}
