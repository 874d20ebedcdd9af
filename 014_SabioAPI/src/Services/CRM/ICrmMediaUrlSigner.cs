/*
 * Signs relative media URLs for an alias. It also gets an alias back from an HttpContext, either
 * directly or through a signature, using the bool-plus-out Try pattern.
 */
namespace SabioAPI.Services.CRM
{
    public interface ICrmMediaUrlSigner
    {
        string Firmar(string relativeUrl, string alias);

        bool TryResolverAlias(HttpContext context, out string alias);

        bool TryResolverFirma(HttpContext context, out string alias);
    }
}
