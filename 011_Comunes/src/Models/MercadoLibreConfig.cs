using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// Aplicación de Mercado Libre con la que Sabio habla con los usuarios que conectan su cuenta.
    /// Vacíos, se usan el Id y el Secreto de la aplicación de Sabio (<c>client_id</c> y
    /// <c>client_secret</c>), que vienen en la API.
    /// </summary>
    public class MercadoLibreConfig
    {
        /// <summary>
        /// Empty falls back to the application id built into the API.
        /// </summary>
        [DisplayAttribute(Name = "Id de la aplicación")]
        [Description("Id de la aplicación en el portal de developers de Mercado Libre (client_id). Vacío = el de Sabio, que viene en la API: no hace falta cargarlo.")]
        public string AppId { get; set; } = string.Empty;

        /// <summary>
        /// Used both to exchange the grant and to refresh it; empty uses the built-in secret.
        /// </summary>
        [DisplayAttribute(Name = "Secreto de la aplicación")]
        [Description("(sensible) Client secret de la aplicación en Mercado Libre. Canjea el permiso al conectar una cuenta y lo renueva. Vacío = el de Sabio, que viene en la API: no hace falta cargarlo.")]
        public string ClientSecret { get; set; } = string.Empty;

        /// <summary>
        /// Empty uses the default central; only changed to test against a tunnel.
        /// </summary>
        [DisplayAttribute(Name = "Central")]
        [Description("Dirección de la central de Sabio que recibe la vuelta del permiso y los avisos de Mercado Libre. Vacío = la de Sabio. Sólo se cambia para probar con una aplicación de prueba que apunta a un túnel.")]
        public string UrlCentral { get; set; } = string.Empty;
    }
}
