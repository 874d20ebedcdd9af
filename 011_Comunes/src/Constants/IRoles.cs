namespace Comunes.Constants
{
    /// <summary>
    /// Role names the JWT carries, as the endpoints name them in [Authorize(Roles = ...)]
    /// (the other endpoints write "Interno" literally).
    /// </summary>
    public interface IRoles
    {
        public const string Interno = "Interno";
    }
}
