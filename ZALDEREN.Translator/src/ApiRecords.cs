/*
 * Immutable positional records that group the values passed around for accounts, sign-in, code
 * challenges, models, billing and translation; they hold data only, and record equality compares
 * every field.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZALDEREN.Translator;

/// <summary>
/// The last four parameters have defaults, so an Account can be built from the first four values
/// alone, with the rest taken as 0 or false.
/// </summary>
public sealed record Account(string Email, bool Allowed, string Status, long TrialEndsAt, long PaidUntil = 0, bool EmailVerified = false, bool CanManageBilling = false, bool TrialUnavailable = false);
public sealed record CodeChallenge(string ChallengeId, long ExpiresAt, long ResendAfter, string Message);
/// <summary>
/// Verification is the code challenge the service sends for a new, unverified account, or null.
/// </summary>
public sealed record AuthResponse(string Token, Account Account, CodeChallenge? Verification);
public sealed record ModelsResponse(string[] Models, string DefaultModel, bool TranslationConfigured);
public sealed record BillingResponse(string Url);
public sealed record VerifiedAccount(Account Account);
public sealed record AccountMessage(string Message);
public sealed record TranslationResult(string Text);
