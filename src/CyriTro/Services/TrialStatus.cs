namespace CyriTro.Services;

/// <summary>
/// Record type: equality, ToString and Deconstruct all use these four fields.
/// </summary>
public sealed record TrialStatus(
    bool Active,
    DateTimeOffset? StartedAt,
    DateTimeOffset? ExpiresAt,
    int DaysRemaining);

/// <summary>
/// Outcome of checking a licence file. Message tells the reason when Valid is false.
/// </summary>
public sealed record LicenseResult(
    bool Valid,
    string Message,
    string? Customer,
    string? LicenseId,
    DateTimeOffset? ExpiresAt);
