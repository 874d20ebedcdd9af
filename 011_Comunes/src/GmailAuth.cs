/*
 * Obtains a Gmail OAuth credential with the send and email scopes and stores it in the credential
 * field. It persists the token through IAuthManager, passing 1 to both ObtenerToken and
 * GuardarToken. GetAccessTokenAsync runs the browser consent flow when no token JSON is saved;
 * otherwise it rebuilds the credential from the saved JSON and refreshes it when stale. It then
 * asks the userinfo endpoint for the account address and saves it. GetAuthenticatedUserEmailAsync
 * works only after credential has been set.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Comunes.Interfaces;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Gmail.v1;
using Google.Apis.Oauth2.v2;
using Google.Apis.Oauth2.v2.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Newtonsoft.Json;

namespace Comunes
{
    public class GmailAuth
    {
        private readonly IAuthManager _authManager;
        private UserCredential? credential;
        private readonly string clientId;
        private readonly string clientSecret;
        /// <summary>
        /// Created once and never replaced, so after CancelAuthentication this token stays
        /// cancelled for the life of the instance.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;

        public GmailAuth(IAuthManager authManager, string clientId, string clientSecret)
        {
            _authManager = authManager;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            cancellationTokenSource = new CancellationTokenSource();
        }

        public async Task GetAccessTokenAsync()
        {
            try
            {
                var credentialsPath = Path.Combine(FuncionesComunes.LOCAL_PATH, "google-credentials.json");
                if (File.Exists(credentialsPath))
                {
                    File.Delete(credentialsPath);
                }

                MailUtils.TokenData tokenInfo = _authManager.ObtenerToken(1);

                //si es la primera vez se realiza la autenticacion e inmediatamente se guarda el token
                if (string.IsNullOrEmpty(tokenInfo.AccessInfo))
                {
                    // AuthorizeAsync opens the browser consent page and waits for the user. The
                    // true argument makes FileDataStore use LOCAL_PATH as a full folder path for
                    // the library's own copy of the token, stored under the key "user".
                    credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    new ClientSecrets
                    {
                        ClientId = clientId,
                        ClientSecret = clientSecret
                    },
                    new[] { GmailService.Scope.GmailSend, "email" },
                    "user",
                    cancellationTokenSource.Token,
                    new FileDataStore(FuncionesComunes.LOCAL_PATH, true)
               );

                    // AccessInfo holds the whole TokenResponse as JSON, which the else branch
                    // deserializes on later runs. ExpiresInSeconds.Value throws when the lifetime
                    // is missing, and that error lands in the generic catch.
                    tokenInfo = new MailUtils.TokenData()
                    {
                        AccessInfo = JsonConvert.SerializeObject(credential.Token),
                        AccessToken = credential.Token.AccessToken,
                        RefreshToken = credential.Token.RefreshToken,
                        TokenType = credential.Token.TokenType,
                        Issued = credential.Token.Issued,
                        ExpiresInSeconds = credential.Token.ExpiresInSeconds.Value
                    };

                    _authManager.GuardarToken(tokenInfo, 1);

                }

                //si ya esta guardado el access info se deserializa y es procesado para no pedir crendenciales
                else
                {
                    var authorizationFlow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
                    {
                        ClientSecrets = new ClientSecrets
                        {
                            ClientId = clientId,
                            ClientSecret = clientSecret
                        },
                        Scopes = new[] { GmailService.Scope.GmailSend, "email" },
                        DataStore = new FileDataStore(FuncionesComunes.LOCAL_PATH ?? "", true)
                    });


                    // Rebuilds the credential from the saved JSON with no browser step; the flow
                    // supplies the client secrets that a refresh needs.
                    credential = new UserCredential(authorizationFlow, "user", JsonConvert.DeserializeObject<Google.Apis.Auth.OAuth2.Responses.TokenResponse>(tokenInfo.AccessInfo));

                    //verifica el estado de caducidad
                    if (credential.Token.IsStale)
                    {
                        // The refresh uses the stored refresh token. The new values are copied
                        // into tokenInfo and saved again with argument 1.
                        await credential.RefreshTokenAsync(cancellationTokenSource.Token);

                        tokenInfo.AccessToken = credential.Token.AccessToken;
                        tokenInfo.RefreshToken = credential.Token.RefreshToken;
                        tokenInfo.ExpiresInSeconds = credential.Token.ExpiresInSeconds.Value;
                        tokenInfo.Issued = credential.Token.Issued;

                        _authManager.GuardarToken(tokenInfo, 1);
                    }
                }

                // Both branches reach this point with credential set, which
                // GetAuthenticatedUserEmailAsync requires.
                var email = await GetAuthenticatedUserEmailAsync();
                if (email != null)
                {
                    _authManager.GuardarDireccionCorreo(email);
                }

            }
            catch (TaskCanceledException)
            {
                // TaskCanceledException gets a fixed message. Every other error is rethrown with
                // only its Message, so its type and stack are lost.
                throw new Exception("Se canceló la autenticacion");
            }
            catch (Exception ex)
            {
                throw new Exception("Error getting credentials GMAIL:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Calls the OAuth2 userinfo endpoint with the current credential; the address is available
        /// because the email scope was requested. Errors, including a missing credential, are
        /// rethrown with only their message.
        /// </summary>
        public async Task<string> GetAuthenticatedUserEmailAsync()
        {
            try
            {
                if (credential == null)
                    throw new Exception("Credenciales no establecidas.");

                var gmailService = new Oauth2Service(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "QuavoTia",
                });

                var userInfo = await gmailService.Userinfo.Get().ExecuteAsync();

                return userInfo.Email;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Cancels the token passed to AuthorizeAsync and RefreshTokenAsync.
        /// </summary>
        public void CancelAuthentication()
        {
            cancellationTokenSource.Cancel();
        }
    }
}
