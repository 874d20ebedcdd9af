// Stand-in for BE_Ws_Afip.LoginTicket (the AFIP/ARCA WSAA sign-in client; WSAA is an outside authorisation server that cannot be reached here): it always refuses, so no token is ever issued.
using System;

namespace BE_Ws_Afip;

/// <summary>
/// Ticket de acceso de WSAA (token y firma para los servicios de AFIP/ARCA). Esta versión no
/// llega al servidor de autorización: cada pedido se rechaza y el ticket queda vacío.
/// </summary>
public class LoginTicket
{
    public string ArchLog { get; set; }

    public string UniqueId { get; private set; }

    public string Service { get; private set; }

    public DateTime GenerationTime { get; private set; }

    public DateTime ExpirationTime { get; private set; }

    public string Token { get; private set; }

    public string Sign { get; private set; }

    /// <summary>
    /// Pide el ticket al WSAA de <paramref name="urlWsaa"/> para <paramref name="servicio"/>. El
    /// servidor de autorización no está disponible: siempre se rechaza.
    /// </summary>
    public string ObtenerLoginTicketResponse(string servicio, string urlWsaa, byte[] certificado, bool verbose, string cuit, string clave)
    {
        Service = servicio;
        throw new UnauthorizedAccessException(
            $"WSAA ({urlWsaa}) no autorizó el servicio {servicio}: el servidor de autorización de AFIP/ARCA no está disponible.");
    }
}
