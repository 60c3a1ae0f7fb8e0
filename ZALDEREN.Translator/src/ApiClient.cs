/*
 * Wraps one HttpClient that talks to a JSON web API for sign-in, account, models, translation,
 * billing and recovery. Every call goes through Send, which adds a device header, a bearer token
 * when one is held and a JSON body. Send turns transport failures, error statuses and unreadable
 * bodies into ServiceException, which carries a status code and a user-facing message. The token
 * is loaded from CredentialStore at construction and saved after sign-in. ClearSession removes the
 * token after a password reset, after sign-out and on any 401 outside login.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ZALDEREN.Translator;

/// <summary>
/// Carries the HTTP status; Send also raises it with 503, 504 or 502 for failures that produced no
/// usable response.
/// </summary>
public sealed class ServiceException : Exception
{
    public HttpStatusCode Status { get; }
    public ServiceException(HttpStatusCode status, string message) : base(message) => Status = status;
}

public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Web defaults use camelCase property names and read properties case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;
    private string? token;
    public bool SignedIn => !string.IsNullOrEmpty(token);
    public CodeChallenge? VerificationChallenge { get; private set; }

    public ApiClient(Uri service)
    {
        // Redirects are not followed, so a 3xx response fails the IsSuccessStatusCode check in
        // Send.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        http = new HttpClient(handler)
        {
            BaseAddress = service,
            Timeout = TimeSpan.FromSeconds(55)
        };
        // A null stored token leaves SignedIn false.
        token = CredentialStore.Load(service);
    }

    public async Task<Account> SignIn(string email, string password, bool register)
    {
        var response = await Send<AuthResponse>(HttpMethod.Post,
            register ? "v1/auth/register" : "v1/auth/login", new { email, password });
        token = response.Token;
        VerificationChallenge = response.Verification;
        CredentialStore.Save(http.BaseAddress!, token);
        return response.Account;
    }

    public Task<Account> Account(CancellationToken ct = default) =>
        Send<Account>(HttpMethod.Get, "v1/account", null, ct);

    public Task<ModelsResponse> Models() =>
        Send<ModelsResponse>(HttpMethod.Get, "v1/models");

    public Task<TranslationResult> Translate(byte[] png, Preferences p, CancellationToken ct) =>
        Send<TranslationResult>(HttpMethod.Post, "v1/translate",
            new
            {
                image = Convert.ToBase64String(png),
                targetLanguage = p.TargetLanguage,
                model = p.Model
            }, ct);

    public Task<BillingResponse> Billing(bool portal) =>
        Send<BillingResponse>(HttpMethod.Post, portal ? "v1/billing/portal" : "v1/billing/checkout",
            new { });

    public Task<CodeChallenge> RequestVerification() =>
        Send<CodeChallenge>(HttpMethod.Post, "v1/auth/verification/request", new { });

    public async Task<Account> VerifyEmail(string challengeId, string code) =>
        (await Send<VerifiedAccount>(HttpMethod.Post, "v1/auth/verification/confirm",
            new { challengeId, code })).Account;

    public Task<CodeChallenge> RequestPasswordReset(string email) =>
        Send<CodeChallenge>(HttpMethod.Post, "v1/auth/password/request", new { email });

    public async Task<string> ResetPassword(string challengeId, string code, string password,
        string passwordConfirmation)
    {
        var result = await Send<AccountMessage>(HttpMethod.Post, "v1/auth/password/confirm",
            new { challengeId, code, password, passwordConfirmation });
        // A successful reset drops any local session, so the user has to sign in again.
        ClearSession();
        return result.Message;
    }

    public async Task SignOut()
    {
        // The logout request is sent only when a token is held; if it throws, the exception
        // propagates before ClearSession runs.
        if (SignedIn) await Send<JsonElement>(HttpMethod.Post, "v1/auth/logout", new { });
        ClearSession();
    }

    public void ClearSession()
    {
        token = null;
        VerificationChallenge = null;
        CredentialStore.Delete(http.BaseAddress!);
    }

    private async Task<T> Send<T>(HttpMethod method, string path, object? body = null,
        CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-ZALDEREN-Device", DeviceIdentity.Current);
        if (token != null) request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = JsonContent.Create(body, options: Json);

        HttpResponseMessage response;
        try { response = await http.SendAsync(request, ct); }
        catch (HttpRequestException)
        {
            throw new ServiceException(HttpStatusCode.ServiceUnavailable,
                "Cannot reach the translation service. Check your connection and the service address in Settings.");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is not cancelled comes from the
            // 55-second client timeout; a real cancellation by the caller propagates unchanged.
            throw new ServiceException(HttpStatusCode.GatewayTimeout,
                "The service took too long to respond. Please try again.");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The default message gives the numeric status, for example "(500)", and is
                // replaced when the body is a JSON object whose "error" property is a string.
                var error = $"The service returned an error ({(int)response.StatusCode}).";
                // An error body that is not valid JSON keeps the default message.
                try
                {
                    var payload = await response.Content.ReadFromJsonAsync<JsonElement>(Json, ct);
                    if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("error", out var message) &&
                        message.ValueKind == JsonValueKind.String) error = message.GetString() ?? error;
                }
                catch (JsonException) { }
                // A 401 clears the stored token on every path except login.
                if (response.StatusCode == HttpStatusCode.Unauthorized && path != "v1/auth/login") ClearSession();
                throw new ServiceException(response.StatusCode, error);
            }

            try
            {
                // A JSON null body is turned into a JsonException, so both null and malformed
                // bodies are reported as 502.
                return await response.Content.ReadFromJsonAsync<T>(Json, ct)
                    ?? throw new JsonException();
            }
            catch (JsonException)
            {
                throw new ServiceException(HttpStatusCode.BadGateway,
                    "The service returned an unreadable response.");
            }
        }
    }

    public void Dispose() => http.Dispose();
}
