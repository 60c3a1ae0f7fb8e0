// A stand-in for the translation service, which is the product's own sign-in, trial and billing
// server and can't be had here. It keeps accounts in memory, prints email codes on this console
// instead of sending them, and always refuses access: no account here is ever on a trial or paid,
// and it has no translation engine, so v1/translate is left out.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
var sessions = new ConcurrentDictionary<string, User>();
var challenges = new ConcurrentDictionary<string, Challenge>();

// The app sends its device header with every call; a call without it is not from the app.
app.Use(async (context, next) =>
{
    if (string.IsNullOrWhiteSpace(context.Request.Headers["X-ZALDEREN-Device"])) await Error(400, "This request does not name its device.").ExecuteAsync(context);
    else await next(context);
});

app.MapPost("/v1/auth/register", (Credentials body) =>
{
    if (string.IsNullOrWhiteSpace(body.Email) || !body.Email.Contains('@')) return Error(400, "Enter a valid email address.");
    if (body.Password is null || body.Password.Length < 10) return Error(400, "Use a password of at least 10 characters.");
    var user = new User(body.Email.Trim(), Hash(body.Password), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    if (!users.TryAdd(user.Email, user)) return Error(409, "An account already uses this email. Sign in instead.");
    return Results.Json(new { token = SignIn(user), account = user.Account(), verification = Issue(user, "verify") });
});

app.MapPost("/v1/auth/login", (Credentials body) =>
    users.TryGetValue(body.Email?.Trim() ?? "", out var user) && body.Password is not null && CryptographicOperations.FixedTimeEquals(user.PasswordHash, Hash(body.Password))
        ? Results.Json(new { token = SignIn(user), account = user.Account(), verification = (object?)null })
        : Error(401, "The email or password is incorrect."));

app.MapPost("/v1/auth/logout", (HttpRequest request) =>
    Authorized(request, out var token) is null ? SessionEnded() : Results.Json(new { signedOut = sessions.TryRemove(token, out _) }));

app.MapGet("/v1/account", (HttpRequest request) =>
    Authorized(request, out _) is { } user ? Results.Json(user.Account()) : SessionEnded());

app.MapGet("/v1/models", (HttpRequest request) =>
    Authorized(request, out _) is null ? SessionEnded() : Results.Json(new { models = new[] { "gpt-4o-mini", "gpt-4o" }, defaultModel = "gpt-4o-mini", translationConfigured = false }));

// Billing hands out an address on the two hosts the app opens; the account stays unpaid.
app.MapPost("/v1/billing/checkout", (HttpRequest request) =>
    Authorized(request, out _) is null ? SessionEnded() : Results.Json(new { url = "https://checkout.stripe.com/c/pay/stand-in" }));
app.MapPost("/v1/billing/portal", (HttpRequest request) =>
    Authorized(request, out _) is null ? SessionEnded() : Results.Json(new { url = "https://billing.stripe.com/p/session/stand-in" }));

app.MapPost("/v1/auth/verification/request", (HttpRequest request) =>
    Authorized(request, out _) is { } user ? Results.Json(Issue(user, "verify")) : SessionEnded());

app.MapPost("/v1/auth/verification/confirm", (HttpRequest request, CodeAnswer body) =>
{
    if (Authorized(request, out _) is not { } user) return SessionEnded();
    if (Redeem(body.ChallengeId, body.Code, "verify") is not { } owner || owner != user) return Error(400, "That code is wrong or has expired. Request a new one.");
    user.Verified = true;
    return Results.Json(new { account = user.Account() });
});

// An unknown email gets a challenge too, so the answer does not tell who has an account.
app.MapPost("/v1/auth/password/request", (EmailAnswer body) =>
    Results.Json(Issue(users.GetValueOrDefault(body.Email?.Trim() ?? ""), "reset")));

app.MapPost("/v1/auth/password/confirm", (PasswordAnswer body) =>
{
    if (body.Password is null || body.Password.Length < 10) return Error(400, "Use a password of at least 10 characters.");
    if (body.Password != body.PasswordConfirmation) return Error(400, "The new passwords do not match.");
    if (Redeem(body.ChallengeId, body.Code, "reset") is not { } user) return Error(400, "That code is wrong or has expired. Request a new one.");
    user.PasswordHash = Hash(body.Password);
    // A new password ends every session of the account.
    foreach (var session in sessions.Where(s => s.Value == user)) sessions.TryRemove(session.Key, out _);
    return Results.Json(new { message = "Your password has been changed." });
});

app.Run("http://127.0.0.1:4318");

string SignIn(User user)
{
    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    sessions[token] = user;
    return token;
}

User? Authorized(HttpRequest request, out string token)
{
    var header = request.Headers.Authorization.ToString();
    token = header.StartsWith("Bearer ") ? header[7..] : "";
    return sessions.GetValueOrDefault(token);
}

object Issue(User? user, string purpose)
{
    var now = DateTimeOffset.UtcNow;
    var id = Guid.NewGuid().ToString("N");
    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    challenges[id] = new Challenge(user, purpose, code, now.AddMinutes(10));
    if (user is not null) Console.WriteLine($"{(purpose == "verify" ? "Verification" : "Password reset")} code for {user.Email}: {code}");
    return new { challengeId = id, expiresAt = now.AddMinutes(10).ToUnixTimeMilliseconds(), resendAfter = now.AddMinutes(1).ToUnixTimeMilliseconds(),
        message = purpose == "verify" ? "We sent a code to your email." : "If an account uses this email, we sent it a reset code." };
}

// A challenge is used once; a wrong code leaves it for another try until it expires.
User? Redeem(string? id, string? code, string purpose)
{
    if (!challenges.TryGetValue(id ?? "", out var challenge) || challenge.Purpose != purpose || challenge.Code != code?.Trim()) return null;
    challenges.TryRemove(id!, out _);
    return challenge.ExpiresAt > DateTimeOffset.UtcNow ? challenge.User : null;
}

static byte[] Hash(string password) => SHA256.HashData(Encoding.UTF8.GetBytes(password));

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

static IResult SessionEnded() => Error(401, "Your session has ended. Sign in again.");

record Credentials(string? Email, string? Password);
record EmailAnswer(string? Email);
record CodeAnswer(string? ChallengeId, string? Code);
record PasswordAnswer(string? ChallengeId, string? Code, string? Password, string? PasswordConfirmation);
record Challenge(User? User, string Purpose, string Code, DateTimeOffset ExpiresAt);

sealed class User(string email, byte[] passwordHash, long created)
{
    public string Email { get; } = email;
    public byte[] PasswordHash { get; set; } = passwordHash;
    public bool Verified { get; set; }

    // Access is always refused: verification first, then a trial that ended when the account was made.
    public object Account() => new
    {
        email = Email, allowed = false, status = Verified ? "trial_ended" : "verification_required",
        trialEndsAt = created, paidUntil = 0, emailVerified = Verified, canManageBilling = false, trialUnavailable = false
    };
}
