using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SabioAPI.Extensions
{
    /// <summary>
    /// Lo que no puede mandar cabeceras (un EventSource, una imagen o un archivo pedido por enlace) lleva
    /// el token de la sesión en la cadena de consulta (<c>?token=</c>). Se lo pasa a la cabecera
    /// Authorization para que lo lea la autenticación JWT. Va antes de UseAuthentication.
    /// </summary>
    public static class QueryStringTokenMiddlewareExtensions
    {
        public const string Parametro = "token";

        public static IApplicationBuilder UseQueryStringToken(this IApplicationBuilder app)
        {
            return app.Use(async (context, next) =>
            {
                // Una cabecera Authorization que ya viene manda sobre la de la consulta.
                if (string.IsNullOrEmpty(context.Request.Headers.Authorization))
                {
                    string? token = context.Request.Query[Parametro];
                    if (!string.IsNullOrWhiteSpace(token))
                        context.Request.Headers.Authorization = "Bearer " + token.Trim();
                }

                await next();
            });
        }
    }
}
