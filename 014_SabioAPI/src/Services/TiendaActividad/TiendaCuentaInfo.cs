namespace SabioAPI.Services.TiendaActividad;

/// <summary>
/// Account targeted by the authenticated Tienda user.
/// </summary>
public sealed record TiendaCuentaInfo(
    int Numint,
    int Numero,
    string? Nombre,
    short Vendedor,
    string? Mail,
    string? Telefono);
