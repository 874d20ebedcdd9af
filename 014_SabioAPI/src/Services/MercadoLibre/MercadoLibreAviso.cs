using System;
using System.Collections.Concurrent;
using System.Linq;

namespace SabioAPI.Services.MercadoLibre
{
    /// <summary>
    /// Un aviso que llegó de Mercado Libre y todavía no se atendió.
    /// </summary>
    public sealed class MercadoLibreAviso
    {
        /// <summary>
        /// Takes the last path segment without the query or a trailing slash, so
        /// "/items/MLA123?x=1" gives "MLA123".
        /// </summary>
        public string Id         => Recurso.Split('?')[0].TrimEnd('/').Split('/').LastOrDefault() ?? Recurso;
        public string Tema       { get; set; } = string.Empty;
        public string Recurso    { get; set; } = string.Empty;
        public long   Vendedor   { get; set; }
        public int    Intentos   { get; set; }
        public DateTime Llego    { get; set; }
    }
}
