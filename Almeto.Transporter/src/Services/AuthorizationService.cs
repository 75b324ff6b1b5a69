/*
 * Runs a two-step email code login. SendAuthorizationCodeAsync asks the OAuth2 client to email a
 * code and keeps the returned authorization. AuthorizeAsync then combines that authorization's id
 * with the code the user entered to obtain a refresh token, so the two calls must happen in that
 * order on the same instance.
 */
using System;
using System.Threading.Tasks;

using Almeto.Cloud.Security;

using Carbon.Data.Sequences;

namespace Almeto.Transporter.Services
{
    public sealed class AuthorizationService
    {
        private readonly OAuth2Client oauth;
        private readonly Uid          clientId;
        /// <summary>
        /// Set by SendAuthorizationCodeAsync and required by AuthorizeAsync; a later send replaces
        /// it.
        /// </summary>
        private AuthorizeResult       authorization;

        public AuthorizationService(Uid clientId, string userAgent = "Transporter/0.3.0")
        {
            this.clientId = clientId;
            oauth         = new OAuth2Client(clientId, "cloud.example", userAgent);
        }

        public Uid ClientId => clientId;

        public async Task<Uid> SendAuthorizationCodeAsync(string email)
        {
            authorization = await oauth.SendAuthorizationCodeAsync(email);

            return authorization.Id;
        }

        public async Task<ICredential> AuthorizeAsync(string code)
        {
            if (code == null)
            {
                throw new ArgumentNullException("code");
            }

            if (authorization == null)
            {
                throw new Exception("A code must be sent before authorization");
            }

            // The grant is sent as "<authorization id>.<code>"; only the refresh token from the
            // result is kept and wrapped as the credential.
            var result = await oauth.GetAccessTokenFromAuthorizationCodeAsync($"{authorization.Id}.{code}");

            return new RefreshToken(result.RefreshToken);
        }
    }
}
