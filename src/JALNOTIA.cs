/*
 * Talks to a remote backend for sign-in, sign-up, token refresh and account calls, stores the
 * signed-in session and a device ID on disk, and shows a WPF window for managing the account and
 * license. JalnotiaApiClient builds POST requests against URLs from JalnotiaBackendConfig,
 * serializes the request objects to JSON, sends them on one shared HttpClient, and turns empty or
 * unreadable replies into error objects instead of throwing. JalnotiaAuthStorage keeps the session
 * under the local application data folder, encrypted with DPAPI for the current Windows user, next
 * to a plain-text device ID. JalnotiaAccountWindow sends each action to JalnotiaAccountService and
 * disables its buttons while the call runs. After a successful action it reloads the account
 * snapshot, which decides which panel and buttons are shown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JALNOTIA
{
    /// <summary>
    /// Every method here sends a POST with the "apikey" header and a JSON body, then reads the
    /// whole reply as a string. Network errors and timeouts are not caught, so they reach the
    /// caller as exceptions. A reply that parses as JSON is returned as a DTO even when its status
    /// is an error.
    /// </summary>
    internal static class JalnotiaApiClient
    {
        /// <summary>
        /// One HttpClient is created when the type is first used and is shared by every request, so
        /// its settings apply to all calls.
        /// </summary>
        internal static readonly HttpClient Client = CreateClient();

        private static HttpClient CreateClient()
        {
            // Twenty seconds covers sending the request and buffering the whole reply; past that,
            // SendAsync throws TaskCanceledException instead of returning a response.
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20)
            };
        }

        /// <summary>
        /// Password grant: the email and password go in the JSON body, and the grant type goes in
        /// the query string of the token endpoint.
        /// </summary>
        public static async Task<JalnotiaAuthResponseDto> SignInAsync(string email, string password)
        {
            var request = new JalnotiaSignInRequestDto
            {
                Email = email,
                Password = password
            };

            return await SendAuthAsync(
                JalnotiaBackendConfig.AuthBaseUrl + "/token?grant_type=password",
                request);
        }

        /// <summary>
        /// DisplayName goes in a nested Data object rather than at the top level of the sign-up
        /// body.
        /// </summary>
        public static async Task<JalnotiaAuthResponseDto> SignUpAsync(string email, string password, string displayName)
        {
            var request = new JalnotiaSignUpRequestDto
            {
                Email = email,
                Password = password,
                Data = new JalnotiaSignUpMetadataDto
                {
                    DisplayName = displayName
                }
            };

            return await SendAuthAsync(
                JalnotiaBackendConfig.AuthBaseUrl + "/signup",
                request);
        }

        /// <summary>
        /// Same token endpoint as sign-in, but with the refresh_token grant type, so the reply has
        /// the same shape as a sign-in reply.
        /// </summary>
        public static async Task<JalnotiaAuthResponseDto> RefreshTokenAsync(string refreshToken)
        {
            var request = new JalnotiaRefreshRequestDto
            {
                RefreshToken = refreshToken
            };

            return await SendAuthAsync(
                JalnotiaBackendConfig.AuthBaseUrl + "/token?grant_type=refresh_token",
                request);
        }

        /// <summary>
        /// Unlike the auth calls, this one carries the caller's access token as a Bearer header in
        /// addition to the apikey header. The result is never null: a bad or empty body becomes an
        /// error DTO with Ok set to false.
        /// </summary>
        public static async Task<JalnotiaEdgeResponseDto> CallAccountApiAsync(string accessToken, JalnotiaEdgeRequestDto request)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, JalnotiaBackendConfig.AccountApiUrl);
            message.Headers.Add("apikey", JalnotiaBackendConfig.PublishableKey);
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            string json = Serialize(request);
            message.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await Client.SendAsync(message);
            string responseJson = await response.Content.ReadAsStringAsync();
            // Deserialize returns null for an empty body and for JSON it cannot read, so both
            // cases end up here with the generic message, whatever the HTTP status was.
            var dto = Deserialize<JalnotiaEdgeResponseDto>(responseJson) ?? new JalnotiaEdgeResponseDto
            {
                Ok = false,
                Error = "Invalid response from JALNOTIA server."
            };

            // A 2xx status with Ok false keeps the server's own error; only a non-success status
            // with no error text gets the HTTP code, for example "JALNOTIA server returned HTTP 401.".
            if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(dto.Error))
            {
                dto.Error = "JALNOTIA server returned HTTP " + ((int)response.StatusCode) + ".";
            }

            return dto;
        }

        /// <summary>
        /// Shared by sign-in, sign-up and refresh. The returned DTO is never null, and no access
        /// token is sent, only the apikey header.
        /// </summary>
        private static async Task<JalnotiaAuthResponseDto> SendAuthAsync(string url, object request)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, url);
            message.Headers.Add("apikey", JalnotiaBackendConfig.PublishableKey);

            string json = Serialize(request);
            message.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await Client.SendAsync(message);
            string responseJson = await response.Content.ReadAsStringAsync();
            // The fallback only sets Error. A 2xx reply with an unreadable body therefore still
            // comes back with Error filled in, and callers must check the error fields, not just
            // the status.
            var dto = Deserialize<JalnotiaAuthResponseDto>(responseJson) ?? new JalnotiaAuthResponseDto
            {
                Error = "Invalid response from authentication server."
            };

            // The server may report a failure in any of three fields. The HTTP code is written
            // only when all three are blank; for example, a 400 with an empty JSON object gives
            // "Authentication server returned HTTP 400.".
            if (!response.IsSuccessStatusCode &&
                string.IsNullOrWhiteSpace(dto.ErrorDescription) &&
                string.IsNullOrWhiteSpace(dto.Message) &&
                string.IsNullOrWhiteSpace(dto.Error))
            {
                dto.Error = "Authentication server returned HTTP " + ((int)response.StatusCode) + ".";
            }

            return dto;
        }

        /// <summary>
        /// Uses the runtime type of the value, not object, so the members written are those of the
        /// actual request DTO. A null value becomes an empty JSON object instead of "null".
        /// </summary>
        internal static string Serialize(object value)
        {
            if (value == null)
            {
                return "{}";
            }

            var serializer = new DataContractJsonSerializer(value.GetType());
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                // The serializer writes UTF-8 bytes, so decoding them as UTF-8 gives the exact
                // JSON text that goes into the StringContent.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Returns null for null, empty or whitespace input and for any parse failure. Callers rely
        /// on this to substitute their own error DTOs instead of handling exceptions.
        /// </summary>
        internal static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // The "as" cast gives null instead of throwing if the result is not a T.
                    return serializer.ReadObject(stream) as T;
                }
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// All files live in one per-user folder. Both the session and device ID methods call
    /// GetAccountFolder first, so the folder exists before any read or write.
    /// </summary>
    internal static class JalnotiaAuthStorage
    {
        private const string AccountFolderName = "Account";
        private const string SessionFileName = "session.dat";
        private const string DeviceIdFileName = "device.id";
        /// <summary>
        /// DPAPI needs the same entropy bytes to decrypt as it used to encrypt. If this value
        /// changes, existing session files fail to decrypt, and LoadSession deletes them, which
        /// signs the user out.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JALNOTIA.Account.Session.v1");

        public static string GetAccountFolder()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JALNOTIA",
                AccountFolderName);
            // CreateDirectory does nothing when the folder already exists, so calling this on
            // every access is fine; it throws if the folder cannot be created.
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Reuses the stored ID when it parses as a GUID. Otherwise it makes a new one and tries to
        /// save it. Because write errors are swallowed, a folder that cannot be written yields a
        /// new ID on every call.
        /// </summary>
        public static string GetOrCreateDeviceId()
        {
            string folder = GetAccountFolder();
            string path = Path.Combine(folder, DeviceIdFileName);

            try
            {
                if (File.Exists(path))
                {
                    string existing = File.ReadAllText(path).Trim();
                    Guid parsed;
                    if (Guid.TryParse(existing, out parsed))
                    {
                        // The ID is normalized to the "N" form, 32 lowercase hex digits with no
                        // hyphens, so "3F2504E0-4F89-11D3-9A0C-0305E82C3301" on disk comes back as
                        // "3f2504e04f8911d39a0c0305e82c3301".
                        return parsed.ToString("N");
                    }
                }
            }
            catch
            {
            }

            // Reached when the file is missing, unreadable or holds text that is not a GUID; in
            // the last case the old content is overwritten.
            string deviceId = Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(path, deviceId);
            }
            catch
            {
            }

            return deviceId;
        }

        /// <summary>
        /// Passing null is how callers remove the stored session. Unlike the other storage methods,
        /// write or encryption errors here are not caught and reach the caller.
        /// </summary>
        public static void SaveSession(JalnotiaStoredSession session)
        {
            if (session == null)
            {
                ClearSession();
                return;
            }

            string path = Path.Combine(GetAccountFolder(), SessionFileName);
            var serializer = new DataContractJsonSerializer(typeof(JalnotiaStoredSession));

            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, session);
                byte[] plain = stream.ToArray();
                // CurrentUser scope means only the same Windows user account can decrypt the file
                // later.
                byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(path, encrypted);
            }
        }

        /// <summary>
        /// Returns null when no session file exists. Any decrypt or parse failure, such as another
        /// user's file or corrupted bytes, deletes the file and also returns null, so a bad file is
        /// not retried on every start.
        /// </summary>
        public static JalnotiaStoredSession LoadSession()
        {
            string path = Path.Combine(GetAccountFolder(), SessionFileName);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                byte[] encrypted = File.ReadAllBytes(path);
                byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                var serializer = new DataContractJsonSerializer(typeof(JalnotiaStoredSession));

                using (var stream = new MemoryStream(plain))
                {
                    return serializer.ReadObject(stream) as JalnotiaStoredSession;
                }
            }
            catch
            {
                ClearSession();
                return null;
            }
        }

        /// <summary>
        /// Swallows every error, because it runs from failure paths such as the catch in
        /// LoadSession, where a second exception would mask the first.
        /// </summary>
        public static void ClearSession()
        {
            try
            {
                string path = Path.Combine(GetAccountFolder(), SessionFileName);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The URLs are rebuilt from ProjectUrl on every read, so the three endpoint properties always
    /// share the same host.
    /// </summary>
    internal static class JalnotiaBackendConfig
    {
        public const string DefaultProjectUrl = "https://backend-project.example";

        /// <summary>
        /// The environment variable JALNOTIA_BACKEND_URL points the add-in at another server (a
        /// local one for tests); otherwise the default.
        /// </summary>
        public static string ProjectUrl
        {
            get
            {
                var configured = Environment.GetEnvironmentVariable("JALNOTIA_BACKEND_URL");
                // The variable is read on each access. Trimming removes surrounding spaces and all
                // trailing slashes, so a value "X/" gives AuthBaseUrl "X/auth/v1", not
                // "X//auth/v1".
                return string.IsNullOrWhiteSpace(configured) ? DefaultProjectUrl : configured.Trim().TrimEnd('/');
            }
        }
        /// <summary>
        /// Sent as the "apikey" header on every request made by JalnotiaApiClient.
        /// </summary>
        public const string PublishableKey = "YOUR_PUBLISHABLE_KEY";

        public static string AuthBaseUrl
        {
            get { return ProjectUrl + "/auth/v1"; }
        }

        public static string AccountApiUrl
        {
            get { return ProjectUrl + "/functions/v1/jalnotia-account-api"; }
        }

        public static string SyncApiUrl
        {
            get { return ProjectUrl + "/functions/v1/jalnotia-sync-api"; }
        }
    }

    /// <summary>
    /// The window's state lives in _current, the last snapshot from JalnotiaAccountService. Each
    /// handler disables the buttons, runs one service call, shows its message and, on success,
    /// calls RefreshAccountAsync, which is the only place that chooses the visible panel and
    /// buttons.
    /// </summary>
    internal sealed class JalnotiaAccountWindow : Window
    {
        private readonly string _revitVersion;
        private TextBlock _statusText;
        private TextBox _emailTextBox;
        private PasswordBox _passwordBox;
        private TextBox _displayNameTextBox;
        private Button _signInButton;
        private Button _createAccountButton;
        private TextBlock _signedInUserText;
        private TextBlock _accountDetailsText;
        private StackPanel _trialPanel;
        private TextBox _organizationNameTextBox;
        private Button _startTrialButton;
        private Button _activateDeviceButton;
        private Button _deactivateDeviceButton;
        private Button _refreshButton;
        private Button _signOutButton;
        private StackPanel _signedOutPanel;
        private StackPanel _signedInPanel;
        /// <summary>
        /// Null before the first refresh and after sign-out; ActivateDeviceAsync and
        /// DeactivateDeviceAsync do nothing while it is null.
        /// </summary>
        private JalnotiaAccountSnapshot _current;

        public JalnotiaAccountWindow(string revitVersion)
        {
            // Null becomes an empty string so the service calls and the details text never receive
            // null for the version.
            _revitVersion = revitVersion ?? string.Empty;
            Title = "JALNOTIA - Account & License";
            Width = 590;
            Height = 700;
            MinWidth = 590;
            MinHeight = 700;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // BuildUi must run before the Loaded handler is attached, because RefreshAccountAsync
            // writes to the controls that BuildUi creates.
            BuildUi();
            // Both panels start collapsed, so until this first refresh finishes only the title and
            // "Loading account..." are visible.
            Loaded += async (a, b) => await RefreshAccountAsync();
        }

        private void BuildUi()
        {
            var root = new Grid { Margin = new Thickness(24) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Title and status rows take their natural height; the third row takes the remaining
            // space and holds both panels.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var title = new TextBlock
            {
                Text = "Opening Management Suite",
                FontSize = 24,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            root.Children.Add(title);

            _statusText = new TextBlock
            {
                Text = "Loading account...",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 18)
            };
            Grid.SetRow(_statusText, 1);
            root.Children.Add(_statusText);

            var content = new Grid();
            Grid.SetRow(content, 2);
            root.Children.Add(content);

            _signedOutPanel = BuildSignedOutPanel();
            _signedInPanel = BuildSignedInPanel();

            // Both panels sit in the same grid cell on top of each other. ShowSignedOut and
            // ShowSignedIn keep exactly one of them visible.
            content.Children.Add(_signedOutPanel);
            content.Children.Add(_signedInPanel);

            Content = root;
        }

        /// <summary>
        /// The email and password fields are shared by Sign In and Create Account, so Create
        /// Account reads whatever was typed for sign-in.
        /// </summary>
        private StackPanel BuildSignedOutPanel()
        {
            var panel = new StackPanel { Visibility = Visibility.Collapsed };

            panel.Children.Add(CreateSectionHeader("Sign in to JALNOTIA"));

            panel.Children.Add(CreateLabel("Email"));
            _emailTextBox = new TextBox { Margin = new Thickness(0, 4, 0, 12), Height = 30 };
            panel.Children.Add(_emailTextBox);

            panel.Children.Add(CreateLabel("Password"));
            _passwordBox = new PasswordBox { Margin = new Thickness(0, 4, 0, 12), Height = 30 };
            panel.Children.Add(_passwordBox);

            _signInButton = new Button
            {
                Content = "Sign In",
                Height = 34,
                Margin = new Thickness(0, 0, 0, 22)
            };
            _signInButton.Click += async (a, b) => await SignInAsync();
            panel.Children.Add(_signInButton);

            panel.Children.Add(CreateSectionHeader("Create a new JALNOTIA account"));

            panel.Children.Add(CreateLabel("Display name"));
            _displayNameTextBox = new TextBox { Margin = new Thickness(0, 4, 0, 12), Height = 30 };
            panel.Children.Add(_displayNameTextBox);

            var hint = new TextBlock
            {
                Text = "Create Account uses the email and password entered above. You may need to confirm your email before signing in.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(hint);

            _createAccountButton = new Button
            {
                Content = "Create Account",
                Height = 34
            };
            _createAccountButton.Click += async (a, b) => await CreateAccountAsync();
            panel.Children.Add(_createAccountButton);

            return panel;
        }

        /// <summary>
        /// Also holds the trial, activate and deactivate controls. RefreshAccountAsync shows or
        /// hides each of them from the current snapshot.
        /// </summary>
        private StackPanel BuildSignedInPanel()
        {
            var panel = new StackPanel { Visibility = Visibility.Collapsed };

            // The header text is replaced with the user's name and email on each refresh.
            _signedInUserText = CreateSectionHeader("JALNOTIA Account");
            panel.Children.Add(_signedInUserText);

            var detailsBorder = new Border
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 6, 0, 18)
            };

            _accountDetailsText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            detailsBorder.Child = _accountDetailsText;
            panel.Children.Add(detailsBorder);

            _trialPanel = new StackPanel();
            _trialPanel.Children.Add(CreateSectionHeader("Start JALNOTIA Trial"));
            _trialPanel.Children.Add(CreateLabel("Company / organization name"));
            _organizationNameTextBox = new TextBox { Height = 30, Margin = new Thickness(0, 4, 0, 10) };
            _trialPanel.Children.Add(_organizationNameTextBox);
            _startTrialButton = new Button
            {
                Content = "Start 30-Day Trial",
                Height = 34,
                Margin = new Thickness(0, 0, 0, 18)
            };
            _startTrialButton.Click += async (a, b) => await StartTrialAsync();
            _trialPanel.Children.Add(_startTrialButton);
            panel.Children.Add(_trialPanel);

            _activateDeviceButton = new Button
            {
                Content = "Activate This Computer",
                Height = 34,
                Margin = new Thickness(0, 0, 0, 10)
            };
            _activateDeviceButton.Click += async (a, b) => await ActivateDeviceAsync();
            panel.Children.Add(_activateDeviceButton);

            _deactivateDeviceButton = new Button
            {
                Content = "Deactivate This Computer",
                Height = 34,
                Margin = new Thickness(0, 0, 0, 18)
            };
            _deactivateDeviceButton.Click += async (a, b) => await DeactivateDeviceAsync();
            panel.Children.Add(_deactivateDeviceButton);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            _refreshButton = new Button
            {
                Content = "Refresh",
                Width = 110,
                Height = 32,
                Margin = new Thickness(0, 0, 10, 0)
            };
            _refreshButton.Click += async (a, b) => await RefreshAccountAsync();
            buttons.Children.Add(_refreshButton);

            _signOutButton = new Button
            {
                Content = "Sign Out",
                Width = 110,
                Height = 32
            };
            // Runs synchronously without SetBusy. Clearing _current makes the device buttons
            // return early until the next successful refresh.
            _signOutButton.Click += (a, b) =>
            {
                JalnotiaAccountService.SignOut();
                _current = null;
                _statusText.Text = "Signed out.";
                ShowSignedOut();
            };
            buttons.Children.Add(_signOutButton);
            panel.Children.Add(buttons);

            return panel;
        }

        /// <summary>
        /// The finally block re-enables the buttons even if the service call throws.
        /// </summary>
        private async Task SignInAsync()
        {
            SetBusy(true);
            try
            {
                var result = await JalnotiaAccountService.SignInAsync(_emailTextBox.Text, _passwordBox.Password);
                _statusText.Text = result.Message;
                _statusText.Foreground = result.Success ? Brushes.SeaGreen : Brushes.Firebrick;
                if (result.Success)
                {
                    // The password is cleared only on success; after a failure it stays so the
                    // user can correct the email and try again.
                    _passwordBox.Password = string.Empty;
                    await RefreshAccountAsync();
                }
                else
                {
                    // On failure the message appears both in the red status line and in a dialog.
                    MessageBox.Show(result.Message, "JALNOTIA - Sign In", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The status color is set only in SignInAsync, so this message shows in whatever color was
        /// last applied.
        /// </summary>
        private async Task CreateAccountAsync()
        {
            SetBusy(true);
            try
            {
                var result = await JalnotiaAccountService.CreateAccountAsync(
                    _emailTextBox.Text,
                    _passwordBox.Password,
                    _displayNameTextBox.Text);
                _statusText.Text = result.Message;
                if (result.Success)
                {
                    await RefreshAccountAsync();
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task StartTrialAsync()
        {
            SetBusy(true);
            try
            {
                // The organization name is passed exactly as typed, with no trimming or empty
                // check here.
                var result = await JalnotiaAccountService.StartTrialAsync(_organizationNameTextBox.Text, _revitVersion);
                _statusText.Text = result.Message;
                if (result.Success)
                {
                    await RefreshAccountAsync();
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Needs the organization ID from the last snapshot; the button is shown only when that ID
        /// is present.
        /// </summary>
        private async Task ActivateDeviceAsync()
        {
            if (_current == null)
            {
                return;
            }

            SetBusy(true);
            try
            {
                var result = await JalnotiaAccountService.ActivateCurrentDeviceAsync(_current.OrganizationId, _revitVersion);
                _statusText.Text = result.Message;
                if (result.Success)
                {
                    await RefreshAccountAsync();
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Returns before the confirmation dialog when there is no snapshot or no device record ID,
        /// so the user is asked only when a call can actually be made.
        /// </summary>
        private async Task DeactivateDeviceAsync()
        {
            if (_current == null || string.IsNullOrWhiteSpace(_current.DeviceRecordId))
            {
                return;
            }

            var result = MessageBox.Show(
                "Deactivate JALNOTIA access on this computer?",
                "JALNOTIA - Deactivate Computer",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Any answer other than Yes cancels before the buttons are disabled or a request is
            // sent.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            SetBusy(true);
            try
            {
                var operation = await JalnotiaAccountService.DeactivateCurrentDeviceAsync(_current.DeviceRecordId);
                _statusText.Text = operation.Message;
                if (operation.Success)
                {
                    await RefreshAccountAsync();
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Runs on load, on Refresh, and after every successful action. It replaces _current and
        /// then sets panel and button visibility from the new snapshot alone.
        /// </summary>
        private async Task RefreshAccountAsync()
        {
            SetBusy(true);
            try
            {
                _current = await JalnotiaAccountService.GetCurrentAccountAsync(_revitVersion);
                if (_current == null || !_current.IsSignedIn)
                {
                    ShowSignedOut();
                    // A snapshot that exists but is not signed in shows its BackendState text; a
                    // null snapshot shows a sign-in prompt.
                    _statusText.Text = _current != null
                        ? _current.BackendState
                        : "Sign in to JALNOTIA.";
                    return;
                }

                ShowSignedIn();
                // Without a display name the header reads "Signed in: " and the email; with one it
                // reads "Signed in: " and the name, then the email in parentheses.
                _signedInUserText.Text = string.IsNullOrWhiteSpace(_current.DisplayName)
                    ? ("Signed in: " + _current.Email)
                    : ("Signed in: " + _current.DisplayName + " (" + _current.Email + ")");

                _accountDetailsText.Text = BuildDetails(_current);
                bool hasOrganization = !string.IsNullOrWhiteSpace(_current.OrganizationId);
                // The rules work as follows. With an OrganizationId and DeviceActivated false, the
                // trial panel is hidden, Activate is shown and Deactivate is hidden. Without an
                // organization the trial panel is shown and Activate is hidden. Deactivate depends
                // only on DeviceActivated.
                _trialPanel.Visibility = hasOrganization ? Visibility.Collapsed : Visibility.Visible;
                _activateDeviceButton.Visibility = hasOrganization && !_current.DeviceActivated
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                _deactivateDeviceButton.Visibility = _current.DeviceActivated
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                _statusText.Text = _current.BackendState;
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Builds the multi-line text for the details box. Blank text fields show "-", and the
        /// enabled or locked line comes from a live CanUseJalnotia check, not from a stored field.
        /// </summary>
        private static string BuildDetails(JalnotiaAccountSnapshot account)
        {
            // Stored times are converted to local time and formatted as day/month/year with a
            // 24-hour clock; a missing value shows "-".
            string licenseExpires = account.LicenseExpiresUtc.HasValue
                ? account.LicenseExpiresUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                : "-";
            DateTime? offlineUntil = JalnotiaLicenseGateService.GetOfflineAccessUntilUtc();
            string offlineText = offlineUntil.HasValue
                ? offlineUntil.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                : "-";
            string reason;
            // The reason from CanUseJalnotia is not shown; the stored LicenseReason is shown instead.
            bool allowed = JalnotiaLicenseService.CanUseJalnotia(account, out reason);
            // Blank lines ("\n\n") split the text into company, license and device groups.
            return
                "Company: " + EmptyAsDash(account.CompanyName) + "\n" +
                "Role: " + JalnotiaPermissionService.GetRoleText(account.Role) + "\n\n" +
                "License: " + EmptyAsDash(account.LicenseName) + "\n" +
                "Status: " + JalnotiaLicenseService.GetStateText(account.LicenseState) + "\n" +
                "Expires: " + licenseExpires + "\n" +
                "License check: " + EmptyAsDash(account.LicenseReason) + "\n" +
                "JALNOTIA tools: " + (allowed ? "ENABLED" : "LOCKED") + "\n" +
                "Offline access until: " + offlineText + "\n\n" +
                "Device ID: " + account.DeviceId + "\n" +
                "Device activated: " + (account.DeviceActivated ? "YES" : "NO") + "\n" +
                "Revit: " + account.RevitVersion;
        }

        /// <summary>
        /// Null, empty and whitespace-only values all become "-".
        /// </summary>
        private static string EmptyAsDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        private void ShowSignedOut()
        {
            _signedOutPanel.Visibility = Visibility.Visible;
            _signedInPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowSignedIn()
        {
            _signedOutPanel.Visibility = Visibility.Collapsed;
            _signedInPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// While a request runs, all seven action buttons are disabled, so a second click cannot
        /// start another call before the first returns. Each button is checked for null before use.
        /// </summary>
        private void SetBusy(bool busy)
        {
            if (_signInButton != null) _signInButton.IsEnabled = !busy;
            if (_createAccountButton != null) _createAccountButton.IsEnabled = !busy;
            if (_startTrialButton != null) _startTrialButton.IsEnabled = !busy;
            if (_activateDeviceButton != null) _activateDeviceButton.IsEnabled = !busy;
            if (_deactivateDeviceButton != null) _deactivateDeviceButton.IsEnabled = !busy;
            if (_refreshButton != null) _refreshButton.IsEnabled = !busy;
            if (_signOutButton != null) _signOutButton.IsEnabled = !busy;
        }

        /// <summary>
        /// Also used for the signed-in header, whose text RefreshAccountAsync later replaces.
        /// </summary>
        private static TextBlock CreateSectionHeader(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        private static TextBlock CreateLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold
            };
        }
    }
}
