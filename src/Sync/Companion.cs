namespace DalraRo.Sync;

internal enum CompanionOutcome { Ok, NoConsent, NotEnrolled, TokenRejected, ServerError, Offline }

/// <summary>What a companion call came to, with a sentence to show the person.</summary>
internal sealed record CompanionResult<T>(CompanionOutcome Outcome, T Value, string Message);

internal sealed record PairCode(string Code, DateTimeOffset ExpiresAt, string Url);

internal sealed record CompanionDevice(
    string Id, string? Label, string? Platform, DateTimeOffset? CreatedAt, DateTimeOffset? LastSeenAt);
