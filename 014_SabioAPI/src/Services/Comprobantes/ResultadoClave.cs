namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Resultado de validar una caja y clave de operador contra sysusers, el padrón de usuarios
/// del escritorio.
/// </summary>
public sealed record ResultadoClave(bool Valida, string? Mensaje = null);
