/*
 * Obtains Microsoft Graph access tokens through MSAL and writes each result, with the serialized
 * token cache, into a shared Office365Credentials object. RefreshTokenSilentlyAsync loads the
 * stored cache bytes from the credentials, restores them into a new client's cache and tries a
 * silent acquisition. It falls back to the interactive AuthenticateAsync when asked to, or when
 * MSAL demands user interaction. The serializedTokenCache field carries the cache between the
 * cache callbacks and these methods, so each callback must be registered before the token call it
 * should observe.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Finkit.ManicTime.Shared.Logging;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials credentials;
        /// <summary>
        /// Cache bytes read by BeforeTokenCacheAccess and replaced by AfterTokenCacheAccess;
        /// whatever it holds when a token call finishes is what gets saved into the credentials.
        /// </summary>
        private byte[] serializedTokenCache;
        const string TokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.credentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            AuthenticationResult authResult;
            var clientApp = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.RedirectUri)
                .Build();

            // Registered before the interactive call so that a changed cache is serialized into
            // the field before SetGlobalCredentials reads it; no before-access hook is set, so
            // this client starts from an empty cache.
            clientApp.UserTokenCache.SetAfterAccess(AfterTokenCacheAccess);
            authResult = await clientApp.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);

            this.credentials.SetGlobalCredentials(authResult, this.serializedTokenCache, TokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // Loaded first because BeforeTokenCacheAccess restores the client cache from this
                // field, and an unchanged cache is saved back as these same bytes.
                this.serializedTokenCache = credentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    
                    return;
                }

                IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder
                    .Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.RedirectUri)
                    .Build();
                
                // Must be registered before GetAccountsAsync so the stored tokens are in the cache
                // when accounts are listed; with no stored bytes nothing is restored and the list
                // comes back empty.
                publicClientApplication.UserTokenCache.SetBeforeAccess(BeforeTokenCacheAccess);
                var foundAccounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);

                publicClientApplication.UserTokenCache.SetAfterAccess(AfterTokenCacheAccess);

                // Only the first cached account is tried for the silent call; any further accounts
                // are ignored.
                AuthenticationResult authenticationResult = await publicClientApplication.AcquireTokenSilent(AuthenticationConstants.GraphScopes, foundAccounts.FirstOrDefault()).ExecuteAsync();
                
                this.credentials.SetGlobalCredentials(authenticationResult, this.serializedTokenCache, TokenCacheFormat);

                publicClientApplication = null;
            }
            catch (Exception exception)
            {
                // This exception means the silent path cannot succeed without the user, so the
                // interactive sign-in replaces it; any other error is logged and rethrown to the
                // caller.
                if (exception is MsalUiRequiredException)
                {
                    await this.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteError(exception);
                    throw;
                }
            }
        }
        
        void BeforeTokenCacheAccess(TokenCacheNotificationArgs a)
        {
            if (this.serializedTokenCache != null)
            {
                try
                {
                    // The true argument clears whatever the client cache held before the stored
                    // bytes are loaded.
                    a.TokenCache.DeserializeMsalV3(this.serializedTokenCache, true);
                }
                catch (Exception msalEx)
                {
                    ApplicationLog.WriteError(msalEx);

                    // If the bytes are not MSAL v3 data they are tried as ADAL v3 data; if both
                    // attempts fail, the errors are only logged and the cache stays without the
                    // stored tokens.
                    try
                    {
                        a.TokenCache.DeserializeAdalV3(this.serializedTokenCache);
                    }
                    catch (Exception adalEx)
                    {
                        ApplicationLog.WriteError(adalEx);
                    }
                }
            }
        }
        
        void AfterTokenCacheAccess(TokenCacheNotificationArgs a)
        {
            // When a token call leaves the cache unchanged, the field keeps its earlier bytes
            // instead of being reserialized.
            if (!a.HasStateChanged) return;

            this.serializedTokenCache = a.TokenCache.SerializeMsalV3();
        }
    }
}
