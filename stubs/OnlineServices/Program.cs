/*
 * Stand-in for the online services TuneUP calls and that cannot be had here: Firebase's Identity
 * Toolkit (accounts:signUp, signInWithPassword, signInWithIdp, lookup, sendOobCode) and its
 * secure-token endpoint, the project's cloud functions planStatus and googleTokenExchange, the
 * project's site (its /api/user/sessions and /api/user/two-factor API and its /auth and /forgot
 * browser pages), Google's OAuth consent page, the Firestore documents the program reads, and the
 * telemetry endpoint. It listens on loopback only (appsettings.json) and keeps everything in
 * memory. Tokens are JWT-shaped and unsigned. The plan is always "free" (a billing stand-in
 * answers unpaid), two-factor is off, and no session is ever revoked. Firestore documents come
 * from firestore.json beside this file.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var refreshTokens = new ConcurrentDictionary<string, string>();
var devices = new ConcurrentDictionary<string, JsonObject>();
var googleCodes = new ConcurrentDictionary<string, GoogleCode>();
var googleRefreshTokens = new ConcurrentDictionary<string, GoogleUser>();
var googleIdTokens = new ConcurrentDictionary<string, GoogleUser>();
var documents = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "firestore.json")))!.AsObject();

// ---- Identity Toolkit and secure token (both under /v1/) ----

app.MapPost("/v1/{method}", async (string method, HttpRequest request) =>
{
    if (method == "token")
    {
        var form = await request.ReadFormAsync();
        if (!refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var uid) || FindByUid(uid) is not { } holder)
        {
            return Error(400, "INVALID_REFRESH_TOKEN");
        }

        var newIdToken = IssueIdToken(holder);
        return Results.Json(new Dictionary<string, string>
        {
            ["access_token"] = newIdToken,
            ["expires_in"] = "3600",
            ["token_type"] = "Bearer",
            ["refresh_token"] = form["refresh_token"].ToString(),
            ["id_token"] = newIdToken,
            ["user_id"] = holder.Uid,
            ["project_id"] = "stand-in"
        });
    }

    var body = await request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
    string email = body["email"]?.GetValue<string>()?.Trim() ?? string.Empty;
    string password = body["password"]?.GetValue<string>() ?? string.Empty;
    switch (method)
    {
        case "accounts:signUp":
            if (email.Length == 0) return Error(400, "MISSING_EMAIL");
            if (!email.Contains('@')) return Error(400, "INVALID_EMAIL");
            if (password.Length == 0) return Error(400, "MISSING_PASSWORD");
            if (password.Length < 6) return Error(400, "WEAK_PASSWORD : Password should be at least 6 characters");
            var created = new Account(Guid.NewGuid().ToString("N")[..28], email, password, null, null);
            if (!accounts.TryAdd(email, created)) return Error(400, "EMAIL_EXISTS");
            return SignedIn(created);

        case "accounts:signInWithPassword":
            if (email.Length == 0) return Error(400, "MISSING_EMAIL");
            if (password.Length == 0) return Error(400, "MISSING_PASSWORD");
            if (!accounts.TryGetValue(email, out var account)) return Error(400, "EMAIL_NOT_FOUND");
            if (account.Password != password) return Error(400, "INVALID_PASSWORD");
            return SignedIn(account);

        case "accounts:signInWithIdp":
            var credentials = QueryHelpers.ParseQuery("?" + body["postBody"]?.GetValue<string>());
            if (!googleIdTokens.TryGetValue(credentials["id_token"].ToString(), out var googleUser) || !IsUnexpired(credentials["id_token"].ToString()))
            {
                return Error(400, "INVALID_IDP_RESPONSE");
            }

            // Checks only that the id_token came from this stub's own token exchange and has not
            // expired. Firebase, unlike this stub, verifies the token's Google signature and
            // audience.
            var federated = accounts.GetOrAdd(googleUser.Email, _ => new Account(Guid.NewGuid().ToString("N")[..28], googleUser.Email, null, googleUser.Name, null));
            return SignedIn(federated, "google.com");

        case "accounts:lookup":
            if (FindByIdToken(body["idToken"]?.GetValue<string>()) is not { } user) return Error(400, "INVALID_ID_TOKEN");
            // Gives only uid, e-mail, name and photo. Identity Toolkit's lookup also returns
            // fields such as emailVerified and providerUserInfo.
            return Results.Json(new
            {
                kind = "identitytoolkit#GetAccountInfoResponse",
                users = new[] { new { localId = user.Uid, email = user.Email, displayName = user.DisplayName, photoUrl = user.PhotoUrl } }
            });

        case "accounts:sendOobCode":
            if (!accounts.ContainsKey(email)) return Error(400, "EMAIL_NOT_FOUND");
            Console.WriteLine($"password reset requested for {email} (no mail is sent by the stand-in)");
            return Results.Json(new { kind = "identitytoolkit#GetOobConfirmationCodeResponse", email });

        default:
            return Error(404, "NOT_FOUND");
    }
});

// ---- Cloud functions ----

app.MapGet("/planStatus", (HttpRequest request) =>
    FindByIdToken(Bearer(request)) is null
        ? Results.Json(new { error = "UNAUTHENTICATED" }, statusCode: 401)
        : Results.Json(new { plan = "free" }));

app.MapPost("/googleTokenExchange", async (HttpRequest request) =>
{
    var body = await request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
    string? code = body["code"]?.GetValue<string>();
    if (code != null)
    {
        string verifier = body["codeVerifier"]?.GetValue<string>() ?? string.Empty;
        if (!googleCodes.TryRemove(code, out var pending) ||
            pending.RedirectUri != body["redirectUri"]?.GetValue<string>() ||
            pending.Challenge != Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))))
        {
            return Results.Json(new { error = "invalid_grant", error_description = "Bad code, redirect or verifier." }, statusCode: 400);
        }

        string googleRefresh = RandomToken();
        googleRefreshTokens[googleRefresh] = pending.User;
        return GoogleTokens(pending.User, googleRefresh);
    }

    if (body["grantType"]?.GetValue<string>() == "refresh_token" &&
        googleRefreshTokens.TryGetValue(body["refreshToken"]?.GetValue<string>() ?? string.Empty, out var refreshedUser))
    {
        return GoogleTokens(refreshedUser, null);
    }

    return Results.Json(new { error = "invalid_grant", error_description = "Unknown refresh token." }, statusCode: 400);
});

// ---- Google's consent page: asks which account to use, then returns a code to the program ----

app.MapGet("/o/oauth2/v2/auth", (HttpRequest request) =>
{
    var query = request.Query;
    // Any loopback address passes. Google, unlike this stub, also requires the redirect URI to be
    // registered for the client_id, and this stub ignores client_id and scope altogether.
    if (!IsLoopback(query["redirect_uri"].ToString()))
    {
        return Results.BadRequest("redirect_uri must be a loopback address");
    }

    // Takes any e-mail and name, with no password and no real account behind them.
    return Page("Sign in with Google (stand-in)", $"""
        <form method="post">
          <input type="hidden" name="redirect_uri" value="{Html(query["redirect_uri"])}">
          <input type="hidden" name="code_challenge" value="{Html(query["code_challenge"])}">
          <p><label>E-mail <input name="email" type="email" required></label></p>
          <p><label>Name <input name="name"></label></p>
          <p><button>Continue</button> <button name="cancel" value="1">Cancel</button></p>
        </form>
        """);
});

app.MapPost("/o/oauth2/v2/auth", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string redirectUri = form["redirect_uri"].ToString();
    if (!IsLoopback(redirectUri))
    {
        return Results.BadRequest("redirect_uri must be a loopback address");
    }

    string email = form["email"].ToString().Trim();
    if (form["cancel"] == "1" || email.Length == 0)
    {
        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, "error", "access_denied"));
    }

    string name = form["name"].ToString().Trim();
    string code = RandomToken();
    googleCodes[code] = new GoogleCode(new GoogleUser(email, name.Length == 0 ? email : name), form["code_challenge"].ToString(), redirectUri);
    // The redirect carries only the code (or the error). Google, unlike this stub, also echoes
    // back the state parameter when the request sent one.
    return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, "code", code));
});

// ---- The site: session and two-factor API ----

app.MapGet("/api/user/sessions", (HttpRequest request) =>
{
    if (FindByIdToken(Bearer(request)) is not { } user) return Results.Json(new { error = "UNAUTHENTICATED" }, statusCode: 401);
    devices.TryGetValue(user.Uid, out var device);
    string? thisDevice = request.Headers["x-tuneup-device-id"];
    return Results.Json(new
    {
        sessionRevoked = false,
        sessionRevokedByTimestamp = false,
        deviceOccupiedByAnother = device != null && thisDevice != null && device["deviceId"]?.GetValue<string>() != thisDevice,
        device
    });
});

app.MapPost("/api/user/sessions", async (HttpRequest request) =>
{
    if (FindByIdToken(Bearer(request)) is not { } user) return Results.Json(new { error = "UNAUTHENTICATED" }, statusCode: 401);
    var body = await request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
    if (body["action"]?.GetValue<string>() != "register_app_device") return Results.Json(new { error = "UNKNOWN_ACTION" }, statusCode: 400);
    body.Remove("action");
    devices[user.Uid] = body;
    return Results.Json(new { ok = true });
});

app.MapGet("/api/user/two-factor", () => Results.Json(new { enabled = false }));
app.MapPost("/api/user/two-factor", () => Results.Json(new { error = "INVALID_2FA_CODE" }, statusCode: 400));

// ---- The site: browser pages that hand a TuneUP:// link back to the program ----

app.MapGet("/auth", (HttpRequest request) => AuthForm(request.Query["mode"] == "register", null));

app.MapPost("/auth", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    bool register = form["mode"] == "register";
    string email = form["email"].ToString().Trim();
    string password = form["password"].ToString();
    Account? account;
    if (register)
    {
        if (!email.Contains('@') || password.Length < 6)
        {
            return AuthForm(true, "Enter a valid e-mail address and a password of at least 6 characters.");
        }

        string name = form["name"].ToString().Trim();
        account = new Account(Guid.NewGuid().ToString("N")[..28], email, password, name.Length == 0 ? null : name, null);
        if (!accounts.TryAdd(email, account)) return AuthForm(true, "An account with this e-mail address already exists.");
    }
    else if (!accounts.TryGetValue(email, out account) || account.Password != password)
    {
        return AuthForm(false, "The e-mail address or password is incorrect.");
    }

    string refresh = RandomToken();
    refreshTokens[refresh] = account.Uid;
    string link = QueryHelpers.AddQueryString("TuneUP://auth", new Dictionary<string, string?>
    {
        ["token"] = IssueIdToken(account),
        ["refresh"] = refresh,
        ["provider"] = "firebase",
        ["email"] = account.Email,
        ["name"] = account.DisplayName ?? account.Email,
        ["plan"] = "free"
    });
    return Page("Signed in", $"""
        <p>You are signed in. Returning to TuneUP...</p>
        <p><a href="{Html(link)}">Open TuneUP</a></p>
        <script>location.href = {JsonSerializer.Serialize(link)};</script>
        """);
});

app.MapGet("/forgot", () => Page("Reset your password", """
    <form method="post">
      <p><label>E-mail <input name="email" type="email" required></label></p>
      <p><button>Send reset link</button></p>
    </form>
    """));

app.MapPost("/forgot", async (HttpRequest request) =>
{
    string email = (await request.ReadFormAsync())["email"].ToString().Trim();
    if (accounts.ContainsKey(email))
    {
        Console.WriteLine($"password reset requested for {email} (no mail is sent by the stand-in)");
    }

    return Page("Reset your password", $"<p>If an account exists for {Html(email)}, a reset link would now be on its way.</p>");
});

// ---- Firestore documents ----

app.MapGet("/v1/projects/{project}/databases/{database}/documents/{**path}", (string project, string path) =>
{
    // A missing userSecurity document comes back as an empty document, where Firestore would
    // answer 404. The reply also leaves out createTime and updateTime, and it always names the
    // (default) database, whatever database the path asked for.
    var fields = documents[path]?.DeepClone() ?? (path.StartsWith("userSecurity/", StringComparison.Ordinal) ? new JsonObject() : null);
    if (fields == null)
    {
        return Results.Json(new { error = new { code = 404, message = $"Document {path} not found.", status = "NOT_FOUND" } }, statusCode: 404);
    }

    return Results.Json(new JsonObject
    {
        ["name"] = $"projects/{project}/databases/(default)/documents/{path}",
        ["fields"] = fields
    });
});

// ---- Telemetry ----

app.MapPost("/telemetry", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    Console.WriteLine($"telemetry: {await reader.ReadToEndAsync()}");
    return Results.Ok();
});

app.Run();

// ---- Helpers ----

IResult Error(int status, string message) =>
    Results.Json(new { error = new { code = status, message } }, statusCode: status);

IResult SignedIn(Account account, string? providerId = null)
{
    string refresh = RandomToken();
    refreshTokens[refresh] = account.Uid;
    return Results.Json(new
    {
        localId = account.Uid,
        email = account.Email,
        displayName = account.DisplayName,
        fullName = account.DisplayName,
        photoUrl = account.PhotoUrl,
        providerId,
        idToken = IssueIdToken(account),
        refreshToken = refresh,
        expiresIn = "3600",
        registered = true
    });
}

IResult GoogleTokens(GoogleUser user, string? googleRefresh)
{
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    string idToken = Jwt(new Dictionary<string, object?>
    {
        ["iss"] = "https://accounts.google.com",
        ["sub"] = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(user.Email)))[..21],
        ["email"] = user.Email,
        ["email_verified"] = true,
        ["name"] = user.Name,
        ["iat"] = now,
        ["exp"] = now + 3600
    });
    googleIdTokens[idToken] = user;
    return Results.Json(new { access_token = RandomToken(), expires_in = 3599, token_type = "Bearer", scope = "openid email profile", id_token = idToken, refresh_token = googleRefresh });
}

string IssueIdToken(Account account)
{
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    return Jwt(new Dictionary<string, object?>
    {
        ["iss"] = "https://securetoken.google.com/stand-in",
        ["user_id"] = account.Uid,
        ["sub"] = account.Uid,
        ["email"] = account.Email,
        ["name"] = account.DisplayName,
        ["auth_time"] = now,
        ["iat"] = now,
        ["exp"] = now + 3600
    });
}

static string Jwt(Dictionary<string, object?> claims)
{
    var present = claims.Where(claim => claim.Value != null).ToDictionary(claim => claim.Key, claim => claim.Value);
    // The header says alg none and the third part is a fixed word, so the token is unsigned.
    // Firebase and Google ID tokens, unlike these, are RS256-signed.
    return $"{Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "none", typ = "JWT" }))}.{Base64Url(JsonSerializer.SerializeToUtf8Bytes(present))}.stand-in";
}

static JsonObject? Claims(string? token)
{
    var parts = token?.Split('.');
    if (parts is not { Length: 3 }) return null;
    try
    {
        return JsonNode.Parse(WebEncoders.Base64UrlDecode(parts[1]))?.AsObject();
    }
    catch (Exception)
    {
        return null;
    }
}

static bool IsUnexpired(string? token) =>
    Claims(token)?["exp"]?.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

Account? FindByUid(string uid) => accounts.Values.FirstOrDefault(account => account.Uid == uid);

Account? FindByIdToken(string? token) =>
    IsUnexpired(token) && Claims(token)?["user_id"]?.GetValue<string>() is { } uid ? FindByUid(uid) : null;

static string? Bearer(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
}

static bool IsLoopback(string uri) =>
    Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.IsLoopback;

static string Base64Url(byte[] bytes) => WebEncoders.Base64UrlEncode(bytes);

static string RandomToken() => Base64Url(RandomNumberGenerator.GetBytes(24));

static string Html(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);

static IResult Page(string title, string body) => Results.Content(
    $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{Html(title)}</title></head><body><h1>{Html(title)}</h1>{body}</body></html>",
    "text/html; charset=utf-8");

static IResult AuthForm(bool register, string? message) => Page(register ? "Create your account" : "Sign in", $"""
    {(message == null ? string.Empty : $"<p style=\"color:#b00\">{Html(message)}</p>")}
    <form method="post">
      <input type="hidden" name="mode" value="{(register ? "register" : "login")}">
      {(register ? "<p><label>Name <input name=\"name\"></label></p>" : string.Empty)}
      <p><label>E-mail <input name="email" type="email" required></label></p>
      <p><label>Password <input name="password" type="password" required></label></p>
      <p><button>{(register ? "Create account" : "Sign in")}</button></p>
    </form>
    <p><a href="/auth{(register ? string.Empty : "?mode=register")}">{(register ? "I already have an account" : "Create an account")}</a> · <a href="/forgot">Forgot password</a></p>
    """);

internal sealed record Account(string Uid, string Email, string? Password, string? DisplayName, string? PhotoUrl);

internal sealed record GoogleUser(string Email, string Name);

internal sealed record GoogleCode(GoogleUser User, string Challenge, string RedirectUri);
