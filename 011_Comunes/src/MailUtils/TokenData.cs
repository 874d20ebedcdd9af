/*
 * Holds one access token with its refresh token and lifetime; the expiry moment is worked out from
 * the issue time on each read, never stored.
 */
using System;

namespace Comunes.MailUtils
{
    public class TokenData
    {
        public string TokenType { get; set; } = "Bearer";
        public string AccessInfo { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime Issued { get; set; }
        public Int64 ExpiresInSeconds { get; set; }
        public DateTime ExpirationDate
        {
            get
            {
                // The result is recomputed on each read, so if Issued is 10:00:00 and
                // ExpiresInSeconds is 3600, the result is 11:00:00.
                return Issued.AddSeconds(ExpiresInSeconds);
            }
        }
    }
}
