namespace Comunes.Constants
{
    /// <summary>
    /// Authentication scheme of the API's JWT bearer tokens, as the endpoints name it in
    /// [Authorize(AuthenticationSchemes = ...)] (the other endpoints write "Bearer" literally).
    /// </summary>
    public static class JwtAuthenticationDefaults
    {
        public const string Scheme = "Bearer";
    }
}
