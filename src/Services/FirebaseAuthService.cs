/*
 * Calls the Firebase Authentication REST endpoints for email sign-in, registration,
 * identity-provider sign-in, token refresh and password reset. Every outcome comes back as a
 * FirebaseAuthResult rather than as an exception for server-side errors. Each successful reply is
 * deserialized into a mutable FirebaseAuthResponse, filled in first from the ID token's own claims
 * by EnrichAuthResponse and then from an accounts:lookup call, and finally copied into the
 * read-only result by Success. Failed replies become the server's error message when it can be
 * parsed, otherwise a fixed code such as AUTH_FAILED. Network exceptions from HttpClient are not
 * caught and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace TuneUP.Services
{
    // Firebase Identity Toolkit REST API wrapper.
    public sealed class FirebaseAuthService
    {
        /// <summary>
        /// One client per service instance, reused for every request it sends.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _apiKey;
        /// <summary>
        /// Case-insensitive matching lets camelCase reply fields such as idToken and displayName
        /// fill the PascalCase properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        internal static string IdentityToolkitUrl => EnvConfig.Get("IDENTITY_TOOLKIT_URL") ?? "https://identitytoolkit.googleapis.com";

        private static string SecureTokenUrl => EnvConfig.Get("SECURE_TOKEN_URL") ?? "https://securetoken.googleapis.com";

        public FirebaseAuthService(string apiKey)
        {
            // A null key throws at construction; the key is later appended to every request URL as
            // the key query parameter.
            _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
            _httpClient = new HttpClient();
        }

        public Task<FirebaseAuthResult> SignInAsync(string email, string password)
        {
            // returnSecureToken asks the service to include an ID token and a refresh token in the
            // reply.
            var payload = new
            {
                email,
                password,
                returnSecureToken = true
            };

            return SendAuthRequestAsync("accounts:signInWithPassword", payload);
        }

        /// <summary>
        /// Sends the same payload as sign-in, but to accounts:signUp, which creates the account.
        /// </summary>
        public Task<FirebaseAuthResult> RegisterAsync(string email, string password)
        {
            var payload = new
            {
                email,
                password,
                returnSecureToken = true
            };

            return SendAuthRequestAsync("accounts:signUp", payload);
        }

        public Task<FirebaseAuthResult> SignInWithIdpAsync(string providerId, string idToken, string? accessToken = null)
        {
            if (string.IsNullOrWhiteSpace(providerId))
            {
                throw new ArgumentException("Provider id is required.", nameof(providerId));
            }

            // At least one token is required; when both are blank, an ArgumentException is thrown
            // before any request is made.
            if (string.IsNullOrWhiteSpace(idToken) && string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentException("Id token or access token is required.");
            }

            // The provider credentials travel as a form-encoded string inside the JSON body. With
            // providerId "google.com", idToken "abc" and no access token, postBody is
            // "id_token=abc&providerId=google.com". When an access token is given, a null idToken
            // is sent as an empty id_token.
            var postBody = accessToken == null
                ? $"id_token={Uri.EscapeDataString(idToken)}&providerId={Uri.EscapeDataString(providerId)}"
                : $"id_token={Uri.EscapeDataString(idToken ?? string.Empty)}&access_token={Uri.EscapeDataString(accessToken)}&providerId={Uri.EscapeDataString(providerId)}";

            var payload = new
            {
                postBody,
                requestUri = "http://localhost",
                returnSecureToken = true,
                returnIdpCredential = true
            };

            // Uses the same reply handling as email sign-in, including enrichment and lookup.
            return SendCustomRequestAsync("accounts:signInWithIdp", payload);
        }

        public async Task<FirebaseAuthResult> RefreshIdTokenAsync(string refreshToken)
        {
            // A blank refresh token fails locally with REFRESH_TOKEN_MISSING, without contacting
            // the server.
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return FirebaseAuthResult.Fail("REFRESH_TOKEN_MISSING");
            }

            var url = $"{SecureTokenUrl}/v1/token?key={_apiKey}";
            // This endpoint takes a form-encoded body rather than JSON, so it does not go through
            // SendCustomRequestAsync.
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken
            });

            using var response = await _httpClient.PostAsync(url, content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return FirebaseAuthResult.Fail(TryParseError(body) ?? "REFRESH_TOKEN_FAILED");
            }

            var refreshResponse = JsonSerializer.Deserialize<FirebaseTokenRefreshResponse>(body, JsonOptions);
            if (refreshResponse == null || string.IsNullOrWhiteSpace(refreshResponse.IdToken))
            {
                return FirebaseAuthResult.Fail("REFRESH_TOKEN_FAILED");
            }

            // Only the two tokens come from the refresh reply; name, photo and plan are rebuilt
            // below from the new ID token's claims.
            var authResponse = new FirebaseAuthResponse
            {
                IdToken = refreshResponse.IdToken,
                RefreshToken = refreshResponse.RefreshToken
            };

            EnrichAuthResponse(authResponse);
            // Unlike SendCustomRequestAsync, this lookup always runs, and its non-blank values
            // overwrite what the claims supplied, including the email.
            var lookup = await LookupUserAsync(refreshResponse.IdToken);
            if (lookup != null)
            {
                if (!string.IsNullOrWhiteSpace(lookup.DisplayName))
                {
                    authResponse.DisplayName = lookup.DisplayName;
                    authResponse.FullName = lookup.DisplayName;
                }

                if (!string.IsNullOrWhiteSpace(lookup.PhotoUrl))
                {
                    authResponse.PhotoUrl = lookup.PhotoUrl;
                }

                if (!string.IsNullOrWhiteSpace(lookup.Email))
                {
                    authResponse.Email = lookup.Email;
                }
            }

            return FirebaseAuthResult.Success(authResponse);
        }

        public Task<FirebaseAuthResult> SendPasswordResetAsync(string email)
        {
            var payload = new
            {
                requestType = "PASSWORD_RESET",
                email
            };

            // When the reply carries no ID token, enrichment and lookup are skipped, so a success
            // here only means the request was accepted.
            return SendCustomRequestAsync("accounts:sendOobCode", payload);
        }

        /// <summary>
        /// A plain pass-through used by the email sign-in and registration calls, so both share the
        /// same handling.
        /// </summary>
        private Task<FirebaseAuthResult> SendAuthRequestAsync(string method, object payload)
        {
            return SendCustomRequestAsync(method, payload);
        }

        private async Task<FirebaseAuthResult> SendCustomRequestAsync(string method, object payload)
        {
            var url = $"{IdentityToolkitUrl}/v1/{method}?key={_apiKey}";
            var json = JsonSerializer.Serialize(payload);
            using var response = await _httpClient.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));

            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // For example, a 400 reply whose body is {"error":{"message":"EMAIL_EXISTS"}}
                // gives a failure with ErrorMessage EMAIL_EXISTS, while a body that cannot be
                // parsed gives AUTH_FAILED.
                return FirebaseAuthResult.Fail(TryParseError(body) ?? "AUTH_FAILED");
            }

            var result = JsonSerializer.Deserialize<FirebaseAuthResponse>(body, JsonOptions);
            if (result == null)
            {
                return FirebaseAuthResult.Fail("INVALID_RESPONSE");
            }

            EnrichAuthResponse(result);
            // The lookup round trip is made only when a token exists and the claims left the
            // display name or the photo blank; its values fill blanks and never replace existing
            // ones.
            if (!string.IsNullOrWhiteSpace(result.IdToken) &&
                (string.IsNullOrWhiteSpace(result.DisplayName) || string.IsNullOrWhiteSpace(result.PhotoUrl)))
            {
                var lookup = await LookupUserAsync(result.IdToken);
                if (lookup != null)
                {
                    if (string.IsNullOrWhiteSpace(result.DisplayName) && !string.IsNullOrWhiteSpace(lookup.DisplayName))
                    {
                        result.DisplayName = lookup.DisplayName;
                    }

                    if (string.IsNullOrWhiteSpace(result.FullName) && !string.IsNullOrWhiteSpace(lookup.DisplayName))
                    {
                        result.FullName = lookup.DisplayName;
                    }

                    if (string.IsNullOrWhiteSpace(result.PhotoUrl) && !string.IsNullOrWhiteSpace(lookup.PhotoUrl))
                    {
                        result.PhotoUrl = lookup.PhotoUrl;
                    }
                }
            }

            return FirebaseAuthResult.Success(result);
        }

        /// <summary>
        /// Expects the {"error":{"message":...}} shape and returns null for any other body, so
        /// callers fall back to their own code.
        /// </summary>
        private static string? TryParseError(string json)
        {
            try
            {
                var error = JsonSerializer.Deserialize<FirebaseErrorResponse>(json, JsonOptions);
                return error?.Error?.Message;
            }
            catch
            {
                return null;
            }
        }

        private static void EnrichAuthResponse(FirebaseAuthResponse response)
        {
            if (string.IsNullOrWhiteSpace(response.IdToken))
            {
                return;
            }

            // When both name and photo are already known, the token is not parsed at all, so Plan
            // stays as it was.
            if (!string.IsNullOrWhiteSpace(response.FullName) && !string.IsNullOrWhiteSpace(response.PhotoUrl))
            {
                return;
            }

            var payload = DecodeJwtPayload(response.IdToken);
            if (payload == null)
            {
                return;
            }

            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (string.IsNullOrWhiteSpace(response.FullName))
                {
                    if (doc.RootElement.TryGetProperty("name", out var nameValue))
                    {
                        // GetString throws if the claim is not a string; the catch below then
                        // keeps whatever fields were set before the failure.
                        response.FullName = nameValue.GetString();
                    }
                }

                if (string.IsNullOrWhiteSpace(response.PhotoUrl))
                {
                    if (doc.RootElement.TryGetProperty("picture", out var pictureValue))
                    {
                        response.PhotoUrl = pictureValue.GetString();
                    }
                }

                // Plan is taken from the first string-valued claim among plan, tier and
                // subscription, in that order.
                if (string.IsNullOrWhiteSpace(response.Plan))
                {
                    if (doc.RootElement.TryGetProperty("plan", out var planValue) && planValue.ValueKind == JsonValueKind.String)
                    {
                        response.Plan = planValue.GetString();
                    }
                    else if (doc.RootElement.TryGetProperty("tier", out var tierValue) && tierValue.ValueKind == JsonValueKind.String)
                    {
                        response.Plan = tierValue.GetString();
                    }
                    else if (doc.RootElement.TryGetProperty("subscription", out var subValue) && subValue.ValueKind == JsonValueKind.String)
                    {
                        response.Plan = subValue.GetString();
                    }
                }

                // DisplayName falls back to the full name, so callers get one whenever the token
                // carried a name.
                if (string.IsNullOrWhiteSpace(response.DisplayName) && !string.IsNullOrWhiteSpace(response.FullName))
                {
                    response.DisplayName = response.FullName;
                }
            }
            catch
            {
            }
        }

        private static string? DecodeJwtPayload(string idToken)
        {
            var parts = idToken.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }

            // The payload segment is base64url. Mapping '-' and '_' back to '+' and '/' and
            // restoring the padding turns it into standard Base64: a 10-character segment (10 % 4
            // = 2) gets "==" and an 11-character one gets "=". A remainder of 1 is not valid
            // Base64, so FromBase64String throws and null is returned.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            var mod4 = payload.Length % 4;
            switch (mod4)
            {
                case 2:
                    payload += "==";
                    break;
                case 3:
                    payload += "=";
                    break;
            }

            try
            {
                var bytes = Convert.FromBase64String(payload);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first user in the lookup reply, or null on any non-success status or an
        /// empty users list; error details in the body are not reported.
        /// </summary>
        private async Task<FirebaseLookupUser?> LookupUserAsync(string idToken)
        {
            var payload = JsonSerializer.Serialize(new { idToken });
            var url = $"{IdentityToolkitUrl}/v1/accounts:lookup?key={_apiKey}";
            using var response = await _httpClient.PostAsync(url, new StringContent(payload, Encoding.UTF8, "application/json"));
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var lookup = JsonSerializer.Deserialize<FirebaseLookupResponse>(body, JsonOptions);
            return lookup?.Users?.Count > 0 ? lookup.Users[0] : null;
        }
    }

    /// <summary>
    /// Instances come only from Success or Fail. A failure carries just ErrorMessage, and a success
    /// carries the token and profile fields with ErrorMessage null.
    /// </summary>
    public sealed class FirebaseAuthResult
    {
        private FirebaseAuthResult()
        {
        }

        public bool IsSuccess { get; private set; }
        public string? ErrorMessage { get; private set; }
        public string? IdToken { get; private set; }
        public string? Email { get; private set; }
        public string? DisplayName { get; private set; }
        public string? FullName { get; private set; }
        public string? PhotoUrl { get; private set; }
        public string? Plan { get; private set; }
        public string? RefreshToken { get; private set; }

        public static FirebaseAuthResult Success(FirebaseAuthResponse response)
        {
            return new FirebaseAuthResult
            {
                IsSuccess = true,
                IdToken = response.IdToken,
                Email = response.Email,
                DisplayName = response.DisplayName,
                FullName = response.FullName,
                PhotoUrl = response.PhotoUrl,
                Plan = response.Plan,
                RefreshToken = response.RefreshToken
            };
        }

        public static FirebaseAuthResult Fail(string errorMessage)
        {
            return new FirebaseAuthResult
            {
                IsSuccess = false,
                ErrorMessage = errorMessage
            };
        }
    }

    /// <summary>
    /// A mutable working copy, filled by deserialization or by the refresh path and then enriched
    /// in place before being copied into a result.
    /// </summary>
    public sealed class FirebaseAuthResponse
    {
        public string? IdToken { get; set; }
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
        public string? FullName { get; set; }
        public string? PhotoUrl { get; set; }
        public string? Plan { get; set; }
        public string? RefreshToken { get; set; }
    }

    /// <summary>
    /// Deserialization target for the secure-token refresh reply, whose names are snake_case;
    /// only IdToken and RefreshToken are read from it.
    /// </summary>
    public sealed class FirebaseTokenRefreshResponse
    {
        [JsonPropertyName("id_token")]
        public string? IdToken { get; set; }
        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }
        [JsonPropertyName("user_id")]
        public string? UserId { get; set; }
        [JsonPropertyName("expires_in")]
        public string? ExpiresIn { get; set; }
    }

    /// <summary>
    /// Shape of the accounts:lookup reply, a users array whose first entry LookupUserAsync returns.
    /// </summary>
    public sealed class FirebaseLookupResponse
    {
        public List<FirebaseLookupUser>? Users { get; set; }
    }

    public sealed class FirebaseLookupUser
    {
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
        public string? PhotoUrl { get; set; }
    }

    /// <summary>
    /// Shape of an error reply, read only by TryParseError.
    /// </summary>
    public sealed class FirebaseErrorResponse
    {
        public FirebaseErrorDetail? Error { get; set; }
    }

    public sealed class FirebaseErrorDetail
    {
        public string? Message { get; set; }
    }
}
