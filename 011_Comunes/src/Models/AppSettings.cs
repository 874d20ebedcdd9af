/*
 * Root settings object whose defaults allow any host and use a default PathBaseConfiguration and
 * Settings section. Each Description attribute holds Spanish help text.
 */
using System.ComponentModel;

namespace Comunes.Models
{
    public class AppSettings
    {
        [Description("Hosts permitidos para el header Host. Usar '*' para aceptar cualquier host.")]
        public string AllowedHosts { get; set; } = "*";

        [Description("PathBase para proxy inverso (Swagger + routing). Vacío en local, '/api' en producción detrás de Caddy.")]
        public PathBaseConfiguration PathBaseConfiguration { get; set; } = new PathBaseConfiguration();

        [Description("Configuración principal de la API bajo la sección Settings.")]
        public Settings Settings { get; set; } = new Settings();
    }
}
