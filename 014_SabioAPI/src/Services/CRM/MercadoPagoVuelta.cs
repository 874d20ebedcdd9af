namespace SabioAPI.Services.CRM;

/// <summary>
/// Lo que el servidor central devuelve cuando Mercado Pago vuelve con el permiso: si salió bien,
/// el mensaje, a dónde volver y, si los hay, a dónde reenviar y la conexión.
/// </summary>
public sealed record MercadoPagoVuelta
(
    bool Ok,
    string Mensaje,
    string Volver,
    string Reenviar = null,
    string Conexion = null
);
