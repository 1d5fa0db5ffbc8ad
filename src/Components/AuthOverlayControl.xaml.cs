/*
 * Runs sign-in for the desktop app: email and password, Google through a browser sign-in that
 * redirects back to a local port, and tokens passed in through an external link. Each path calls
 * ResolvePlanAsync to check for revocation and fetch the plan. If two-factor is on, the attempt
 * waits in _pendingLogin for a code; it then reaches CompleteLoginAsync, which applies the
 * single-device rule for paid plans, saves DPAPI-encrypted credentials, registers the device and
 * raises Authenticated. A two-second timer then runs ValidateDesktopSessionAsync to refresh
 * tokens, detect revocation and re-sync the profile. Any revocation goes through
 * HandleAppSessionRevoked, which wipes the session and shows the login panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using TuneUP.Services;

namespace TuneUP.Components
{
    public partial class AuthOverlayControl : UserControl
    {
        /// <summary>
        /// Static initializers run in the order they are written, so FirebaseProjectId must come
        /// before CloudFunctionsUrl, which embeds it, and CloudFunctionsUrl before
        /// GoogleTokenExchangeEndpoint. Each value is read from EnvConfig once, when the type is
        /// initialized, and falls back to the literal when EnvConfig returns null.
        /// </summary>
        private static readonly string FirebaseProjectId = EnvConfig.Get("FIREBASE_PROJECT_ID") ?? "your-firebase-project-id";
        private static readonly string SiteBaseUrl = EnvConfig.Get("SITE_BASE_URL") ?? "https://www.app-portal.example";
        private static readonly string CloudFunctionsUrl = EnvConfig.Get("CLOUD_FUNCTIONS_URL") ?? $"https://us-central1-{FirebaseProjectId}.cloudfunctions.net";
        private static readonly string FirestoreUrl = EnvConfig.Get("FIRESTORE_URL") ?? "https://firestore.googleapis.com";
        private static readonly string GoogleAccountsUrl = EnvConfig.Get("GOOGLE_ACCOUNTS_URL") ?? "https://accounts.google.com";
        private static readonly Uri GoogleTokenExchangeEndpoint = new($"{CloudFunctionsUrl}/googleTokenExchange");
        private const string GoogleOAuthScope = "openid email profile";
        /// <summary>
        /// FetchPlanAsync treats a planStatus reply as a revocation only when the status is 401 and
        /// the body contains this text, matched without regard to case.
        /// </summary>
        private const string AppSessionRevokedCode = "APP_SESSION_REVOKED";
        /// <summary>
        /// The same endpoint serves two calls: a GET asks whether two-factor is enabled, and a POST
        /// checks a submitted code.
        /// </summary>
        private static readonly Uri TwoFactorEndpoint = new($"{SiteBaseUrl}/api/user/two-factor");
        /// <summary>
        /// One client is shared by every request in this class. Authorization and device headers
        /// are set on each HttpRequestMessage rather than on DefaultRequestHeaders, so concurrent
        /// calls carrying different tokens do not interfere.
        /// </summary>
        private static readonly HttpClient AuthHttpClient = new();
        private readonly FirebaseAuthService _firebaseAuthService;
        /// <summary>
        /// Maps raw backend error codes to localization keys for LocalizeAuthError. The comparer
        /// ignores case, so "invalid_email" finds the same entry as "INVALID_EMAIL". Several codes
        /// share one key; for example, the three credential failures all show the same message.
        /// </summary>
        private static readonly Dictionary<string, string> AuthErrorMessageMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["INVALID_LOGIN_CREDENTIALS"] = "AuthError_InvalidCredentials",
            ["EMAIL_NOT_FOUND"] = "AuthError_InvalidCredentials",
            ["INVALID_PASSWORD"] = "AuthError_InvalidCredentials",
            ["INVALID_EMAIL"] = "AuthError_InvalidEmail",
            ["MISSING_EMAIL"] = "AuthError_MissingEmail",
            ["MISSING_PASSWORD"] = "AuthError_MissingPassword",
            ["USER_DISABLED"] = "AuthError_UserDisabled",
            ["TOO_MANY_ATTEMPTS_TRY_LATER"] = "AuthError_TooManyAttempts",
            ["EMAIL_EXISTS"] = "AuthError_EmailExists",
            ["WEAK_PASSWORD"] = "AuthError_WeakPassword",
            ["OPERATION_NOT_ALLOWED"] = "AuthError_OperationNotAllowed",
            ["NETWORK_REQUEST_FAILED"] = "AuthError_NetworkRequestFailed",
            ["INVALID_IDP_RESPONSE"] = "AuthError_InvalidIdpResponse",
            ["INVALID_OAUTH_CLIENT"] = "AuthError_InvalidOauthClient",
            ["INVALID_ID_TOKEN"] = "AuthError_InvalidIdToken",
            ["TOKEN_EXPIRED"] = "AuthError_TokenExpired",
            ["USER_TOKEN_EXPIRED"] = "AuthError_TokenExpired",
            ["CREDENTIAL_TOO_OLD_LOGIN_AGAIN"] = "AuthError_CredentialTooOld",
            ["REFRESH_TOKEN_MISSING"] = "AuthError_RefreshTokenMissing",
            ["REFRESH_TOKEN_FAILED"] = "AuthError_RefreshTokenFailed",
            ["AUTH_FAILED"] = "AuthError_AuthFailed",
            ["INVALID_RESPONSE"] = "AuthError_InvalidResponse",
            ["MISSING_ID_TOKEN"] = "AuthError_MissingIdToken",
            ["INVALID_CODE"] = "AuthError_InvalidCode",
            ["INVALID_2FA_CODE"] = "AuthError_Invalid2faCode",
            ["OTP_INVALID"] = "AuthError_Invalid2faCode",
            ["OTP_EXPIRED"] = "AuthError_OtpExpired"
        };

        /// <summary>
        /// File name of the encrypted remembered-login record, which LoadRememberedCredentials,
        /// SaveRememberedCredentials and ClearRememberedCredentials all use.
        /// </summary>
        private const string RememberMeFileName = "remember.dat";
        /// <summary>
        /// The path sits in the per-user local application data folder. SaveRememberedCredentials
        /// creates the folder before writing.
        /// </summary>
        private static readonly string RememberMeFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TuneUP",
            RememberMeFileName);
        /// <summary>
        /// Holds the generated device id so GetAppDeviceId returns the same value on later starts,
        /// even if the inputs it hashes change.
        /// </summary>
        private static readonly string DeviceIdFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TuneUP",
            "device.id");

        /// <summary>
        /// JSON shape of the encrypted remembered-login file. Provider decides which fields
        /// AutoLoginAsync relies on: a Firebase refresh token plus an optional email and password
        /// for "password", a Firebase and/or Google refresh token for "google", and a Firebase
        /// refresh token alone for "firebase".
        /// </summary>
        private sealed class RememberedCredentials
        {
            public string? Email { get; set; }
            public string? Password { get; set; }
            public string? Provider { get; set; }
            public string? RefreshToken { get; set; }
            public string? GoogleRefreshToken { get; set; }
            public string? DisplayName { get; set; }
            public string? PhotoUrl { get; set; }
            /// <summary>
            /// The moment until which auto-login skips the two-factor prompt; IsTrustedDevice
            /// compares it with the current UTC time.
            /// </summary>
            public DateTime? TrustedDeviceUntilUtc { get; set; }
        }

        /// <summary>
        /// Carries one sign-in attempt from the provider-specific code, through the optional
        /// two-factor prompt, into CompleteLoginAsync. It is mutable on purpose:
        /// ResolveSingleDeviceProPolicyAsync, EnrichContextFromFirebaseLookupAsync and
        /// TwoFactorConfirm_Click change its fields before it is saved.
        /// </summary>
        private sealed class PendingLoginContext
        {
            public string? Provider { get; set; }
            public string? IdToken { get; set; }
            public string? Email { get; set; }
            public string? Password { get; set; }
            public string? RefreshToken { get; set; }
            public string? GoogleRefreshToken { get; set; }
            public string? DisplayName { get; set; }
            public string? PhotoUrl { get; set; }
            public string? Plan { get; set; }
            public bool Remember { get; set; }
            public DateTime? TrustedDeviceUntilUtc { get; set; }
            /// <summary>
            /// Starts true so CompleteLoginAsync registers this machine as the account's desktop
            /// device. ResolveSingleDeviceProPolicyAsync clears it when it has already registered
            /// the device, or when the user chose to continue on the free plan.
            /// </summary>
            public bool RegisterAppDevice { get; set; } = true;
            /// <summary>
            /// Set when the user picks free mode over a device conflict. CompleteLoginAsync copies
            /// it into _ignoreDeviceOccupancyRevocation, so the watchdog does not log out just
            /// because another device holds the paid slot.
            /// </summary>
            public bool ForcedFreeMode { get; set; }
        }

        /// <summary>
        /// Result of a Google token exchange. ErrorMessage is filled only by
        /// ExchangeGoogleCodeAsync on failure, and AuthGoogle_Click shows it to the user.
        /// </summary>
        private sealed class GoogleTokenResult
        {
            public string? IdToken { get; set; }
            public string? AccessToken { get; set; }
            public string? RefreshToken { get; set; }
            public string? ErrorMessage { get; set; }
        }

        /// <summary>
        /// Plan is null when planStatus returned no plan or the call failed. SessionRevoked is true
        /// only for the 401 case described at AppSessionRevokedCode.
        /// </summary>
        private sealed class PlanStatusResult
        {
            public string? Plan { get; set; }
            public bool SessionRevoked { get; set; }
        }

        /// <summary>
        /// Each Has* flag records whether the site's JSON carried that property at all, so "absent"
        /// can be told apart from "false". IsDesktopSessionRevokedAsync uses the Has* flags to
        /// choose which signal decides.
        /// </summary>
        private sealed class SiteSessionState
        {
            public bool HasSessionRevoked { get; init; }
            public bool SessionRevoked { get; init; }
            public bool HasSessionRevokedByTimestamp { get; init; }
            public bool SessionRevokedByTimestamp { get; init; }
            public bool HasDeviceOccupiedByAnother { get; init; }
            public bool DeviceOccupiedByAnother { get; init; }
        }

        /// <summary>
        /// The desktop device the server currently holds for the account, read from the "device"
        /// object in the sessions response.
        /// </summary>
        private sealed class SessionDeviceInfo
        {
            public string? DeviceId { get; init; }
            public string? DeviceName { get; init; }
            public string? Platform { get; init; }
            public string? OsVersion { get; init; }
        }

        /// <summary>
        /// Set just before the first real auto-login, so BeginAutoLogin runs it at most once per
        /// control. It stays false when the cache holds nothing usable, which lets a later call try
        /// again.
        /// </summary>
        private bool _autoLoginAttempted;
        /// <summary>
        /// The attempt waiting for a two-factor code. It is null whenever the prompt is not
        /// showing, because HideTwoFactorPrompt clears it.
        /// </summary>
        private PendingLoginContext? _pendingLogin;
        /// <summary>
        /// Stops a second click on the confirm button from sending another verification while one
        /// is still in flight.
        /// </summary>
        private bool _twoFactorBusy;
        private readonly DispatcherTimer _sessionWatchdogTimer;
        /// <summary>
        /// DispatcherTimer keeps firing while an async tick is still awaiting network calls. This
        /// flag makes those overlapping ticks return at once instead of stacking up validations.
        /// </summary>
        private bool _sessionWatchdogBusy;
        /// <summary>
        /// The _active* fields describe the signed-in session. SetActiveSessionFromContext fills
        /// them, ResetActiveSession clears them, and the watchdog refreshes the tokens and profile
        /// values in place.
        /// </summary>
        private string? _activeRefreshToken;
        private string? _activeIdToken;
        private string? _activeEmail;
        private string? _activeDisplayName;
        private string? _activePhotoUrl;
        private string? _activePlan;
        /// <summary>
        /// Once a profile sync has received a non-null plan from planStatus, later syncs skip that
        /// call. ResetActiveSession clears the flag for the next session.
        /// </summary>
        private bool _isPlanVerified;
        /// <summary>
        /// When true, the watchdog asks IsDesktopSessionRevokedAsync to ignore the site's
        /// device-occupancy verdict; see ForcedFreeMode.
        /// </summary>
        private bool _ignoreDeviceOccupancyRevocation;
        /// <summary>
        /// MinValue means the first watchdog tick after a reset runs a profile sync immediately.
        /// </summary>
        private DateTime _nextProfileSyncAtUtc = DateTime.MinValue;
        /// <summary>
        /// Computed once, when the type is initialized. DeviceIdFilePath is declared earlier in the
        /// class, so it is already set when GetAppDeviceId reads it here.
        /// </summary>
        private static readonly string CurrentAppDeviceId = GetAppDeviceId();
        /// <summary>
        /// Length of two-factor trust granted at login, or when the user ticks "remember device" on
        /// the code prompt.
        /// </summary>
        private static readonly TimeSpan TrustedDeviceDuration = TimeSpan.FromDays(30);
        /// <summary>
        /// Minimum gap between profile syncs. With two-second ticks, a sync runs roughly every 23rd
        /// tick: 45 / 2 = 22.5, rounded up.
        /// </summary>
        private static readonly TimeSpan ActiveProfileSyncInterval = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Reads EnvConfig on every access and yields an empty string when unset, which makes
        /// IsFirebaseConfigured fail. The constructor captures the value once for
        /// FirebaseAuthService.
        /// </summary>
        private static string FirebaseApiKey => EnvConfig.Get("FIREBASE_API_KEY") ?? string.Empty;

        /// <summary>
        /// Also re-read on each access; when null or blank, AuthGoogle_Click refuses to start
        /// Google sign-in.
        /// </summary>
        private static string? GoogleOAuthClientId => EnvConfig.Get("GOOGLE_OAUTH_CLIENT_ID");

        private static string? GoogleOAuthClientSecret => null;

        /// <summary>
        /// Raised after a completed login, after registration, and again whenever a profile sync
        /// changes the name, email, photo or plan.
        /// </summary>
        public event EventHandler<AuthUserInfo>? Authenticated;
        /// <summary>
        /// Raised only by the back-to-app button, after the overlay is hidden.
        /// </summary>
        public event EventHandler? Closed;

        public AuthOverlayControl()
        {
            // The named XAML elements exist only after InitializeComponent, and HideOverlay and
            // PrefillRememberedCredentials below rely on them.
            InitializeComponent();
            // The API key is captured here once; a key that becomes available later is seen by
            // IsFirebaseConfigured but not by this service instance.
            _firebaseAuthService = new FirebaseAuthService(FirebaseApiKey);
            // The timer is created stopped; CompleteLoginAsync starts it only after a session
            // exists, and logout paths stop it.
            _sessionWatchdogTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            // Async lambda on a timer event. Every failure inside ValidateDesktopSessionAsync is
            // caught there, so nothing escapes to the dispatcher.
            _sessionWatchdogTimer.Tick += async (_, _) => await ValidateDesktopSessionAsync();
            HideOverlay();
            PrefillRememberedCredentials();
        }

        /// <summary>
        /// Public entry point for cached sign-in. When the cache is missing, unusable or rejected,
        /// it returns without showing anything, and the overlay stays in whatever state the caller
        /// left it.
        /// </summary>
        public async Task BeginAutoLogin()
        {
            await TryAutoLoginFromCache();
        }

        public void ShowLogin()
        {
            // The session is cleared and the watchdog stopped before the form appears, so no tick
            // keeps validating the previous user's tokens behind the login panel.
            ResetActiveSession();
            StopSessionWatchdog();
            Visibility = Visibility.Visible;
            if (AuthLoginPanel != null) AuthLoginPanel.Visibility = Visibility.Visible;
            if (AuthRegisterPanel != null) AuthRegisterPanel.Visibility = Visibility.Collapsed;
            PrefillRememberedCredentials();
        }

        public void ShowRegister()
        {
            // Unlike ShowLogin, this leaves the active session and watchdog untouched and only
            // swaps the visible panel.
            Visibility = Visibility.Visible;
            if (AuthLoginPanel != null) AuthLoginPanel.Visibility = Visibility.Collapsed;
            if (AuthRegisterPanel != null) AuthRegisterPanel.Visibility = Visibility.Visible;
        }

        public void HideOverlay()
        {
            // Hiding also resets the panels to the login view, so the next time the overlay is
            // made visible it opens on login. The two-factor overlay is hidden here, but
            // _pendingLogin is cleared only by HideTwoFactorPrompt.
            Visibility = Visibility.Collapsed;
            if (AuthLoginPanel != null) AuthLoginPanel.Visibility = Visibility.Visible;
            if (AuthRegisterPanel != null) AuthRegisterPanel.Visibility = Visibility.Collapsed;
            if (TwoFactorOverlay != null) TwoFactorOverlay.Visibility = Visibility.Collapsed;
        }

        public void ClearRememberedLogin()
        {
            // Same teardown as a revocation, minus the logout call and popup. force: true is
            // required, because without it ClearRememberedCredentials returns without deleting
            // anything.
            ResetActiveSession();
            StopSessionWatchdog();
            ClearRememberedCredentials(force: true);
            if (RememberMeCheckBox != null)
            {
                RememberMeCheckBox.IsChecked = false;
            }
            if (AuthLoginEmailTextBox != null)
            {
                AuthLoginEmailTextBox.Text = string.Empty;
            }
            // Goes through SetLoginPassword so whichever password control is currently visible is
            // emptied.
            SetLoginPassword(string.Empty);
        }

        private void PrefillRememberedCredentials()
        {
            // The checkbox ends up ticked whether or not a cache exists; only the email and
            // password fields depend on its contents.
            var creds = LoadRememberedCredentials();
            if (creds == null)
            {
                if (RememberMeCheckBox != null)
                {
                    RememberMeCheckBox.IsChecked = true;
                }
                return;
            }
            if (AuthLoginEmailTextBox != null)
            {
                AuthLoginEmailTextBox.Text = creds.Email ?? string.Empty;
            }
            // Google and Firebase records carry no password, so the password field is left as it
            // is for them.
            if (!string.IsNullOrWhiteSpace(creds.Password))
            {
                SetLoginPassword(creds.Password);
            }
            if (RememberMeCheckBox != null)
            {
                RememberMeCheckBox.IsChecked = true;
            }
        }

        /// <summary>
        /// Writes only to the control currently shown. The hidden twin is brought in line by
        /// TogglePasswordVisibility when the user switches views.
        /// </summary>
        private void SetLoginPassword(string password)
        {
            if (AuthLoginPasswordBox == null || AuthLoginPasswordTextBox == null)
            {
                return;
            }
            if (AuthLoginPasswordBox.Visibility == Visibility.Visible)
            {
                AuthLoginPasswordBox.Password = password;
                return;
            }
            AuthLoginPasswordTextBox.Text = password;
        }

        /// <summary>
        /// Checks that the cache holds something usable for its provider before anything is marked
        /// as attempted. For example, a "google" record with only GoogleRefreshToken passes, a
        /// "password" record with neither refresh token nor password returns, and a record whose
        /// provider is some other word returns too.
        /// </summary>
        private async Task TryAutoLoginFromCache()
        {
            if (_autoLoginAttempted)
            {
                return;
            }
            var creds = LoadRememberedCredentials();
            if (creds == null)
            {
                return;
            }

            // An empty provider counts as "password", matching the same default in AutoLoginAsync.
            var provider = string.IsNullOrWhiteSpace(creds.Provider) ? "password" : creds.Provider;
            if (string.Equals(provider, "password", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(creds.RefreshToken) &&
                    string.IsNullOrWhiteSpace(creds.Password))
                {
                    return;
                }
            }
            else if (string.Equals(provider, "google", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(creds.RefreshToken) &&
                    string.IsNullOrWhiteSpace(creds.GoogleRefreshToken))
                {
                    return;
                }
            }
            else
            {
                if (!string.Equals(provider, "firebase", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(creds.RefreshToken))
                    return;
            }

            // The flag is set before the await, so a second BeginAutoLogin arriving during the
            // network calls returns at once.
            _autoLoginAttempted = true;
            await AutoLoginAsync(creds);
        }

        /// <summary>
        /// Tries stored sessions in a fixed order: a Firebase refresh token for "password"; the
        /// "firebase" token; for "google", the Firebase token and then the Google refresh token;
        /// and finally email and password sign-in. Every success runs ResolvePlanAsync, saves any
        /// rotated token, asks for a two-factor code unless the device is still trusted, and ends
        /// in CompleteLoginAsync. Failures return silently.
        /// </summary>
        private async Task AutoLoginAsync(RememberedCredentials creds)
        {
            if (!IsFirebaseConfigured())
            {
                return;
            }

            var provider = string.IsNullOrWhiteSpace(creds.Provider) ? "password" : creds.Provider;
            if (string.Equals(provider, "password", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(creds.RefreshToken))
            {
                // A failed refresh is not fatal for password records: execution falls through to
                // the email and password sign-in at the end, provided both are stored.
                var refreshResult = await _firebaseAuthService.RefreshIdTokenAsync(creds.RefreshToken);
                if (!refreshResult.IsSuccess)
                {
                    if (string.IsNullOrWhiteSpace(creds.Password) || string.IsNullOrWhiteSpace(creds.Email))
                    {
                        return;
                    }
                }
                else
                {
                    // When revoked is true, ResolvePlanAsync has already logged out and shown the
                    // login panel, so this only stops.
                    var (plan, revoked) = await ResolvePlanAsync(refreshResult.IdToken, refreshResult.Plan);
                    if (revoked) return;
                    // Display name falls back step by step: Firebase display name, full name,
                    // email, the cached name, the cached email, and finally a fixed word.
                    var displayName = refreshResult.DisplayName ?? refreshResult.FullName ?? refreshResult.Email ?? creds.DisplayName ?? creds.Email ?? "User";
                    var photoUrl = refreshResult.PhotoUrl ?? creds.PhotoUrl;
                    // The file is rewritten only when Firebase returned a refresh token.
                    // CompleteLoginAsync saves a new record later anyway; that context carries no
                    // trust date, so the saved record receives a fresh 30-day trust.
                    if (!string.IsNullOrWhiteSpace(refreshResult.RefreshToken))
                    {
                        creds.RefreshToken = refreshResult.RefreshToken;
                        creds.DisplayName = displayName;
                        creds.PhotoUrl = photoUrl;
                        creds.Email = refreshResult.Email ?? creds.Email;
                        SaveRememberedCredentials(creds);
                    }
                    // Two-factor is checked over the network first; trust only matters when it is
                    // enabled. A trusted device, one whose TrustedDeviceUntilUtc lies in the
                    // future, goes straight to CompleteLoginAsync.
                    if (await IsTwoFactorEnabledAsync(refreshResult.IdToken) && !IsTrustedDevice(creds))
                    {
                        ShowTwoFactorPrompt(new PendingLoginContext
                        {
                            Provider = "password",
                            IdToken = refreshResult.IdToken,
                            RefreshToken = creds.RefreshToken,
                            Email = refreshResult.Email ?? creds.Email,
                            DisplayName = displayName,
                            PhotoUrl = photoUrl,
                            Plan = plan,
                            Remember = true
                        });
                    }
                    else
                    {
                        await CompleteLoginAsync(new PendingLoginContext
                        {
                            Provider = "password",
                            IdToken = refreshResult.IdToken,
                            RefreshToken = creds.RefreshToken,
                            Email = refreshResult.Email ?? creds.Email,
                            DisplayName = displayName,
                            PhotoUrl = photoUrl,
                            Plan = plan,
                            Remember = true
                        });
                    }
                    return;
                }
            }

            // A "firebase" record has only a Firebase refresh token; any failure here ends
            // auto-login without trying a password.
            if (string.Equals(provider, "firebase", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(creds.RefreshToken))
                {
                    return;
                }
                var refreshResult = await _firebaseAuthService.RefreshIdTokenAsync(creds.RefreshToken);
                if (!refreshResult.IsSuccess)
                {
                    return;
                }
                var (plan, revoked) = await ResolvePlanAsync(refreshResult.IdToken, refreshResult.Plan);
                if (revoked) return;
                var displayName = refreshResult.DisplayName ?? refreshResult.FullName ?? refreshResult.Email ?? creds.DisplayName ?? creds.Email ?? "User";
                var photoUrl = refreshResult.PhotoUrl ?? creds.PhotoUrl;
                if (!string.IsNullOrWhiteSpace(refreshResult.RefreshToken))
                {
                    creds.RefreshToken = refreshResult.RefreshToken;
                    creds.DisplayName = displayName;
                    creds.PhotoUrl = photoUrl;
                    creds.Email = refreshResult.Email ?? creds.Email;
                    SaveRememberedCredentials(creds);
                }
                if (await IsTwoFactorEnabledAsync(refreshResult.IdToken) && !IsTrustedDevice(creds))
                {
                    ShowTwoFactorPrompt(new PendingLoginContext
                    {
                        Provider = "firebase",
                        IdToken = refreshResult.IdToken,
                        RefreshToken = creds.RefreshToken,
                        Email = refreshResult.Email ?? creds.Email,
                        DisplayName = displayName,
                        PhotoUrl = photoUrl,
                        Plan = plan,
                        Remember = true
                    });
                }
                else
                {
                    await CompleteLoginAsync(new PendingLoginContext
                    {
                        Provider = "firebase",
                        IdToken = refreshResult.IdToken,
                        RefreshToken = creds.RefreshToken,
                        Email = refreshResult.Email ?? creds.Email,
                        DisplayName = displayName,
                        PhotoUrl = photoUrl,
                        Plan = plan,
                        Remember = true
                    });
                }
                return;
            }

            // Two ways in for Google: the Firebase refresh token first, then, if that is missing
            // or rejected, the Google refresh token, which requires a fresh Firebase sign-in.
            if (string.Equals(provider, "google", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(creds.RefreshToken))
                {
                    var refreshResult = await _firebaseAuthService.RefreshIdTokenAsync(creds.RefreshToken);
                    if (refreshResult.IsSuccess)
                    {
                        var (plan, revoked) = await ResolvePlanAsync(refreshResult.IdToken, refreshResult.Plan);
                        if (revoked) return;
                        var displayName = refreshResult.DisplayName ?? refreshResult.FullName ?? refreshResult.Email ?? creds.DisplayName ?? creds.Email ?? "Google User";
                        var photoUrl = refreshResult.PhotoUrl ?? creds.PhotoUrl;
                        if (!string.IsNullOrWhiteSpace(refreshResult.RefreshToken))
                        {
                            creds.RefreshToken = refreshResult.RefreshToken;
                            creds.DisplayName = displayName;
                            creds.PhotoUrl = photoUrl;
                            creds.Email = refreshResult.Email ?? creds.Email;
                            SaveRememberedCredentials(creds);
                        }
                        if (await IsTwoFactorEnabledAsync(refreshResult.IdToken) && !IsTrustedDevice(creds))
                        {
                            ShowTwoFactorPrompt(new PendingLoginContext
                            {
                                Provider = "google",
                                IdToken = refreshResult.IdToken,
                                RefreshToken = creds.RefreshToken,
                                GoogleRefreshToken = creds.GoogleRefreshToken,
                                Email = refreshResult.Email ?? creds.Email,
                                DisplayName = displayName,
                                PhotoUrl = photoUrl,
                                Plan = plan,
                                Remember = true
                            });
                        }
                        else
                        {
                            await CompleteLoginAsync(new PendingLoginContext
                            {
                                Provider = "google",
                                IdToken = refreshResult.IdToken,
                                RefreshToken = creds.RefreshToken,
                                GoogleRefreshToken = creds.GoogleRefreshToken,
                                Email = refreshResult.Email ?? creds.Email,
                                DisplayName = displayName,
                                PhotoUrl = photoUrl,
                                Plan = plan,
                                Remember = true
                            });
                        }
                        return;
                    }
                }

                // Trades the stored Google refresh token for new Google tokens through the cloud
                // function, then signs in to Firebase with the resulting ID token, just as an
                // interactive Google login does.
                if (!string.IsNullOrWhiteSpace(creds.GoogleRefreshToken))
                {
                    var tokens = await ExchangeGoogleRefreshTokenAsync(creds.GoogleRefreshToken);
                    if (tokens == null || string.IsNullOrWhiteSpace(tokens.IdToken))
                    {
                        return;
                    }
                    var refreshResult = await _firebaseAuthService.SignInWithIdpAsync("google.com", tokens.IdToken, tokens.AccessToken);
                    if (!refreshResult.IsSuccess)
                    {
                        return;
                    }
                    var (plan, revoked) = await ResolvePlanAsync(refreshResult.IdToken, refreshResult.Plan);
                    if (revoked) return;
                    var displayName = refreshResult.DisplayName ?? refreshResult.FullName ?? refreshResult.Email ?? creds.DisplayName ?? "Google User";
                    var photoUrl = refreshResult.PhotoUrl ?? creds.PhotoUrl;
                    // This path creates a new Firebase session, so the record is rewritten with
                    // its tokens and profile whether or not a refresh token was returned.
                    creds.RefreshToken = refreshResult.RefreshToken;
                    creds.Email = refreshResult.Email ?? creds.Email;
                    creds.DisplayName = displayName;
                    creds.PhotoUrl = photoUrl;
                    SaveRememberedCredentials(creds);
                    if (await IsTwoFactorEnabledAsync(refreshResult.IdToken) && !IsTrustedDevice(creds))
                    {
                        ShowTwoFactorPrompt(new PendingLoginContext
                        {
                            Provider = "google",
                            IdToken = refreshResult.IdToken,
                            RefreshToken = refreshResult.RefreshToken,
                            GoogleRefreshToken = creds.GoogleRefreshToken,
                            Email = refreshResult.Email ?? creds.Email,
                            DisplayName = displayName,
                            PhotoUrl = photoUrl,
                            Plan = plan,
                            Remember = true
                        });
                    }
                    else
                    {
                        await CompleteLoginAsync(new PendingLoginContext
                        {
                            Provider = "google",
                            IdToken = refreshResult.IdToken,
                            RefreshToken = refreshResult.RefreshToken,
                            GoogleRefreshToken = creds.GoogleRefreshToken,
                            Email = refreshResult.Email ?? creds.Email,
                            DisplayName = displayName,
                            PhotoUrl = photoUrl,
                            Plan = plan,
                            Remember = true
                        });
                    }
                    return;
                }
            }

            // Last resort: sign in with the stored email and password, reached when no earlier
            // branch returned.
            var result = await _firebaseAuthService.SignInAsync(creds.Email!, creds.Password!);
            if (!result.IsSuccess)
            {
                return;
            }

            var (fbPlan, fbRevoked) = await ResolvePlanAsync(result.IdToken, result.Plan);
            if (fbRevoked) return;

            // Same fallback chain as above, without the fixed word at the end.
            var updatedName = result.DisplayName ?? result.FullName ?? result.Email ?? creds.Email;
            if (await IsTwoFactorEnabledAsync(result.IdToken) && !IsTrustedDevice(creds))
            {
                ShowTwoFactorPrompt(new PendingLoginContext
                {
                    Provider = "password",
                    IdToken = result.IdToken,
                    Email = creds.Email,
                    Password = creds.Password,
                    DisplayName = updatedName,
                    PhotoUrl = result.PhotoUrl,
                    Plan = fbPlan,
                    Remember = true
                });
            }
            else
            {
                await CompleteLoginAsync(new PendingLoginContext
                {
                    Provider = "password",
                    IdToken = result.IdToken,
                    Email = creds.Email,
                    Password = creds.Password,
                    DisplayName = updatedName,
                    PhotoUrl = result.PhotoUrl,
                    Plan = fbPlan,
                    Remember = true
                });
            }
        }

        /// <summary>
        /// Returns the remembered record, or null when the file is absent, unreadable or holds no
        /// record. Decryption tries the current-user DPAPI scope first, then the machine scope,
        /// which mirrors the fallback in SaveRememberedCredentials.
        /// </summary>
        private static RememberedCredentials? LoadRememberedCredentials()
        {
            try
            {
                if (!File.Exists(RememberMeFilePath))
                {
                    return null;
                }
                var encryptedBytes = File.ReadAllBytes(RememberMeFilePath);
                try
                {
                    var bytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                    var json = Encoding.UTF8.GetString(bytes);
                    var payload = JsonSerializer.Deserialize<RememberedCredentials>(json);
                    // Deserialize yields null for a JSON literal null; that case moves on to the
                    // machine-scope attempt instead of being returned.
                    if (payload != null)
                    {
                        return payload;
                    }
                }
                catch
                {
                }

                // A file written by the machine-scope fallback fails the current-user attempt
                // above and is read here.
                try
                {
                    var bytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine);
                    var json = Encoding.UTF8.GetString(bytes);
                    var payload = JsonSerializer.Deserialize<RememberedCredentials>(json);
                    if (payload != null)
                    {
                        return payload;
                    }
                }
                catch
                {
                }
                return null;
            }
            catch
            {
                // ignore corrupted cache
            }
            return null;
        }

        /// <summary>
        /// Overwrites the whole file with the JSON of the record. Every error is swallowed, so
        /// callers cannot tell whether the save succeeded; a failed save shows up only as a missing
        /// auto-login next time.
        /// </summary>
        private static void SaveRememberedCredentials(RememberedCredentials creds)
        {
            try
            {
                if (creds == null)
                {
                    return;
                }
                var folder = Path.GetDirectoryName(RememberMeFilePath);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    // CreateDirectory does nothing when the folder already exists, so calling it
                    // on every save is harmless.
                    Directory.CreateDirectory(folder);
                }
                var json = JsonSerializer.Serialize(creds);
                var bytes = Encoding.UTF8.GetBytes(json);
                try
                {
                    var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(RememberMeFilePath, protectedBytes);
                }
                catch
                {
                    // Fallback when CurrentUser DPAPI is unavailable.
                    var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
                    File.WriteAllBytes(RememberMeFilePath, protectedBytes);
                }
            }
            catch
            {
                // ignore persistence errors
            }
        }

        /// <summary>
        /// With the default force: false this deletes nothing. Both callers in this class pass
        /// force: true.
        /// </summary>
        private static void ClearRememberedCredentials(bool force = false)
        {
            try
            {
                if (!force)
                {
                    // Kullanıcı başka bir cihazda oturum açsa bile burada oturum kapatmıyoruz.
                    return;
                }
                if (File.Exists(RememberMeFilePath))
                {
                    File.Delete(RememberMeFilePath);
                }
            }
            catch
            {
                // ignore cleanup errors
            }
        }

        /// <summary>
        /// The only place Closed is raised.
        /// </summary>
        private void AuthBackToApp_Click(object sender, RoutedEventArgs e)
        {
            HideOverlay();
            Closed?.Invoke(this, EventArgs.Empty);
        }

        private void AuthBackToLogin_Click(object sender, RoutedEventArgs e)
        {
            ShowLogin();
        }

        /// <summary>
        /// Registration opens in the browser. AuthRegister_Click is the separate handler that
        /// registers from fields inside the overlay.
        /// </summary>
        private void AuthShowRegister_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var registerUrl = $"{SiteBaseUrl}/auth?mode=register";
                // UseShellExecute = true makes the OS open the URL with the default browser; with
                // it false, .NET would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = registerUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
                // The popup appears only when the browser cannot be launched.
                ErrorPopup.Show(LocalizationManager.Instance["Error_RegisterPageNotOpened"], "TuneUP", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        private void AuthForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var resetUrl = $"{SiteBaseUrl}/forgot";
                Process.Start(new ProcessStartInfo
                {
                    FileName = resetUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
                ErrorPopup.Show(LocalizationManager.Instance["Error_PasswordResetPageNotOpened"], "TuneUP", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        /// <summary>
        /// Rejects an empty key and the single literal value compared here; every network sign-in
        /// path checks this first.
        /// </summary>
        private bool IsFirebaseConfigured()
        {
            return !string.IsNullOrWhiteSpace(FirebaseApiKey) &&
                   !string.Equals(FirebaseApiKey, "YOUR_FIREBASE_API_KEY", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads whichever of the two twin controls is visible, because only that one is guaranteed
        /// to hold what the user typed.
        /// </summary>
        private string GetAuthPassword(PasswordBox passwordBox, TextBox textBox)
        {
            if (passwordBox.Visibility == Visibility.Visible)
            {
                return passwordBox.Password ?? string.Empty;
            }
            return textBox.Text ?? string.Empty;
        }

        /// <summary>
        /// Copies the value across before swapping visibility, so the newly shown control holds the
        /// same text and GetAuthPassword reads the right one.
        /// </summary>
        private void TogglePasswordVisibility(PasswordBox passwordBox, TextBox textBox, UIElement eyeOffIcon, UIElement eyeOnIcon)
        {
            if (passwordBox.Visibility == Visibility.Visible)
            {
                textBox.Text = passwordBox.Password;
                passwordBox.Visibility = Visibility.Collapsed;
                textBox.Visibility = Visibility.Visible;
                eyeOffIcon.Visibility = Visibility.Collapsed;
                eyeOnIcon.Visibility = Visibility.Visible;
            }
            else
            {
                passwordBox.Password = textBox.Text ?? string.Empty;
                textBox.Visibility = Visibility.Collapsed;
                passwordBox.Visibility = Visibility.Visible;
                eyeOffIcon.Visibility = Visibility.Visible;
                eyeOnIcon.Visibility = Visibility.Collapsed;
            }
        }

        private void AuthLoginPasswordToggle_Click(object sender, RoutedEventArgs e)
        {
            if (AuthLoginPasswordBox == null || AuthLoginPasswordTextBox == null || AuthLoginEyeOffIcon == null || AuthLoginEyeOnIcon == null)
                return;
            TogglePasswordVisibility(AuthLoginPasswordBox, AuthLoginPasswordTextBox, AuthLoginEyeOffIcon, AuthLoginEyeOnIcon);
        }

        private void AuthRegisterPasswordToggle_Click(object sender, RoutedEventArgs e)
        {
            if (AuthRegisterPasswordBox == null || AuthRegisterPasswordTextBox == null || AuthRegisterEyeOffIcon == null || AuthRegisterEyeOnIcon == null)
                return;
            TogglePasswordVisibility(AuthRegisterPasswordBox, AuthRegisterPasswordTextBox, AuthRegisterEyeOffIcon, AuthRegisterEyeOnIcon);
        }

        private void AuthRegisterConfirmPasswordToggle_Click(object sender, RoutedEventArgs e)
        {
            if (AuthRegisterConfirmPasswordBox == null || AuthRegisterConfirmPasswordTextBox == null || AuthRegisterConfirmEyeOffIcon == null || AuthRegisterConfirmEyeOnIcon == null)
                return;
            TogglePasswordVisibility(AuthRegisterConfirmPasswordBox, AuthRegisterConfirmPasswordTextBox, AuthRegisterConfirmEyeOffIcon, AuthRegisterConfirmEyeOnIcon);
        }

        /// <summary>
        /// Manual email and password login. It validates input, signs in, checks for revocation and
        /// the plan, then either asks for a two-factor code or finishes the login.
        /// </summary>
        private async void AuthLogin_Click(object sender, RoutedEventArgs e)
        {
            if (AuthLoginEmailTextBox == null || AuthLoginPasswordBox == null || AuthLoginPasswordTextBox == null)
            {
                return;
            }

            var email = AuthLoginEmailTextBox.Text?.Trim();
            var password = GetAuthPassword(AuthLoginPasswordBox, AuthLoginPasswordTextBox);
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                ErrorPopup.Show(LocalizationManager.Instance["Error_EmailPasswordRequired"], "Login", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            if (!IsFirebaseConfigured())
            {
                ErrorPopup.Show(LocalizationManager.Instance["Error_FirebaseApiNotConfigured"], "Login", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // Failures are shown through LocalizeAuthError, which turns known backend codes into
            // localized text.
            var result = await _firebaseAuthService.SignInAsync(email, password);
            if (!result.IsSuccess)
            {
                ErrorPopup.Show(LocalizeAuthError(result.ErrorMessage, LocalizationManager.Instance["Error_LoginFailed"]), "Login", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            var (plan, loginRevoked) = await ResolvePlanAsync(result.IdToken, result.Plan);
            // On revocation, ResolvePlanAsync has already reset the UI, so nothing more is shown
            // here.
            if (loginRevoked) return;
            var displayName = result.DisplayName ?? result.FullName ?? result.Email ?? email;

            // Remember is set to true regardless of the checkbox, and the box is ticked to match,
            // so manual logins are always saved.
            var remember = true;
            if (RememberMeCheckBox != null)
            {
                RememberMeCheckBox.IsChecked = true;
            }

            // Unlike auto-login, no trusted-device check is made here: an enabled second factor
            // always prompts on manual login.
            if (await IsTwoFactorEnabledAsync(result.IdToken))
            {
                ShowTwoFactorPrompt(new PendingLoginContext
                {
                    Provider = "password",
                    IdToken = result.IdToken,
                    RefreshToken = result.RefreshToken,
                    Email = email,
                    Password = password,
                    DisplayName = displayName,
                    PhotoUrl = result.PhotoUrl,
                    Plan = plan,
                    Remember = remember
                });
                return;
            }

            await CompleteLoginAsync(new PendingLoginContext
            {
                Provider = "password",
                IdToken = result.IdToken,
                RefreshToken = result.RefreshToken,
                Email = email,
                Password = password,
                DisplayName = displayName,
                PhotoUrl = result.PhotoUrl,
                Plan = plan,
                Remember = remember
            });
        }

        /// <summary>
        /// In-app registration. It checks that email and password are present and that the
        /// confirmation matches exactly, then creates the account.
        /// </summary>
        private async void AuthRegister_Click(object sender, RoutedEventArgs e)
        {
            if (AuthRegisterEmailTextBox == null || AuthRegisterNameTextBox == null || AuthRegisterPasswordBox == null || AuthRegisterPasswordTextBox == null || AuthRegisterConfirmPasswordBox == null || AuthRegisterConfirmPasswordTextBox == null)
            {
                return;
            }

            var email = AuthRegisterEmailTextBox.Text?.Trim();
            var name = AuthRegisterNameTextBox.Text?.Trim();
            var password = GetAuthPassword(AuthRegisterPasswordBox, AuthRegisterPasswordTextBox);
            var confirm = GetAuthPassword(AuthRegisterConfirmPasswordBox, AuthRegisterConfirmPasswordTextBox);

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                ErrorPopup.Show(LocalizationManager.Instance["Error_EmailPasswordRequired"], "Register", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            if (!string.Equals(password, confirm, StringComparison.Ordinal))
            {
                ErrorPopup.Show(LocalizationManager.Instance["Error_PasswordsDoNotMatch"], "Register", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            if (!IsFirebaseConfigured())
            {
                ErrorPopup.Show(LocalizationManager.Instance["Error_FirebaseApiNotConfigured"], "Register", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            var result = await _firebaseAuthService.RegisterAsync(email, password);
            if (!result.IsSuccess)
            {
                ErrorPopup.Show(LocalizeAuthError(result.ErrorMessage, LocalizationManager.Instance["Error_RegisterFailed"]), "Register", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // A brand-new account still goes through the revocation and plan lookup, so the plan
            // reported in Authenticated comes from the server when one exists.
            var (regPlan, registerRevoked) = await ResolvePlanAsync(result.IdToken, result.Plan);
            if (registerRevoked) return;

            var fallbackName = string.IsNullOrWhiteSpace(name) ? email : name;
            // Registration raises Authenticated directly, skipping CompleteLoginAsync. No
            // credentials are saved, no device is registered and the watchdog is not started.
            Authenticated?.Invoke(this, new AuthUserInfo(fallbackName ?? "User", null, regPlan));
            HideOverlay();
        }

        /// <summary>
        /// Google login with PKCE: opens the browser, catches the redirect on a local port,
        /// exchanges the code through the cloud function, then signs in to Firebase with Google's
        /// ID token.
        /// </summary>
        private async void AuthGoogle_Click(object sender, RoutedEventArgs e)
        {
            if (!IsFirebaseConfigured())
            {
                ErrorPopup.Show(LocalizationManager.Instance["Error_FirebaseApiNotConfigured"], "Google Login", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            if (string.IsNullOrWhiteSpace(GoogleOAuthClientId))
            {
                ErrorPopup.Show(LocalizationManager.Instance["Error_GoogleOAuthNotConfigured"], "Google Login", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // The port is picked by GetAvailablePort, and the redirect URI must end in "/" because
            // HttpListener prefixes require it.
            var port = GetAvailablePort();
            var redirectUri = $"http://localhost:{port}/";
            // The verifier stays in memory and is sent only to the token exchange; the browser URL
            // carries just its SHA-256 challenge.
            var codeVerifier = CreateCodeVerifier();
            var codeChallenge = CreateCodeChallenge(codeVerifier);
            var authUrl = BuildGoogleAuthUrl(redirectUri, codeChallenge);
            WriteAuthDebug($"START google auth | client_id={GoogleOAuthClientId} | redirect={redirectUri} | baseDir={AppDomain.CurrentDomain.BaseDirectory} | cwd={Environment.CurrentDirectory}");

            // One listener per attempt, closed in the finally block whatever path the method
            // leaves by.
            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(redirectUri);
                try
                {
                    listener.Start();
                }
                catch (HttpListenerException)
                {
                    ErrorPopup.Show(LocalizationManager.Instance["Error_RedirectListenerFailed"], "Google Login", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
                Process.Start(new ProcessStartInfo
                {
                    FileName = authUrl,
                    UseShellExecute = true
                });

                // Returns null after two minutes, when Google reports an error, or when the
                // request carries no code; each of these shows the cancel-or-timeout message.
                var code = await WaitForAuthCodeAsync(listener);
                if (string.IsNullOrWhiteSpace(code))
                {
                    ErrorPopup.Show(LocalizationManager.Instance["Error_AuthCanceledOrTimeout"], "Google Login", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                var tokens = await ExchangeGoogleCodeAsync(code, redirectUri, codeVerifier);
                // Without an ID token, the user sees the server's reason when one was extracted,
                // and a generic message otherwise; both cases are written to the debug log.
                if (tokens == null || string.IsNullOrWhiteSpace(tokens.IdToken))
                {
                    var details = tokens?.ErrorMessage;
                    if (!string.IsNullOrWhiteSpace(details))
                    {
                        var currentClientId = string.IsNullOrWhiteSpace(GoogleOAuthClientId) ? "(empty)" : GoogleOAuthClientId;
                        ErrorPopup.Show(LocalizeAuthError(details, LocalizationManager.Instance["Error_GoogleLoginIncomplete"]), "Google Login", MessageBoxButton.OK, MessageBoxImage.None);
                        WriteAuthDebug("TOKEN ERROR | " + details + " | client_id=" + currentClientId);
                        return;
                    }
                    var currentClientIdUnknown = string.IsNullOrWhiteSpace(GoogleOAuthClientId) ? "(empty)" : GoogleOAuthClientId;
                    ErrorPopup.Show(LocalizationManager.Instance["Error_GoogleLoginInitFailed"], "Google Login", MessageBoxButton.OK, MessageBoxImage.None);
                    WriteAuthDebug("TOKEN ERROR | unknown | client_id=" + currentClientIdUnknown);
                    return;
                }

                var result = await _firebaseAuthService.SignInWithIdpAsync(
                    "google.com",
                    tokens.IdToken,
                    tokens.AccessToken);

                if (!result.IsSuccess)
                {
                    ErrorPopup.Show(LocalizeAuthError(result.ErrorMessage, LocalizationManager.Instance["Error_GoogleLoginFailed"]), "Google Login", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }

                var (plan, googleRevoked) = await ResolvePlanAsync(result.IdToken, result.Plan);
                if (googleRevoked) return;
                // Name and photo claims from Google's ID token fill in only when Firebase returned
                // none.
                var (profileName, profilePhoto) = ExtractGoogleProfile(tokens.IdToken);
                var displayName = result.DisplayName ?? result.FullName ?? profileName ?? result.Email ?? "Google User";
                var photoUrl = result.PhotoUrl ?? profilePhoto;

                if (RememberMeCheckBox != null)
                {
                    RememberMeCheckBox.IsChecked = true;
                }

                var pendingContext = new PendingLoginContext
                {
                    Provider = "google",
                    IdToken = result.IdToken,
                    RefreshToken = result.RefreshToken,
                    GoogleRefreshToken = tokens.RefreshToken,
                    Email = result.Email,
                    DisplayName = displayName,
                    PhotoUrl = photoUrl,
                    Plan = plan,
                    Remember = true
                };
                // As with password login, an enabled second factor always prompts here; trust is
                // not consulted.
                if (await IsTwoFactorEnabledAsync(result.IdToken))
                {
                    ShowTwoFactorPrompt(pendingContext);
                }
                else
                {
                    await CompleteLoginAsync(pendingContext);
                }
            }
            finally
            {
                // Close also stops the listener, so the port is released even after early returns
                // or exceptions.
                listener.Close();
            }
        }

        /// <summary>
        /// Called when the active signed-in session detects that another client
        /// has invalidated this app session.
        /// </summary>
        private void HandleAppSessionRevoked()
        {
            // Revocation can be detected on a background continuation, so the work is moved to the
            // UI thread and run synchronously there before anything touches controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(HandleAppSessionRevoked);
                return;
            }
            ResetActiveSession();
            StopSessionWatchdog();
            // The remembered file is deleted, so the next start does not sign straight back into a
            // session the server has revoked.
            ClearRememberedCredentials(force: true);
            if (RememberMeCheckBox != null)
            {
                RememberMeCheckBox.IsChecked = false;
            }
            // Logout is delegated only when the hosting window is MainWindow; in any other host,
            // just this control is reset.
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                mainWindow.PerformLogout();
            }
            ErrorPopup.Show(
                LocalizationManager.Instance["Error_SessionRevoked"],
                "TuneUP",
                MessageBoxButton.OK,
                MessageBoxImage.None);
            // ShowLogin repeats the reset and stop, which is harmless because both steps are
            // idempotent.
            ShowLogin();
        }

        /// <summary>
        /// Start and Stop check IsEnabled first, so repeated calls from different paths are
        /// harmless.
        /// </summary>
        private void StartSessionWatchdog()
        {
            if (!_sessionWatchdogTimer.IsEnabled)
            {
                _sessionWatchdogTimer.Start();
            }
        }

        private void StopSessionWatchdog()
        {
            if (_sessionWatchdogTimer.IsEnabled)
            {
                _sessionWatchdogTimer.Stop();
            }
        }

        /// <summary>
        /// The watchdog tick. It checks the current token for revocation, refreshes it when it is
        /// missing or near expiry, checks again with the new token, and then runs the throttled
        /// profile sync. Failures are swallowed so a flaky network never logs the user out.
        /// </summary>
        private async Task ValidateDesktopSessionAsync()
        {
            if (_sessionWatchdogBusy)
            {
                return;
            }
            _sessionWatchdogBusy = true;
            try
            {
                // The file is re-read on every tick, so a refresh token saved by another path is
                // picked up when no active token is held.
                var creds = LoadRememberedCredentials();
                // The in-memory token takes priority; the file's token is only a fallback, for
                // example after the active token was cleared.
                var refreshToken = !string.IsNullOrWhiteSpace(_activeRefreshToken)
                    ? _activeRefreshToken
                    : creds?.RefreshToken;
                var idToken = _activeIdToken;

                // Primary check: use the current token before updating it.
                if (!string.IsNullOrWhiteSpace(idToken) &&
                    await IsDesktopSessionRevokedAsync(idToken, !_ignoreDeviceOccupancyRevocation))
                {
                    HandleAppSessionRevoked();
                    StopSessionWatchdog();
                    return;
                }

                // Refreshes when there is no ID token, or when it expires within 120 seconds or
                // has an unreadable expiry (see IsTokenNearExpiry), provided a refresh token
                // exists.
                if ((string.IsNullOrWhiteSpace(idToken) ||
                     IsTokenNearExpiry(idToken)) &&
                    !string.IsNullOrWhiteSpace(refreshToken))
                {
                    var refreshResult = await _firebaseAuthService.RefreshIdTokenAsync(refreshToken);
                    if (refreshResult.IsSuccess && !string.IsNullOrWhiteSpace(refreshResult.IdToken))
                    {
                        idToken = refreshResult.IdToken;
                        _activeIdToken = refreshResult.IdToken;
                        // The file is updated only when Firebase rotated the refresh token and the
                        // file already stored one, so records without a refresh token are left
                        // alone.
                        if (!string.IsNullOrWhiteSpace(refreshResult.RefreshToken) &&
                            !string.Equals(refreshResult.RefreshToken, refreshToken, StringComparison.Ordinal))
                        {
                            _activeRefreshToken = refreshResult.RefreshToken;
                            if (creds != null && !string.IsNullOrWhiteSpace(creds.RefreshToken))
                            {
                                creds.RefreshToken = refreshResult.RefreshToken;
                                SaveRememberedCredentials(creds);
                            }
                        }
                        else if (string.IsNullOrWhiteSpace(_activeRefreshToken))
                        {
                            _activeRefreshToken = refreshToken;
                        }
                    }
                }

                // With no usable ID token even after refreshing, the watchdog stops but does not
                // log the user out.
                if (string.IsNullOrWhiteSpace(idToken))
                {
                    StopSessionWatchdog();
                    return;
                }

                // Second revocation check, now with a fresh token, catching revocations that an
                // expired token could not report.
                if (await IsDesktopSessionRevokedAsync(idToken, !_ignoreDeviceOccupancyRevocation))
                {
                    HandleAppSessionRevoked();
                    StopSessionWatchdog();
                    return;
                }

                await RefreshActiveProfileIfDueAsync(idToken);
            }
            catch
            {
                // Transient network/parsing failures should not log the user out.
            }
            finally
            {
                _sessionWatchdogBusy = false;
            }
        }

        /// <summary>
        /// Decodes the payload segment of a JWT, the part between the first two dots, without
        /// verifying the signature. The base64url text is turned back into standard base64 and
        /// re-padded. For example, a 22-character segment has 22 % 4 = 2, so "==" is added to reach
        /// 24. A remainder of 1 cannot be valid, and FromBase64String then throws, which yields
        /// false.
        /// </summary>
        private static bool TryParseJwtPayload(string idToken, out JsonElement payload)
        {
            payload = default;
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return false;
            }
            var parts = idToken.Split('.');
            if (parts.Length < 2)
            {
                return false;
            }
            var payloadSeg = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payloadSeg.Length % 4)
            {
                case 2:
                    payloadSeg += "==";
                    break;
                case 3:
                    payloadSeg += "=";
                    break;
            }

            try
            {
                var bytes = Convert.FromBase64String(payloadSeg);
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
                // Clone copies the element out of the document, which is disposed at the end of
                // this scope.
                payload = doc.RootElement.Clone();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Firebase ID tokens carry the user id as "user_id"; "uid" is read only when that claim is
        /// missing or not a string.
        /// </summary>
        private static string? GetUidFromIdToken(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return null;
            }
            if (!TryParseJwtPayload(idToken, out var root))
            {
                return null;
            }
            if (root.TryGetProperty("user_id", out var userIdProp) &&
                userIdProp.ValueKind == JsonValueKind.String)
            {
                return userIdProp.GetString();
            }
            if (root.TryGetProperty("uid", out var uidProp) &&
                uidProp.ValueKind == JsonValueKind.String)
            {
                return uidProp.GetString();
            }
            return null;
        }

        /// <summary>
        /// Returns the sign-in time in Unix seconds, taken from "auth_time" or else "iat", written
        /// either as a number or as a numeric string. The result is 0 when neither is readable, and
        /// IsDesktopSessionRevokedAsync then skips its Firestore check.
        /// </summary>
        private static long GetAuthTimeFromIdToken(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return 0;
            }
            if (!TryParseJwtPayload(idToken, out var root))
            {
                return 0;
            }
            if (root.TryGetProperty("auth_time", out var authTimeProp))
            {
                if (authTimeProp.ValueKind == JsonValueKind.Number && authTimeProp.TryGetInt64(out var fromNumber))
                {
                    return fromNumber;
                }
                if (authTimeProp.ValueKind == JsonValueKind.String && long.TryParse(authTimeProp.GetString(), out var fromString))
                {
                    return fromString;
                }
            }
            if (root.TryGetProperty("iat", out var iatProp))
            {
                if (iatProp.ValueKind == JsonValueKind.Number && iatProp.TryGetInt64(out var fromNumber))
                {
                    return fromNumber;
                }
                if (iatProp.ValueKind == JsonValueKind.String && long.TryParse(iatProp.GetString(), out var fromString))
                {
                    return fromString;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns "exp" in Unix seconds, or 0 when it is absent or unreadable.
        /// </summary>
        private static long GetExpiryFromIdToken(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return 0;
            }
            if (!TryParseJwtPayload(idToken, out var root))
            {
                return 0;
            }
            if (root.TryGetProperty("exp", out var expProp))
            {
                if (expProp.ValueKind == JsonValueKind.Number && expProp.TryGetInt64(out var fromNumber))
                {
                    return fromNumber;
                }
                if (expProp.ValueKind == JsonValueKind.String && long.TryParse(expProp.GetString(), out var fromString))
                {
                    return fromString;
                }
            }
            return 0;
        }

        /// <summary>
        /// An unknown expiry counts as near, which forces a refresh. With exp = 1000: at now = 900
        /// the margin is 100 ≤ 120, so the result is true; at now = 800 the margin is 200, so the
        /// result is false.
        /// </summary>
        private static bool IsTokenNearExpiry(string? idToken)
        {
            var expiry = GetExpiryFromIdToken(idToken);
            if (expiry <= 0)
            {
                return true;
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return (expiry - now) <= 120;
        }

        /// <summary>
        /// Firestore's REST format wraps each field as {"timestampValue": "..."} under "fields".
        /// "appSessionsRevokedAt" takes priority over "sessionsRevokedAt", and the string is parsed
        /// with DateTimeOffset.TryParse.
        /// </summary>
        private static bool TryReadRevokedAt(JsonElement root, out DateTimeOffset revokedAtUtc)
        {
            revokedAtUtc = default;
            if (!root.TryGetProperty("fields", out var fields) || fields.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var raw = ReadFirestoreTimestamp(fields, "appSessionsRevokedAt") ?? ReadFirestoreTimestamp(fields, "sessionsRevokedAt");
            return !string.IsNullOrWhiteSpace(raw) &&
                   DateTimeOffset.TryParse(raw, out revokedAtUtc);
        }

        /// <summary>
        /// Returns whether the property exists and could be read, accepting a JSON boolean or a
        /// "true"/"false" string in any case. When it returns false, value stays false.
        /// </summary>
        private static bool TryReadBooleanProperty(JsonElement root, string propertyName, out bool value)
        {
            value = false;
            if (!root.TryGetProperty(propertyName, out var property))
            {
                return false;
            }

            if (property.ValueKind == JsonValueKind.True || property.ValueKind == JsonValueKind.False)
            {
                value = property.GetBoolean();
                return true;
            }

            if (property.ValueKind == JsonValueKind.String &&
                bool.TryParse(property.GetString(), out var parsed))
            {
                value = parsed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks the site for this device's session state, sending the user's bearer token and the
        /// app device id header. It returns null on a non-success status, unparsable JSON, any
        /// exception, or when none of the three flags is present; the caller then falls back to
        /// Firestore.
        /// </summary>
        private static async Task<SiteSessionState?> CheckDesktopSessionViaSiteAsync(string idToken)
        {
            try
            {
                using var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    new Uri($"{SiteBaseUrl}/api/user/sessions"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                // TryAddWithoutValidation adds the custom header without HttpClient's
                // header-format checks.
                request.Headers.TryAddWithoutValidation("x-tuneup-device-id", CurrentAppDeviceId);

                using var response = await AuthHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var body = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                var hasSessionRevoked = TryReadBooleanProperty(root, "sessionRevoked", out var sessionRevoked);
                var hasSessionRevokedByTimestamp = TryReadBooleanProperty(
                    root,
                    "sessionRevokedByTimestamp",
                    out var sessionRevokedByTimestamp);
                var hasDeviceOccupiedByAnother = TryReadBooleanProperty(
                    root,
                    "deviceOccupiedByAnother",
                    out var deviceOccupiedByAnother);

                if (!hasSessionRevoked &&
                    !hasSessionRevokedByTimestamp &&
                    !hasDeviceOccupiedByAnother)
                {
                    return null;
                }

                return new SiteSessionState
                {
                    HasSessionRevoked = hasSessionRevoked,
                    SessionRevoked = sessionRevoked,
                    HasSessionRevokedByTimestamp = hasSessionRevokedByTimestamp,
                    SessionRevokedByTimestamp = sessionRevokedByTimestamp,
                    HasDeviceOccupiedByAnother = hasDeviceOccupiedByAnother,
                    DeviceOccupiedByAnother = deviceOccupiedByAnother
                };
            }
            catch
            {
                // Fall back to the legacy Firestore timestamp check.
            }

            return null;
        }

        /// <summary>
        /// Decides revocation from the site's flags in a fixed priority. With
        /// includeDeviceOccupancy set, "sessionRevoked" decides on its own. Otherwise a present
        /// timestamp flag decides; failing that, "sessionRevoked" decides unless
        /// "deviceOccupiedByAnother" is true. For example, {sessionRevoked: true,
        /// deviceOccupiedByAnother: true} gives true with occupancy included and false without.
        /// Only when the site gives no answer is Firestore consulted.
        /// </summary>
        private static async Task<bool> IsDesktopSessionRevokedAsync(string? idToken, bool includeDeviceOccupancy = true)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return false;
            }

            var siteState = await CheckDesktopSessionViaSiteAsync(idToken);
            if (siteState != null)
            {
                if (includeDeviceOccupancy && siteState.HasSessionRevoked)
                {
                    return siteState.SessionRevoked;
                }

                if (siteState.HasSessionRevokedByTimestamp)
                {
                    return siteState.SessionRevokedByTimestamp;
                }

                if (siteState.HasSessionRevoked)
                {
                    // Site reported device occupancy but no timestamp revoke — tolerate.
                    if (siteState.HasDeviceOccupiedByAnother && siteState.DeviceOccupiedByAnother)
                    {
                        return false;
                    }

                    return siteState.SessionRevoked;
                }

                return false;
            }

            // Firestore fallback: the session counts as revoked only when the stored revocation
            // time is strictly later than the token's sign-in time.
            var uid = GetUidFromIdToken(idToken);
            var authTime = GetAuthTimeFromIdToken(idToken);
            // Without a uid or a sign-in time there is nothing to compare, so the session is
            // treated as live.
            if (string.IsNullOrWhiteSpace(uid) || authTime <= 0)
            {
                return false;
            }

            try
            {
                var url =
                    $"{FirestoreUrl}/v1/projects/{FirebaseProjectId}/databases/(default)/documents/userSecurity/{uid}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                using var response = await AuthHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }

                var body = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                if (!TryReadRevokedAt(doc.RootElement, out var revokedAt))
                {
                    return false;
                }

                // For example, auth_time = 1000 seconds and a revocation at 1001 seconds gives
                // true; a revocation at exactly 1000 gives false.
                var tokenIssuedAt = DateTimeOffset.FromUnixTimeSeconds(authTime);
                return revokedAt > tokenIssuedAt;
            }
            catch
            {
                // Treat network/parsing failures as non-revoked to avoid accidental wrongful logout.
                return false;
            }
        }

        /// <summary>
        /// Checks the session for revocation and fetches the plan from planStatus,
        /// falling back to the given plan when none is returned.
        /// </summary>
        private async Task<(string? plan, bool revoked)> ResolvePlanAsync(string? idToken, string? fallbackPlan)
        {
            // Device occupancy is excluded at sign-in, so being signed in on another machine does
            // not block login; that conflict is handled later by
            // ResolveSingleDeviceProPolicyAsync. On revocation this method already runs the full
            // logout, so callers only need to return.
            if (await IsDesktopSessionRevokedAsync(idToken, includeDeviceOccupancy: false))
            {
                HandleAppSessionRevoked();
                return (null, true);
            }

            // planStatus can report revocation too, which covers sessions the site check did not
            // flag.
            var status = await FetchPlanAsync(idToken);
            if (status.SessionRevoked)
            {
                HandleAppSessionRevoked();
                return (null, true);
            }

            // The server's plan takes priority; the plan from the sign-in response is used only
            // when planStatus gave none.
            return (status.Plan ?? fallbackPlan, false);
        }

        /// <summary>
        /// Calls the planStatus cloud function with the user's token and a client marker header.
        /// Every failure, including a "plan" that is not a string, which makes GetString throw,
        /// ends in an empty result: no plan, not revoked.
        /// </summary>
        private static async Task<PlanStatusResult> FetchPlanAsync(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
                return new PlanStatusResult();
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get,
                    $"{CloudFunctionsUrl}/planStatus");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                request.Headers.Add("x-tuneup-client", "wpf");
                using var response = await AuthHttpClient.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // Only a 401 whose body names the revocation code counts as revoked; any other
                    // error status, including a 401 without that code, does not.
                    var revoked = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        && body.IndexOf(AppSessionRevokedCode, StringComparison.OrdinalIgnoreCase) >= 0;
                    return new PlanStatusResult { SessionRevoked = revoked };
                }
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("plan", out var planEl))
                    return new PlanStatusResult { Plan = planEl.GetString() };
            }
            catch { }
            return new PlanStatusResult();
        }

        /// <summary>
        /// 64 random bytes encode to 88 base64 characters including two "=", so 86 remain after
        /// trimming, inside the 43 to 128 characters PKCE allows for a verifier.
        /// </summary>
        private static string CreateCodeVerifier()
        {
            var bytes = RandomNumberGenerator.GetBytes(64);
            return Base64UrlEncode(bytes);
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free loopback port. The listener is stopped right
        /// away, so HttpListener can take the port for the redirect.
        /// </summary>
        private static int GetAvailablePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The S256 PKCE challenge: SHA-256 of the ASCII verifier, base64url-encoded. The 32-byte
        /// hash gives 44 base64 characters, or 43 once the single "=" is trimmed.
        /// </summary>
        private static string CreateCodeChallenge(string verifier)
        {
            var bytes = Encoding.ASCII.GetBytes(verifier);
            var hash = SHA256.HashData(bytes);
            return Base64UrlEncode(hash);
        }

        /// <summary>
        /// Standard base64 becomes base64url: padding removed, "+" becomes "-", "/" becomes "_".
        /// For example, bytes FB FF encode to "+/8=" and come out as "-_8".
        /// </summary>
        private static string Base64UrlEncode(byte[] input)
        {
            return Convert.ToBase64String(input)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>
        /// Reads the "name" and "picture" claims using the same unverified payload decoding as
        /// TryParseJwtPayload. A claim that is not a string makes GetString throw, and both values
        /// then come back null.
        /// </summary>
        private static (string? name, string? photo) ExtractGoogleProfile(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return (null, null);
            }
            var parts = idToken.Split('.');
            if (parts.Length < 2)
            {
                return (null, null);
            }
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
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
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
                var name = doc.RootElement.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null;
                var picture = doc.RootElement.TryGetProperty("picture", out var picProp) ? picProp.GetString() : null;
                return (name, picture);
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Every parameter is escaped separately. access_type=offline together with prompt=consent
        /// makes Google return a refresh token on every consent, which is what
        /// ExchangeGoogleCodeAsync stores as RefreshToken.
        /// </summary>
        private static string BuildGoogleAuthUrl(string redirectUri, string codeChallenge)
        {
            var scope = Uri.EscapeDataString(GoogleOAuthScope);
            var clientId = Uri.EscapeDataString(GoogleOAuthClientId ?? string.Empty);
            var redirect = Uri.EscapeDataString(redirectUri);
            var challenge = Uri.EscapeDataString(codeChallenge);
            return $"{GoogleAccountsUrl}/o/oauth2/v2/auth?client_id={clientId}&redirect_uri={redirect}&response_type=code&scope={scope}&code_challenge={challenge}&code_challenge_method=S256&access_type=offline&include_granted_scopes=true&prompt=consent";
        }

        /// <summary>
        /// Serves exactly one redirect request, or gives up after two minutes. On timeout the
        /// listener is stopped and null is returned.
        /// </summary>
        private static async Task<string?> WaitForAuthCodeAsync(HttpListener listener)
        {
            var contextTask = listener.GetContextAsync();
            var delayTask = Task.Delay(TimeSpan.FromMinutes(2));
            if (await Task.WhenAny(contextTask, delayTask) != contextTask)
            {
                listener.Stop();
                return null;
            }

            var context = await contextTask;
            // Google puts either "code" or "error" in the query string of the redirect.
            var query = context.Request.QueryString;
            var code = query["code"];
            var error = query["error"];
            // The page says what the app does with the answer: a denied or empty one is no login.
            var succeeded = string.IsNullOrWhiteSpace(error) && !string.IsNullOrWhiteSpace(code);
            // The title switches on succeeded; the rest of the page, including the embedded logo,
            // is fixed markup.
            var responseHtml = "<!doctype html><html><head><meta charset=\"utf-8\" />" +
                               "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />" +
                               "<title>TuneUP</title>" +
                               "<style>html,body{margin:0;height:100%;background:#1b1b1b;font-family:Manrope,Segoe UI,Arial,sans-serif;color:#fff;}" +
                               ".wrap{min-height:100%;display:flex;align-items:center;justify-content:center;padding:24px;box-sizing:border-box;}" +
                               ".card{width:100%;max-width:520px;background:#202020;border:1px solid #2e2e2e;border-radius:16px;padding:32px;text-align:center;box-shadow:0 18px 40px rgba(0,0,0,.35);}" +
                               ".logo{height:28px;margin-bottom:12px;display:inline-block;}" +
                               ".title{font-size:18px;font-weight:700;margin:8px 0 6px;}" +
                               ".desc{font-size:13px;color:rgba(255,255,255,.7);margin:0;}" +
                               ".hint{margin-top:18px;font-size:12px;color:rgba(255,255,255,.5);}" +
                               "</style></head>" +
                               "<body><div class=\"wrap\"><div class=\"card\">" +
                               "<img class=\"logo\" alt=\"TuneUP\" src=\"data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAHwAAAAeCAYAAADuInrvAAAACXBIWXMAAAsTAAALEwEAmpwYAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAY+SURBVHgB7VpNUhtHFH4jyZVUsbBYAMUqwzIVA+IEGZ3A1gkQJ0CcAHECwwmsnAD7BEgnkAhOsmSyIoUXyJWyF9bP5H09r2EYzbRmpBEolr6qx6Ce/nnd76/79RCF4Hleg+knWuL7Bgu5yHTh+VgK/DtFAX8gbH5cMJVoif8Xbto25V8U1f9fei5t7XVN1a0YYZ8yRTXsWpZ1hn+43Rt+7DKdcZlxkDC4LcZ6zfSB23ZC76oyzvtAGXjcZ3KET5vJFWowtbi+SynAfTrCg+4v2Od74c2N7eD26pAsKka+W9s+GSm7axepXzgkI1NYc6vFUnk98m7oXdLGjr8mn64c/nusePdGeOD19Jo0eHFGmz+74W4g8DYlt2yXF2FL8eZ57/hRZbK57G9KARGqas9tfwu9u5BxDuR3jfzJYWKuEMlvzTfKjoJKYhjblrEdKepKe620JekbaDCdRAr+9uM192ZTFNa3rZEyZYmFa4pnzCUrV6H1Vx369McxecP6SB2LyoS18O55N2MwPKHN3XqwKMcES7WF9II5gbIgOfQ0sPEHG0h+vGVqYmwoG1NZaI/LoHx1qX/O9fdNnYpXgoI7gT5X0Veg39XA+yrThSjJ7ABhDwdlJWxg7ZcTFn59tB57Yi+FDPK5Y/ZEbbpu33uBHKxTEz1ouRssD9V5Cti8yHXy3XiNx60wtcKVYHlMcJ8HUnQq7n8E4sLP5WdFhNuKqotyvOd/j8hXptkJXQt7c899VB4n9PQo0UpBz1tZ+DwCQoMbr+s9gwlcp0G+paPdSJwMuHGgnMT1S7/Yy0CZgu2zg8fxNkrYGhD6wDug6eHQP5cIjXMtcG29SaEVoxbxDspjk69AHUoBUSaQI14iKzTpaz9e2BqbOw3mAuErYmPMewtLhZ7xc8qxe2fXPq8CB+ppKstJoclUjMgjIHanVaAgjuR5TNmAd9H9A/qRFRubuUCMvQfKNQ16XXZTsHRf6GqDx8q3/mqLTwQc+7f3uL8tFr7JcxXZte8XaH5xSenhytNmUvsN2ahhQRO58ShAmbifJvlWXkx7DI2A82jHvqIUtXz/27Sj1zF/I+QZfE9R4SNb/MaOy+fWwtO6XoEbUbYrz4kFLtD82PScwEbOHAbivZjllebZwrOCLU/cEUxjmdrtQoEmUcZs8K1n9nxr200+isW8tOx5juFZY1o3HE7QPA9WfrhLUCuWx0WwcD35yoRhYr4wUGnp+HzIzV82Ub8Y87b7XBb+kp4O2gX+Sk+Fuz9HbxsLBZuywHBYM77P9auGt51pBB7MPaeFLU+XZg+9WXtDWcLy4r1FL1IohosTL43ncejmsh755ub3Kh/Njk3jxLl05JPHpVEv7xngmyVKB734M0/Vho5UyJ03KSXkaAeBfZDsGyPHQhrGKBFf+NxelVRSJMeGMeT5GnPguXShRuXIP+5T3jtlF/+Z8tbL8WMwBoOzsIXrgZO4P1gOrLwal7+OgtyU2UzNtFeaU0AfVd6m4RWQtCwucBwKHu0K38alfB0WQJ0GfNVsEgTO1V96aQ2G1E0d+ibr3dgx/PoNHOfCAtdWWxu3MJJ8gLaj3jklYdFfPO1yTumJIFaN8RB+LpIKXfjFdS2etUcKurrXZbeewRw4dTvmo4WpAaUaDJTSPxK4LAzup21KdkMELYdXcOTzKDt+TJWH1ouHnPYEWj05eDykRzE3CL2d4Cq1So/5HbXoglrEKXb+LOyN7UnTvUnRVffskqyJiuHYcGAXjfh0zRPvUOBcJ9eG+n/Exwo9fFCA+nB7aKPjMxIVJXq4Sz+dIqc9FXhchB+kLOvkJ2LwbJLP72fy5w1edToW867F3tjByu/aZerl2eVbVUoF9g7r20c0SwQ/qhBY8XWVhgc/AfIbMAz1Dyl+194k31JaZORRffHixI0zpq26UpX2LUM9m/zQogUbhg5XyT/fwg45b5nmr9HkUFCntZ34dTB/HdNUUjPHbL5sYf6/9s/C4SL1oo6DLCbOobYUYV/gZnDhMBPI93XgV1t0Z6oPPSCsF/ld8qwS6RCH2A/6lzdnSeK1UeC8+VrfOVB1KM+XMMqDCu8Yhz2yQZkyF/gSGSCJwCfEIuXSl6ClwBcOS4EvGJYCXzAsBb5g+A9HoaDgfGX6xgAAAABJRU5ErkJggg==\" />" +
                               "<div class=\"title\">" + (succeeded ? "Giriş Başarılı" : "Giriş Başarısız") + "</div>" +
                               "<p class=\"desc\">Uygulamaya geri dönebilirsiniz.</p>" +
                               "<div class=\"hint\">Bu pencereyi kapatabilirsiniz.</div>" +
                               "</div></div></body></html>";
            // ContentLength64 must be the UTF-8 byte count rather than the string length, because
            // the page contains non-ASCII characters that take more than one byte each.
            var buffer = Encoding.UTF8.GetBytes(responseHtml);
            context.Response.ContentType = "text/html";
            context.Response.ContentLength64 = buffer.Length;
            await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            context.Response.Close();
            // The listener is stopped once the response is sent; the caller's finally block closes
            // it as well.
            listener.Stop();

            // An explicit error wins even if a code is also present. A missing code is returned as
            // null or empty, which the caller treats as cancellation.
            if (!string.IsNullOrWhiteSpace(error))
            {
                return null;
            }

            return code;
        }

        /// <summary>
        /// The code exchange goes through the cloud function rather than straight to Google. The
        /// anonymous type serializes with camelCase names: code, codeVerifier, redirectUri and
        /// clientId. On failure it returns a result with ErrorMessage set instead of tokens.
        /// </summary>
        private static async Task<GoogleTokenResult?> ExchangeGoogleCodeAsync(string code, string redirectUri, string codeVerifier)
        {
            var payload = new
            {
                code,
                codeVerifier,
                redirectUri,
                clientId = GoogleOAuthClientId
            };
            var json = JsonSerializer.Serialize(payload);
            using var response = await AuthHttpClient.PostAsync(
                GoogleTokenExchangeEndpoint,
                new StringContent(json, Encoding.UTF8, "application/json"));

            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // For example, a 500 reply whose body is not JSON produces "HTTP 500".
                return new GoogleTokenResult { ErrorMessage = TryExtractError(body) ?? $"HTTP {(int)response.StatusCode}" };
            }

            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("id_token", out var tokenProp))
            {
                return new GoogleTokenResult { ErrorMessage = TryExtractError(body) ?? "Missing id_token" };
            }

            // Access and refresh tokens are optional; Firebase sign-in needs only the ID token,
            // and an access token is passed along when present.
            var accessToken = doc.RootElement.TryGetProperty("access_token", out var accessProp) ? accessProp.GetString() : null;
            var refreshToken = doc.RootElement.TryGetProperty("refresh_token", out var refreshProp) ? refreshProp.GetString() : null;
            return new GoogleTokenResult
            {
                IdToken = tokenProp.GetString(),
                AccessToken = accessToken,
                RefreshToken = refreshToken
            };
        }

        /// <summary>
        /// Same endpoint, with grantType "refresh_token". Any failure returns null without detail.
        /// Google's response refresh token is not read, so the caller keeps the one it stored.
        /// </summary>
        private static async Task<GoogleTokenResult?> ExchangeGoogleRefreshTokenAsync(string refreshToken)
        {
            var payload = new
            {
                refreshToken,
                grantType = "refresh_token",
                clientId = GoogleOAuthClientId
            };
            var json = JsonSerializer.Serialize(payload);
            using var response = await AuthHttpClient.PostAsync(
                GoogleTokenExchangeEndpoint,
                new StringContent(json, Encoding.UTF8, "application/json"));

            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("id_token", out var tokenProp))
            {
                return null;
            }

            var accessToken = doc.RootElement.TryGetProperty("access_token", out var accessProp) ? accessProp.GetString() : null;
            return new GoogleTokenResult
            {
                IdToken = tokenProp.GetString(),
                AccessToken = accessToken
            };
        }

        /// <summary>
        /// Builds a readable error from common JSON shapes.
        /// {"error":"invalid_grant","error_description":"Bad"} gives "invalid_grant: Bad";
        /// {"error":{"message":"TOKEN_EXPIRED"}} gives "TOKEN_EXPIRED". Non-JSON input, or JSON
        /// with neither part, gives null.
        /// </summary>
        private static string? TryExtractError(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                string? error = null;
                string? description = null;
                if (doc.RootElement.TryGetProperty("error", out var errorProp))
                {
                    if (errorProp.ValueKind == JsonValueKind.String)
                    {
                        error = errorProp.GetString();
                    }
                    if (errorProp.ValueKind == JsonValueKind.Object &&
                        errorProp.TryGetProperty("message", out var messageProp))
                    {
                        error = messageProp.GetString();
                    }
                }
                if (doc.RootElement.TryGetProperty("error_description", out var descProp))
                {
                    description = descProp.GetString();
                }
                if (!string.IsNullOrWhiteSpace(error) && !string.IsNullOrWhiteSpace(description))
                {
                    return error + ": " + description;
                }
                if (!string.IsNullOrWhiteSpace(error))
                {
                    return error;
                }
                if (!string.IsNullOrWhiteSpace(description))
                {
                    return description;
                }
            }
            catch
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Turns a raw error into user text in four steps: an exact map lookup; then a lookup of
        /// the code extracted by ExtractAuthErrorCode; then the fallback message if the text is
        /// itself an unmapped code; otherwise the text as it is. For example,
        /// "TOO_MANY_ATTEMPTS_TRY_LATER : Try again later" fails the exact lookup but matches by
        /// its prefix, and "SOME_NEW_CODE" gives the fallback.
        /// </summary>
        private static string LocalizeAuthError(string? rawError, string fallbackMessage)
        {
            if (string.IsNullOrWhiteSpace(rawError))
            {
                return fallbackMessage;
            }

            var normalized = rawError.Trim();
            if (AuthErrorMessageMap.TryGetValue(normalized, out var localizationKey))
            {
                return LocalizationManager.Instance[localizationKey];
            }

            var extractedCode = ExtractAuthErrorCode(normalized);
            if (!string.IsNullOrWhiteSpace(extractedCode) &&
                AuthErrorMessageMap.TryGetValue(extractedCode, out var extractedKey))
            {
                return LocalizationManager.Instance[extractedKey];
            }

            if (LooksLikeBackendErrorCode(normalized))
            {
                return fallbackMessage;
            }

            return normalized;
        }

        /// <summary>
        /// Takes the text before the first colon, unless the colon is the first character, or else
        /// the first upper-case token of three or more characters. For example, "invalid_grant: Bad
        /// Request" yields "invalid_grant", which matches no map entry, so LocalizeAuthError shows
        /// the full text.
        /// </summary>
        private static string? ExtractAuthErrorCode(string rawError)
        {
            if (string.IsNullOrWhiteSpace(rawError))
            {
                return null;
            }

            var separatorIndex = rawError.IndexOf(':');
            if (separatorIndex > 0)
            {
                var prefix = rawError[..separatorIndex].Trim();
                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    return prefix;
                }
            }

            // \b limits the match to a whole token, so lower-case words and short tokens such as
            // "OK" never match.
            var tokenMatch = Regex.Match(rawError, @"\b[A-Z][A-Z0-9_]{2,}\b");
            return tokenMatch.Success ? tokenMatch.Value : null;
        }

        /// <summary>
        /// True only when the whole string is one code of at least three characters: capital
        /// letters, digits and underscores, starting with a letter, such as "QUOTA_EXCEEDED".
        /// </summary>
        private static bool LooksLikeBackendErrorCode(string value)
        {
            return Regex.IsMatch(value, "^[A-Z][A-Z0-9_]{2,}$");
        }

        /// <summary>
        /// Returns true only when the endpoint answers with "enabled": true. Every failure yields
        /// false, and callers then complete the login without a prompt.
        /// </summary>
        private async Task<bool> IsTwoFactorEnabledAsync(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return false;
            }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, TwoFactorEndpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                using var response = await AuthHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }
                var body = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("enabled", out var enabledProp))
                {
                    return enabledProp.ValueKind == JsonValueKind.True;
                }
            }
            catch
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Posts {"action":"check","code":...} with the user's token; any success status counts as
        /// verified. Error bodies go through TryExtractError and LocalizeAuthError, with the fixed
        /// fallback text used here when nothing better is found.
        /// </summary>
        private async Task<(bool ok, string? error)> VerifyTwoFactorAsync(string? idToken, string? code)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, TwoFactorEndpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                var payload = new { action = "check", code };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                request.Content = content;
                using var response = await AuthHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    var error = TryExtractError(body);
                    return (false, LocalizeAuthError(error ?? body, "Kod doğrulanamadı."));
                }
                return (true, null);
            }
            catch
            {
                return (false, "Kod doğrulanamadı.");
            }
        }

        /// <summary>
        /// Parks the attempt in _pendingLogin and resets the prompt. The "remember device" box
        /// starts unticked on every prompt, so trust is granted only when the user ticks it again.
        /// </summary>
        private void ShowTwoFactorPrompt(PendingLoginContext context)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ShowTwoFactorPrompt(context));
                return;
            }
            _pendingLogin = context;
            if (TwoFactorCodeTextBox != null)
            {
                TwoFactorCodeTextBox.Text = string.Empty;
            }
            if (TwoFactorErrorText != null)
            {
                TwoFactorErrorText.Text = string.Empty;
            }
            if (RememberDeviceCheckBox != null)
            {
                RememberDeviceCheckBox.IsChecked = false;
            }
            if (TwoFactorOverlay != null)
            {
                TwoFactorOverlay.Visibility = Visibility.Visible;
            }
            Visibility = Visibility.Visible;
            // The login panel stays visible under the code prompt, and the register panel is
            // hidden, whichever path opened the prompt.
            if (AuthLoginPanel != null) AuthLoginPanel.Visibility = Visibility.Visible;
            if (AuthRegisterPanel != null) AuthRegisterPanel.Visibility = Visibility.Collapsed;
            TwoFactorCodeTextBox?.Focus();
        }

        /// <summary>
        /// Clears the pending attempt and the busy flag. CompleteLoginAsync calls this too, which
        /// is what frees the confirm button after a successful code.
        /// </summary>
        private void HideTwoFactorPrompt()
        {
            if (TwoFactorOverlay != null)
            {
                TwoFactorOverlay.Visibility = Visibility.Collapsed;
            }
            if (TwoFactorErrorText != null)
            {
                TwoFactorErrorText.Text = string.Empty;
            }
            if (TwoFactorCodeTextBox != null)
            {
                TwoFactorCodeTextBox.Text = string.Empty;
            }
            _pendingLogin = null;
            _twoFactorBusy = false;
        }

        /// <summary>
        /// Resetting the sync time and plan verification makes the next session sync its profile
        /// and plan on its first watchdog tick.
        /// </summary>
        private void ResetActiveSession()
        {
            _activeRefreshToken = null;
            _activeIdToken = null;
            _activeEmail = null;
            _activeDisplayName = null;
            _activePhotoUrl = null;
            _activePlan = null;
            _isPlanVerified = false;
            _nextProfileSyncAtUtc = DateTime.MinValue;
            _ignoreDeviceOccupancyRevocation = false;
        }

        /// <summary>
        /// Leaves _isPlanVerified, the sync timer and the occupancy flag alone; CompleteLoginAsync
        /// sets the occupancy flag separately.
        /// </summary>
        private void SetActiveSessionFromContext(PendingLoginContext context)
        {
            _activeRefreshToken = context.RefreshToken;
            _activeIdToken = context.IdToken;
            _activeEmail = context.Email;
            _activeDisplayName = context.DisplayName;
            _activePhotoUrl = context.PhotoUrl;
            _activePlan = context.Plan;
        }

        /// <summary>
        /// Reuses the stored id when it has at least 16 characters after trimming and lower-casing,
        /// cut to 32. For example, a 40-character value keeps its first 32 and a 15-character one
        /// is recomputed. Otherwise it hashes machine details and stores the result.
        /// </summary>
        private static string GetAppDeviceId()
        {
            try
            {
                if (System.IO.File.Exists(DeviceIdFilePath))
                {
                    var stored = System.IO.File.ReadAllText(DeviceIdFilePath).Trim().ToLowerInvariant();
                    if (!string.IsNullOrWhiteSpace(stored) && stored.Length >= 16)
                    {
                        return stored.Length > 32 ? stored[..32] : stored;
                    }
                }
            }
            catch
            {
                // ignore file read issues
            }

            var machineGuid = string.Empty;
            try
            {
                // MachineGuid comes from the registry key Windows uses for its cryptography
                // settings; a read failure leaves it empty and the hash uses the remaining parts.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machineGuid = key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
            }
            catch
            {
                // ignore registry read issues
            }

            // The OS version string is part of the seed, so recomputing after an OS update gives a
            // different id; writing the file below keeps the first value stable across such
            // changes.
            var seed = string.Join("|", new[]
            {
                string.IsNullOrWhiteSpace(machineGuid) ? string.Empty : machineGuid.Trim(),
                string.IsNullOrWhiteSpace(Environment.MachineName) ? "tuneup-desktop" : Environment.MachineName.Trim(),
                Environment.OSVersion.VersionString,
                Environment.Is64BitOperatingSystem ? "x64" : "x86"
            });

            if (string.IsNullOrWhiteSpace(seed))
            {
                seed = Guid.NewGuid().ToString("N");
            }

            // The hex digest has 64 characters; the first 32, or 128 bits, become the id.
            var computed = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)))
                .ToLowerInvariant()
                .Substring(0, 32);

            try
            {
                var folder = System.IO.Path.GetDirectoryName(DeviceIdFilePath);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }
                System.IO.File.WriteAllText(DeviceIdFilePath, computed);
            }
            catch
            {
                // ignore file write issues
            }
            return computed;
        }

        /// <summary>
        /// Prefers the entry assembly's version, falls back to this assembly's version, and reports
        /// "unknown" when neither has one; the value is sent with device registration.
        /// </summary>
        private static string GetAppVersion()
        {
            var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
                          ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            return string.IsNullOrWhiteSpace(version) ? "unknown" : version;
        }

        /// <summary>
        /// Any non-blank plan other than "free", compared without regard to case, counts as paid.
        /// For example, "pro" gives true, while "FREE" and null give false.
        /// </summary>
        internal static bool IsPaidPlan(string? plan)
        {
            return !string.IsNullOrWhiteSpace(plan) &&
                   !string.Equals(plan, "free", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checking ValueKind first avoids GetString throwing on numbers or objects; both a missing
        /// property and a non-string one yield null.
        /// </summary>
        private static string? ReadJsonString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var property))
            {
                return null;
            }

            return property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : null;
        }

        /// <summary>
        /// Text shown in the device-conflict popup. For example, name "DESK-1" with platform
        /// "Windows" gives "DESK-1 (Windows)"; a missing name uses the fixed text, and a missing
        /// platform drops the parentheses.
        /// </summary>
        private static string BuildDeviceLabel(SessionDeviceInfo? device)
        {
            if (device == null)
            {
                return "Bilinmeyen cihaz";
            }

            var deviceName = string.IsNullOrWhiteSpace(device.DeviceName)
                ? "Bilinmeyen cihaz"
                : device.DeviceName.Trim();

            var platform = string.IsNullOrWhiteSpace(device.Platform)
                ? string.Empty
                : device.Platform.Trim();

            return string.IsNullOrWhiteSpace(platform)
                ? deviceName
                : deviceName + " (" + platform + ")";
        }

        /// <summary>
        /// Same GET as CheckDesktopSessionViaSiteAsync, but it reads the "device" object describing
        /// the machine that currently holds the account's desktop slot. Any failure returns null,
        /// which the policy treats as no conflict.
        /// </summary>
        private static async Task<SessionDeviceInfo?> GetStoredAppDeviceAsync(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return null;
            }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, new Uri($"{SiteBaseUrl}/api/user/sessions"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                request.Headers.TryAddWithoutValidation("x-tuneup-device-id", CurrentAppDeviceId);

                using var response = await AuthHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var body = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("device", out var deviceEl) ||
                    deviceEl.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                return new SessionDeviceInfo
                {
                    DeviceId = ReadJsonString(deviceEl, "deviceId"),
                    DeviceName = ReadJsonString(deviceEl, "deviceName"),
                    Platform = ReadJsonString(deviceEl, "platform"),
                    OsVersion = ReadJsonString(deviceEl, "osVersion")
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns whether the login may continue. Free plans, a missing stored device and a
        /// matching device id pass straight through. On a conflict, the popup offers three
        /// outcomes: activate here, continue free, or abort with false, in which case the overlay
        /// stays as it is.
        /// </summary>
        private async Task<bool> ResolveSingleDeviceProPolicyAsync(PendingLoginContext context)
        {
            if (!IsPaidPlan(context.Plan))
            {
                return true;
            }

            var storedDevice = await GetStoredAppDeviceAsync(context.IdToken);
            // Compared without regard to case, because GetAppDeviceId produces lower-case ids but
            // the server might not echo them that way.
            var storedDeviceId = storedDevice?.DeviceId?.Trim();
            if (string.IsNullOrWhiteSpace(storedDeviceId) ||
                string.Equals(storedDeviceId, CurrentAppDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var selectedAction = DeviceConflictPopup.Show(BuildDeviceLabel(storedDevice));
            if (selectedAction == DeviceConflictAction.ActivateHere)
            {
                var registered = await RegisterAppDeviceAsync(context.IdToken);
                if (!registered)
                {
                    ErrorPopup.Show(
                        LocalizationManager.Instance["Error_DeviceSwapFailed"],
                        "TuneUP",
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                    return false;
                }

                // At this point we already own the active desktop slot server-side.
                context.RegisterAppDevice = false;
                return true;
            }

            if (selectedAction == DeviceConflictAction.ContinueFree)
            {
                // Downgrades only this session. Registration is skipped, so the other device keeps
                // the paid slot, and the watchdog is later told to ignore occupancy.
                context.Plan = "free";
                context.ForcedFreeMode = true;
                context.RegisterAppDevice = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Claims the account's desktop slot for this machine by posting its id, name, OS version
        /// and app version. Success and failure are both written to the debug log, and any failure
        /// returns false.
        /// </summary>
        private static async Task<bool> RegisterAppDeviceAsync(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                WriteAuthDebug("REGISTER APP DEVICE skipped: empty token");
                return false;
            }

            try
            {
                var payload = new
                {
                    action = "register_app_device",
                    deviceId = CurrentAppDeviceId,
                    deviceName = Environment.MachineName,
                    platform = "Windows",
                    osVersion = Environment.OSVersion.VersionString,
                    appVersion = GetAppVersion()
                };

                using var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    new Uri($"{SiteBaseUrl}/api/user/sessions"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                request.Content = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8,
                    "application/json");

                using var response = await AuthHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    WriteAuthDebug($"REGISTER APP DEVICE failed: {(int)response.StatusCode} {response.ReasonPhrase} | {errorBody}");
                    return false;
                }

                WriteAuthDebug($"REGISTER APP DEVICE ok: {CurrentAppDeviceId} {Environment.MachineName}");
                return true;
            }
            catch (Exception ex)
            {
                WriteAuthDebug("REGISTER APP DEVICE exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Calls Firebase accounts:lookup for the signed-in user. When the top-level display name
        /// is blank, it falls back to the first non-blank provider display name. For example,
        /// providers [{}, {"displayName":"Ann"}] give "Ann". Any failure yields three nulls.
        /// </summary>
        private async Task<(string? name, string? email, string? photo)> LookupFirebaseProfileAsync(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken) || !IsFirebaseConfigured())
            {
                return (null, null, null);
            }

            try
            {
                var url = $"{FirebaseAuthService.IdentityToolkitUrl}/v1/accounts:lookup?key={FirebaseApiKey}";
                var payload = JsonSerializer.Serialize(new { idToken });
                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(url));
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var response = await AuthHttpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return (null, null, null);
                }

                var body = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("users", out var users) || users.ValueKind != JsonValueKind.Array || users.GetArrayLength() == 0)
                {
                    return (null, null, null);
                }
                var user = users[0];
                var name = ReadJsonString(user, "displayName");
                var email = ReadJsonString(user, "email");
                var photo = ReadJsonString(user, "photoUrl");
                if (string.IsNullOrWhiteSpace(name) && user.TryGetProperty("providerUserInfo", out var providerArray) && providerArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var provider in providerArray.EnumerateArray())
                    {
                        name = ReadJsonString(provider, "displayName");
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            break;
                        }
                    }
                }
                return (name, email, photo);
            }
            catch (Exception ex)
            {
                WriteAuthDebug("LOOKUP PROFILE exception: " + ex.Message);
                return (null, null, null);
            }
        }

        /// <summary>
        /// Only non-blank lookup values overwrite the context, so a failed lookup leaves the
        /// sign-in values in place.
        /// </summary>
        private async Task EnrichContextFromFirebaseLookupAsync(PendingLoginContext? context)
        {
            if (context == null)
            {
                return;
            }
            var (name, email, photo) = await LookupFirebaseProfileAsync(context.IdToken);
            if (!string.IsNullOrWhiteSpace(name))
            {
                context.DisplayName = name;
            }
            if (!string.IsNullOrWhiteSpace(photo))
            {
                context.PhotoUrl = photo;
            }
            if (!string.IsNullOrWhiteSpace(email))
            {
                context.Email = email;
            }
        }

        /// <summary>
        /// Throttled profile and plan sync run from the watchdog. Blank live values keep the
        /// current ones, and nothing happens unless something differs under ordinal comparison. A
        /// change updates the active fields, the remembered file and the window through
        /// Authenticated.
        /// </summary>
        private async Task RefreshActiveProfileIfDueAsync(string? idToken)
        {
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return;
            }

            var now = DateTime.UtcNow;
            if (now < _nextProfileSyncAtUtc)
            {
                return;
            }
            // The next sync time is set before the network calls, so a failure caught by the
            // watchdog still waits the full 45 seconds before retrying.
            _nextProfileSyncAtUtc = now.Add(ActiveProfileSyncInterval);

            var (liveName, liveEmail, livePhoto) = await LookupFirebaseProfileAsync(idToken);
            string? livePlan = null;
            if (!_isPlanVerified)
            {
                var planStatus = await FetchPlanAsync(idToken);
                // A revoked result must not leak a plan; the check below then logs out and stops.
                livePlan = planStatus.SessionRevoked ? null : planStatus.Plan;
                if (planStatus.SessionRevoked)
                {
                    HandleAppSessionRevoked();
                    StopSessionWatchdog();
                    return;
                }
                if (planStatus.Plan != null)
                {
                    _isPlanVerified = true;
                }
            }

            var mergedName = string.IsNullOrWhiteSpace(liveName) ? _activeDisplayName : liveName;
            var mergedEmail = string.IsNullOrWhiteSpace(liveEmail) ? _activeEmail : liveEmail;
            var mergedPhoto = string.IsNullOrWhiteSpace(livePhoto) ? _activePhotoUrl : livePhoto;
            // A null live plan, because it was already verified or none was returned, keeps the
            // current plan.
            var mergedPlan = livePlan ?? _activePlan;

            var changed =
                !string.Equals(mergedName, _activeDisplayName, StringComparison.Ordinal) ||
                !string.Equals(mergedEmail, _activeEmail, StringComparison.Ordinal) ||
                !string.Equals(mergedPhoto, _activePhotoUrl, StringComparison.Ordinal) ||
                !string.Equals(mergedPlan, _activePlan, StringComparison.Ordinal);

            if (!changed)
            {
                return;
            }

            _activeDisplayName = mergedName;
            _activeEmail = mergedEmail;
            _activePhotoUrl = mergedPhoto;
            _activePlan = mergedPlan;

            WriteAuthDebug($"PROFILE SYNC updated | name={_activeDisplayName} | email={_activeEmail} | plan={_activePlan}");

            // The plan is not written to disk, since RememberedCredentials has no plan field; only
            // name, email and photo are refreshed there.
            var creds = LoadRememberedCredentials();
            if (creds != null)
            {
                creds.DisplayName = _activeDisplayName ?? creds.DisplayName;
                creds.Email = _activeEmail ?? creds.Email;
                creds.PhotoUrl = _activePhotoUrl ?? creds.PhotoUrl;
                SaveRememberedCredentials(creds);
            }

            // Subscribers update UI, so the event is raised on the dispatcher thread.
            if (Dispatcher.CheckAccess())
            {
                Authenticated?.Invoke(this, new AuthUserInfo(_activeDisplayName ?? _activeEmail ?? "User", _activePhotoUrl, _activePlan));
            }
            else
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    Authenticated?.Invoke(this, new AuthUserInfo(_activeDisplayName ?? _activeEmail ?? "User", _activePhotoUrl, _activePlan));
                });
            }
        }

        /// <summary>
        /// Final step of every login path except registration. It applies the device policy (which
        /// may change the plan or abort), enriches the profile, saves credentials, sets the active
        /// session, registers the device, raises Authenticated, starts the watchdog and hides the
        /// overlay.
        /// </summary>
        private async Task CompleteLoginAsync(PendingLoginContext context)
        {
            if (!Dispatcher.CheckAccess())
            {
                // InvokeAsync returns a DispatcherOperation wrapping a Task; Unwrap waits for the
                // whole login on the UI thread rather than just for it to start.
                await Dispatcher.InvokeAsync(() => CompleteLoginAsync(context)).Task.Unwrap();
                return;
            }

            if (!await ResolveSingleDeviceProPolicyAsync(context))
            {
                return;
            }
            await EnrichContextFromFirebaseLookupAsync(context);
            // Only a missing trust date gets the 30-day default. TwoFactorConfirm_Click sets
            // MinValue when "remember device" is not ticked; that counts as a value, so it is kept
            // as an expired trust and IsTrustedDevice later returns false.
            if (context.Remember && !context.TrustedDeviceUntilUtc.HasValue)
            {
                context.TrustedDeviceUntilUtc = DateTime.UtcNow.Add(TrustedDeviceDuration);
            }

            // The record's fields depend on the provider; only the password branch stores the
            // password, and only the Google branch stores the Google refresh token.
            if (context.Remember)
            {
                if (string.Equals(context.Provider, "firebase", StringComparison.OrdinalIgnoreCase))
                {
                    SaveRememberedCredentials(new RememberedCredentials
                    {
                        Provider = "firebase",
                        RefreshToken = context.RefreshToken,
                        Email = context.Email,
                        DisplayName = context.DisplayName,
                        PhotoUrl = context.PhotoUrl,
                        TrustedDeviceUntilUtc = context.TrustedDeviceUntilUtc
                    });
                }
                else if (string.Equals(context.Provider, "google", StringComparison.OrdinalIgnoreCase))
                {
                    SaveRememberedCredentials(new RememberedCredentials
                    {
                        Provider = "google",
                        RefreshToken = context.RefreshToken,
                        GoogleRefreshToken = context.GoogleRefreshToken,
                        Email = context.Email,
                        DisplayName = context.DisplayName,
                        PhotoUrl = context.PhotoUrl,
                        TrustedDeviceUntilUtc = context.TrustedDeviceUntilUtc
                    });
                }
                else
                {
                    SaveRememberedCredentials(new RememberedCredentials
                    {
                        Provider = "password",
                        Email = context.Email,
                        RefreshToken = context.RefreshToken,
                        Password = context.Password,
                        DisplayName = context.DisplayName,
                        PhotoUrl = context.PhotoUrl,
                        TrustedDeviceUntilUtc = context.TrustedDeviceUntilUtc
                    });
                }
            }

            // The session is set up before registration and before the watchdog starts, so the
            // first tick already sees these tokens.
            SetActiveSessionFromContext(context);
            _ignoreDeviceOccupancyRevocation = context.ForcedFreeMode;

            if (context.RegisterAppDevice)
            {
                var registered = await RegisterAppDeviceAsync(context.IdToken);
                // A failed registration is reported but does not stop the login.
                if (!registered)
                {
                    ErrorPopup.Show(
                        LocalizationManager.Instance["Error_DeviceSyncFailed"],
                        "TuneUP",
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                }
            }

            Authenticated?.Invoke(this, new AuthUserInfo(context.DisplayName ?? context.Email ?? "User", context.PhotoUrl, context.Plan));
            StartSessionWatchdog();
            HideTwoFactorPrompt();
            HideOverlay();

            if (context.ForcedFreeMode)
            {
                ErrorPopup.Show(
                    LocalizationManager.Instance["Error_FreeModeForced"],
                    "TuneUP",
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
            }
        }

        /// <summary>
        /// Verifies the typed code against the pending attempt. A wrong code shows the error and
        /// allows another try. A correct one records the trust choice and hands the attempt to
        /// CompleteLoginAsync.
        /// </summary>
        private async void TwoFactorConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (_pendingLogin == null || string.IsNullOrWhiteSpace(_pendingLogin.IdToken))
            {
                return;
            }
            if (_twoFactorBusy)
            {
                return;
            }

            // Text is only trimmed; the server alone decides what a valid code looks like.
            var code = TwoFactorCodeTextBox?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                if (TwoFactorErrorText != null)
                {
                    TwoFactorErrorText.Text = "Kod gerekli.";
                }
                return;
            }

            _twoFactorBusy = true;
            if (TwoFactorErrorText != null)
            {
                TwoFactorErrorText.Text = string.Empty;
            }

            var (ok, error) = await VerifyTwoFactorAsync(_pendingLogin.IdToken, code);
            if (!ok)
            {
                if (TwoFactorErrorText != null)
                {
                    TwoFactorErrorText.Text = error ?? "Kod doğrulanamadı.";
                }
                _twoFactorBusy = false;
                return;
            }

            // Ticking the box also forces Remember on, since a trust date is only useful in the
            // saved record.
            if (_pendingLogin != null && RememberDeviceCheckBox?.IsChecked == true)
            {
                _pendingLogin.Remember = true;
                _pendingLogin.TrustedDeviceUntilUtc = DateTime.UtcNow.Add(TrustedDeviceDuration);
            }
            else if (_pendingLogin != null)
            {
                // Not ticked: an expired trust, so CompleteLoginAsync grants none and the next
                // auto-login asks for the code again.
                _pendingLogin.TrustedDeviceUntilUtc = DateTime.MinValue;
            }

            if (_pendingLogin != null)
            {
                await CompleteLoginAsync(_pendingLogin);
            }
        }

        private void TwoFactorCancel_Click(object sender, RoutedEventArgs e)
        {
            HideTwoFactorPrompt();
        }

        /// <summary>
        /// Takes a sign-in link whose query carries at least "token", with optional refresh token,
        /// email, name, photo and plan. Surrounding quotes are stripped first, as links passed on a
        /// command line may keep them. Links without a token are ignored.
        /// </summary>
        public void HandleExternalAuthLink(string link)
        {
            if (string.IsNullOrWhiteSpace(link))
            {
                return;
            }
            link = link.Trim().Trim('"');
            if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
            {
                return;
            }
            var parameters = ParseQuery(uri.Query);
            if (!parameters.TryGetValue("token", out var token) || string.IsNullOrWhiteSpace(token))
            {
                return;
            }
            parameters.TryGetValue("refresh", out var refreshToken);
            parameters.TryGetValue("provider", out var provider);
            parameters.TryGetValue("email", out var email);
            parameters.TryGetValue("name", out var name);
            parameters.TryGetValue("photo", out var photo);
            parameters.TryGetValue("plan", out var plan);

            var context = new PendingLoginContext
            {
                Provider = "firebase",
                IdToken = token,
                RefreshToken = refreshToken,
                Email = email,
                DisplayName = name,
                PhotoUrl = photo,
                Plan = plan,
                Remember = true
            };
            // Started without awaiting, so the caller returns at once while the validation and
            // login continue on the UI thread.
            _ = HandleExternalAuthAsync(context);
        }

        /// <summary>
        /// Treats the link's values as provisional: the plan is re-resolved on the server, and
        /// missing name or photo come from the token's claims. It then goes through the same
        /// two-factor and completion steps as the other logins.
        /// </summary>
        private async Task HandleExternalAuthAsync(PendingLoginContext context)
        {
            if (string.IsNullOrWhiteSpace(context.IdToken))
            {
                return;
            }
            // The plan from an external auth link is re-validated with the server.
            var (exPlan, exRevoked) = await ResolvePlanAsync(context.IdToken, context.Plan);
            if (exRevoked) return;
            context.Plan = exPlan;
            if (string.IsNullOrWhiteSpace(context.DisplayName) || string.IsNullOrWhiteSpace(context.PhotoUrl))
            {
                var (name, photo) = ExtractGoogleProfile(context.IdToken);
                if (string.IsNullOrWhiteSpace(context.DisplayName))
                {
                    // The display name falls back from the token's name claim to the email, then
                    // to a fixed word.
                    context.DisplayName = name ?? context.Email ?? "User";
                }
                if (string.IsNullOrWhiteSpace(context.PhotoUrl))
                {
                    context.PhotoUrl = photo;
                }
            }
            context.Provider ??= "firebase";
            context.Remember = true;
            if (await IsTwoFactorEnabledAsync(context.IdToken))
            {
                ShowTwoFactorPrompt(context);
                return;
            }
            await CompleteLoginAsync(context);
        }

        /// <summary>
        /// Splits a query string into a case-insensitive dictionary. "+" becomes a space before
        /// unescaping, so a literal plus must arrive as %2B. For example,
        /// "?token=a%2Bb&amp;name=Jo+Ann&amp;flag" gives token "a+b", name "Jo Ann" and flag "". A
        /// repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(query))
            {
                return dict;
            }
            var parts = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var kv = part.Split('=', 2);
                if (kv.Length == 0)
                {
                    continue;
                }
                var key = Uri.UnescapeDataString(kv[0]);
                var value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace("+", " ")) : string.Empty;
                if (!string.IsNullOrWhiteSpace(key))
                {
                    dict[key] = value;
                }
            }
            return dict;
        }

        /// <summary>
        /// Opens the site's sign-in page in desktop mode; browser launch failures are ignored
        /// without any message.
        /// </summary>
        public void StartWebLogin()
        {
            try
            {
                var authUrl = $"{SiteBaseUrl}/auth?desktop=1";
                Process.Start(new ProcessStartInfo
                {
                    FileName = authUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
                // ignore browser launch errors
            }
        }

        /// <summary>
        /// Trust holds only while the stored moment lies strictly in the future; a missing value or
        /// MinValue is never trusted.
        /// </summary>
        private static bool IsTrustedDevice(RememberedCredentials creds)
        {
            if (!creds.TrustedDeviceUntilUtc.HasValue)
            {
                return false;
            }
            return creds.TrustedDeviceUntilUtc.Value > DateTime.UtcNow;
        }

        /// <summary>
        /// Appends one line with a round-trip ("O") UTC timestamp to a log file in the app's local
        /// data folder. Any failure is ignored, so logging can never break sign-in.
        /// </summary>
        private static void WriteAuthDebug(string message)
        {
            try
            {
                var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TuneUP");
                Directory.CreateDirectory(baseDir);
                var logPath = Path.Combine(baseDir, "auth_debug.txt");
                System.IO.File.AppendAllText(logPath, $"[{DateTime.UtcNow:O}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads a Firestore REST field such as {"timestampValue": "..."} and returns the raw
        /// string, or null when the field is missing or has another type.
        /// </summary>
        internal static string? ReadFirestoreTimestamp(JsonElement fieldsObj, string fieldName)
        {
            if (fieldsObj.TryGetProperty(fieldName, out var field) &&
                field.ValueKind == JsonValueKind.Object &&
                field.TryGetProperty("timestampValue", out var ts) &&
                ts.ValueKind == JsonValueKind.String)
            {
                return ts.GetString();
            }

            return null;
        }
    }

    /// <summary>
    /// What the Authenticated event tells the window: the name to show, the photo and the plan.
    /// </summary>
    public sealed record AuthUserInfo(string DisplayName, string? PhotoUrl, string? Plan);
}
