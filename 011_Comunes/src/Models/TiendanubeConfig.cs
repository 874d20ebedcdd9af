/*
 * Settings for the Tiendanube app connection: an app id and secret that fall back to built-in
 * values when empty, the relay server that can forward store notifications, and a flag that forces
 * notifications through that relay. With the flag off, the route is chosen automatically: when
 * notifications are registered, the relay tests whether it can reach this server.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// Tiendanube: aplicación con la que Sabio se conecta a las tiendas. Los avisos de las tiendas
    /// llegan directo a este servidor o por la central.
    /// </summary>
    public class TiendanubeConfig
    {
        /// <summary>
        /// Useful when this server has a public address that Tiendanube still cannot rely on
        /// reaching.
        /// </summary>
        [DisplayAttribute(Name = "Avisos siempre por la central")]
        [Description("Recibir siempre los avisos de las tiendas por la central, aunque este servidor tenga dirección pública. Apagado se decide solo: al anotar los avisos, la central prueba si llega a este servidor.")]
        public bool AvisosPorLaCentral { get; set; } = false;

        [DisplayAttribute(Name = "Id de la aplicación")]
        [Description("Id de la aplicación en el portal de socios de Tiendanube (también es el client_id). Vacío = el de Sabio, que viene en la API: no hace falta cargarlo.")]
        public string AppId { get; set; } = string.Empty;

        /// <summary>
        /// Besides exchanging the authorization code, it verifies webhook signatures, so it must
        /// match the app that is actually registered.
        /// </summary>
        [DisplayAttribute(Name = "Secreto de la aplicación")]
        [Description("(sensible) Client secret de la aplicación en Tiendanube. Canjea el permiso al conectar una tienda y verifica la firma de los avisos (webhooks). Vacío = el de Sabio, que viene en la API: no hace falta cargarlo.")]
        public string ClientSecret { get; set; } = string.Empty;

        /// <summary>
        /// Used only when Tiendanube cannot reach this server directly. The relay then passes
        /// notifications over an open channel.
        /// </summary>
        [DisplayAttribute(Name = "Central de avisos")]
        [Description("Central que recibe los avisos de las tiendas cuando Tiendanube no alcanza a este servidor (intranet) y se los pasa por un canal abierto. Vacío = la de Sabio (https://central.servicio.example): no hace falta cargarlo.")]
        public string UrlCentral { get; set; } = string.Empty;
    }
}
