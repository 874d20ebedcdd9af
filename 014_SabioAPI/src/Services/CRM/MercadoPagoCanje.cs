namespace SabioAPI.Services.CRM;

/// <summary>
/// Lo que devuelve el intercambio del permiso: las llaves, cuándo vencen, la cuenta por la que se
/// entró, o el motivo por el que no se pudo.
/// </summary>
public sealed record MercadoPagoCanje(
    string AccessToken,
    string RefreshToken,
    DateTime? Vence,
    long UsuarioId,
    string Motivo);
