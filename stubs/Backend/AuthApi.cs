// Stand-in of the JALNOTIA account/auth server (not part of the add-in): the sign-in service.
// /auth/v1/signup creates a user (no email confirmation: it signs the user in at once),
// /auth/v1/token?grant_type=password checks the password and /auth/v1/token?grant_type=refresh_token
// trades a refresh token for a new session (the old refresh token is spent). Errors carry
// "error_code" and "msg", the fields the add-in reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace JALNOTIA.Backend
{
    public sealed class AuthApi
    {
        private const int MinimumPasswordLength = 6;
        /// <summary>Lifetime of the access tokens issued (expires_in).</summary>
        private const int TokenLifetimeSeconds = 3600;

        private sealed class User
        {
            public string Id;
            public string Email;
            public string DisplayName;
            public byte[] Salt;
            public byte[] PasswordHash;
        }

        private sealed class Token
        {
            public string UserId;
            public DateTime ExpiresUtc;
        }

        private readonly Dictionary<string, User> usersByEmail = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, User> usersById = new Dictionary<string, User>(StringComparer.Ordinal);
        private readonly Dictionary<string, Token> accessTokens = new Dictionary<string, Token>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>(StringComparer.Ordinal);

        internal AuthApi(BackendServer server)
        {
            server.Route("/auth/v1/signup", SignUp);
            server.Route("/auth/v1/token", Grant);
        }


        /// <summary>The user id an unexpired access token was issued to, else null.</summary>
        internal string UserIdOf(string accessToken)
        {
            Token token;
            return accessToken != null && accessTokens.TryGetValue(accessToken, out token) && token.ExpiresUtc > DateTime.UtcNow
                ? token.UserId
                : null;
        }

        internal string UserIdOfEmail(string email)
        {
            User user;
            return usersByEmail.TryGetValue(email ?? string.Empty, out user) ? user.Id : null;
        }

        internal string EmailOf(string userId) { return usersById[userId].Email; }

        internal string DisplayNameOf(string userId) { return usersById[userId].DisplayName; }

        private BackendReply SignUp(BackendRequest request)
        {
            string email = request.Text("email") ?? string.Empty;
            string password = Password(request);
            int at = email.IndexOf('@');
            if (at <= 0 || at == email.Length - 1 || email.IndexOf(' ') >= 0)
                return Error(400, "validation_failed", "Unable to validate email address: invalid format");
            if (password.Length < MinimumPasswordLength)
                return Error(422, "weak_password", "Password should be at least " + MinimumPasswordLength + " characters.");
            if (usersByEmail.ContainsKey(email))
                return Error(422, "user_already_exists", "User already registered");

            object data;
            request.Body.TryGetValue("data", out data);
            object displayName = null;
            (data as Dictionary<string, object>)?.TryGetValue("display_name", out displayName);

            var user = new User
            {
                Id = Guid.NewGuid().ToString(),
                Email = email.ToLowerInvariant(),
                DisplayName = displayName as string ?? string.Empty,
                Salt = Guid.NewGuid().ToByteArray()
            };
            user.PasswordHash = Hash(user.Salt, password);
            usersByEmail.Add(user.Email, user);
            usersById.Add(user.Id, user);
            return Session(user);
        }

        private BackendReply Grant(BackendRequest request)
        {
            string grant = request.Query["grant_type"];
            if (grant == "password")
            {
                User user;
                string password = Password(request);
                if (!usersByEmail.TryGetValue(request.Text("email") ?? string.Empty, out user) ||
                    !user.PasswordHash.SequenceEqual(Hash(user.Salt, password)))
                    return Error(400, "invalid_credentials", "Invalid login credentials");
                return Session(user);
            }

            if (grant == "refresh_token")
            {
                string userId;
                string refresh = request.Text("refresh_token") ?? string.Empty;
                if (!refreshTokens.TryGetValue(refresh, out userId))
                    return Error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                refreshTokens.Remove(refresh);
                return Session(usersById[userId]);
            }

            return Error(400, "unsupported_grant_type", "Unsupported grant type: " + (grant ?? "(none)"));
        }

        /// <summary>The password as typed (not trimmed).</summary>
        private static string Password(BackendRequest request)
        {
            object value;
            return request.Body.TryGetValue("password", out value) ? value as string ?? string.Empty : string.Empty;
        }

        private BackendReply Session(User user)
        {
            string access = NewToken();
            string refresh = NewToken();
            accessTokens[access] = new Token { UserId = user.Id, ExpiresUtc = DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds) };
            refreshTokens[refresh] = user.Id;
            return BackendServer.Reply(200,
                "access_token", access,
                "token_type", "bearer",
                "expires_in", TokenLifetimeSeconds,
                "refresh_token", refresh,
                "user", new Dictionary<string, object> { { "id", user.Id }, { "email", user.Email } });
        }

        private static BackendReply Error(int status, string code, string message)
        {
            return BackendServer.Reply(status, "error_code", code, "msg", message);
        }

        private static string NewToken()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] Hash(byte[] salt, string password)
        {
            using (var sha = SHA256.Create())
            {
                var input = new List<byte>(salt);
                input.AddRange(Encoding.UTF8.GetBytes(password));
                return sha.ComputeHash(input.ToArray());
            }
        }
    }
}
