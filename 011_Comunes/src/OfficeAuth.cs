/*
 * Signs a user in to Microsoft 365 through MSAL as a public client and persists the token cache
 * through IAuthManager, passing 2. GetAccessTokenAsync restores the saved base64 cache and tries a
 * silent token for the first cached account. It falls back to the system browser when there is no
 * account or MSAL requires interaction. It then serializes the cache with SerializeCacheAsync and
 * saves it with the token and the account name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes.Interfaces;
using Microsoft.Identity.Client;

namespace Comunes
{
    public class OfficeAuth
    {
        private readonly IAuthManager _authManager;
        private readonly string clientId;
        private readonly string[] scopes;
        private readonly string authority;
        /// <summary>
        /// Not readonly, because the cancellation catch replaces it with a fresh source.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public OfficeAuth(IAuthManager authManager, string clientId, string[] scopes, string authority)
        {
            _authManager = authManager;
            this.clientId = clientId;
            this.scopes = scopes;
            this.authority = authority;

            cancellationTokenSource = new CancellationTokenSource();
        }

        public async Task GetAccessTokenAsync()
        {
            try
            {
                cancellationTokenSource.Token.ThrowIfCancellationRequested();

                // The localhost redirect serves the system-browser sign-in. The true argument asks
                // MSAL to validate the authority.
                var app = PublicClientApplicationBuilder
                     .Create(clientId)
                     .WithRedirectUri("http://localhost")
                     .WithAuthority(authority, true)
                     .Build();

                MailUtils.TokenData authInfo;
                authInfo = _authManager.ObtenerToken(2);
                if (!string.IsNullOrEmpty(authInfo.AccessInfo))
                {
                    // MSAL calls this handler before every cache access, and it replaces the
                    // in-memory cache with the saved blob. A blob that fails to decode is ignored;
                    // with no accounts loaded, the interactive branch runs.
                    app.UserTokenCache.SetBeforeAccessAsync(async args =>
                    {
                        try
                        {
                            byte[]? data = Convert.FromBase64String(authInfo.AccessInfo);
                            if (data != null && data.Length > 0)
                            {
                                args.TokenCache.DeserializeMsalV3(data, false);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });
                }

                var accounts = await app.GetAccountsAsync();

                AuthenticationResult result;

                // Silent acquisition uses the first cached account. MsalUiRequiredException,
                // raised for example when the refresh token has expired, sends the user to the
                // browser instead.
                if (accounts.Any())
                {

                    cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    try
                    {
                        result = await app.AcquireTokenSilent(scopes, accounts.FirstOrDefault())
                     .ExecuteAsync();
                    }
                    catch (MsalUiRequiredException)
                    {

                        result = await app.AcquireTokenInteractive(scopes)
                        .WithUseEmbeddedWebView(false)
                        .WithSystemWebViewOptions(GetSystemWebViewOptions())
                        .ExecuteAsync(cancellationTokenSource.Token);
                    }
                }
                else
                {
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    result = await app.AcquireTokenInteractive(scopes)
                        .WithUseEmbeddedWebView(false)
                        .WithSystemWebViewOptions(GetSystemWebViewOptions())
                        .ExecuteAsync(cancellationTokenSource.Token);
                }

                //set cache

                var serializedCacheB64 = Convert.ToBase64String(await SerializeCacheAsync(app));

                // The limit applies to the base64 text: 20 * 1024 = 20480 characters, about 15360
                // raw bytes. For example, a 16000-byte cache encodes to 21336 characters and is
                // rejected before anything is saved.
                if (serializedCacheB64.Length > 20 * 1024)
                {
                    throw new Exception(string.Format("AccessInfo excede el límite de 20KB en SQLite. Tamaño actual: {0} bytes. ", serializedCacheB64.Length) + "Reducre los scopes solicitados o desabilita la opción de cache");
                }

                // ExpiresInSeconds is the remaining lifetime measured from now and truncated by
                // the cast. For example, 3599.8 seconds left stores 3599.
                MailUtils.TokenData tokenInfo = new MailUtils.TokenData()
                {
                    AccessInfo = serializedCacheB64,
                    AccessToken = result.AccessToken,
                    TokenType = result.TokenType,
                    Issued = DateTime.Now,
                    ExpiresInSeconds = (long)(result.ExpiresOn - DateTime.Now).TotalSeconds
                };

                _authManager.GuardarToken(tokenInfo, 2);

                // The account's sign-in name is saved as the mail address.
                var email = result.Account.Username;

                if (email != null)
                {
                    _authManager.GuardarDireccionCorreo(email);
                }

            }
            catch (OperationCanceledException)
            {
                // A cancelled source stays cancelled, so it is replaced here and the next call can
                // start again. TaskCanceledException derives from OperationCanceledException and
                // is caught here too.
                cancellationTokenSource = new CancellationTokenSource();
                throw new Exception("Se canceló la autenticacion");
            }
            catch (MsalException ex)
            {
                // MSAL errors and all other errors get the same prefix, and only their message is
                // kept.
                throw new Exception("Error getting credentials OFFICE365: " + ex.Message);
            }
            catch (Exception ex)
            {
                throw new Exception("Error getting credentials OFFICE365: " + ex.Message);
            }
        }

        // Método para configurar SystemWebViewOptions
        static SystemWebViewOptions GetSystemWebViewOptions()
        {
            // Pages the system browser shows after the redirect, one for success and one for
            // failure.
            return new SystemWebViewOptions
            {
                HtmlMessageSuccess = "<html><body><h1>Authentication Successful</h1></body></html>",
                HtmlMessageError = "<html><body><h1>Authentication Failed</h1></body></html>"
            };
        }

        /// <summary>
        /// Registers an after-access handler that captures the serialized cache, then reads the
        /// cache through GetAccountsAsync so the handler runs. If the handler never runs, an empty
        /// array is returned and AccessInfo is saved as an empty string.
        /// </summary>
        private async Task<byte[]> SerializeCacheAsync(IPublicClientApplication app)
        {
            byte[] serializedBytes = null;

            app.UserTokenCache.SetAfterAccess(args =>
            {
                serializedBytes = args.TokenCache.SerializeMsalV3();
            });

            var accounts = await app.GetAccountsAsync();
            app.AcquireTokenSilent(scopes, accounts.First());

            return serializedBytes ?? Array.Empty<byte>();
        }

        // Method to cancel the authentication process
        public void CancelAuthentication()
        {
            // Cancels the current source, which the ThrowIfCancellationRequested checks and the
            // interactive ExecuteAsync calls observe.
            cancellationTokenSource.Cancel();
        }
    }
}
