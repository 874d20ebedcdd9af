/*
 * Holds the Mercado Pago settings as six strings, each defaulting to empty. Per the descriptions,
 * an empty value falls back to a built-in default. Each Description attribute carries a setting's
 * help text, and each Display attribute carries its label.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models;

/// <summary>
/// Configuración de Mercado Pago: la aplicación de Sabio y las URL de la central y del
/// lado de Mercado Pago.
/// </summary>
public class MercadoPagoConfig
{
    [Description("Client ID de la aplicación en Mercado Pago (Credenciales › Producción). Vacío = el de Sabio, que viene en la API: no hace falta cargarlo.")]
    [Display(Name = "Client ID")]
    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Described as sensitive, like ClaveAvisos. Both start empty, so a config that never sets them
    /// uses the built-in values.
    /// </summary>
    [Description("(sensible) Client Secret de la aplicación en Mercado Pago. Canjea el permiso de cada empresa, renueva sus tokens y firma el alta de las cuentas en la central. Vacío = el de Sabio, que viene en la API: no hace falta cargarlo.")]
    [Display(Name = "Client Secret")]
    public string ClientSecret { get; set; } = string.Empty;

    [Description("(sensible) Firma secreta de los avisos (webhooks) de la aplicación: verifica que el aviso es de Mercado Pago. Vacía = la de Sabio, que viene en la API: no hace falta cargarla.")]
    [Display(Name = "Clave de los avisos")]
    public string ClaveAvisos { get; set; } = string.Empty;

    /// <summary>
    /// UrlCentral is the base of both the return path and the webhook path named in its
    /// description, so changing it moves both together.
    /// </summary>
    [Description("Central donde vuelve el permiso ({esta}/mercadopago/volver) y llegan los avisos ({esta}/webhooks/mercadopago). Vacío = la de Sabio (https://central.example). Sólo para pruebas.")]
    [Display(Name = "Central")]
    public string UrlCentral { get; set; } = string.Empty;

    /// <summary>
    /// BaseUrl and AuthUrl only need a value when testing against a simulator; leaving them empty
    /// keeps the public endpoints.
    /// </summary>
    [Description("API de Mercado Pago. Vacío = la pública (https://api.mercadopago.com). Sólo para pruebas contra un simulador.")]
    [Display(Name = "API")]
    public string BaseUrl { get; set; } = string.Empty;

    [Description("Página de autorización de Mercado Pago. Vacío = la pública (https://auth.mercadopago.com). Sólo para pruebas contra un simulador.")]
    [Display(Name = "Autorización")]
    public string AuthUrl { get; set; } = string.Empty;
}
