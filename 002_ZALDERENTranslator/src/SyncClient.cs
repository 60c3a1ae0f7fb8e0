using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZALDEREN.Translator;

/// <summary>
/// The optional fields default to 0 and false when not supplied.
/// </summary>
public sealed record Account(string Email, bool Allowed, string Status, long TrialEndsAt, long PaidUntil = 0, bool EmailVerified = false, bool CanManageBilling = false, bool TrialUnavailable = false);
public sealed record CodeChallenge(string ChallengeId, long ExpiresAt, long ResendAfter, string Message);
