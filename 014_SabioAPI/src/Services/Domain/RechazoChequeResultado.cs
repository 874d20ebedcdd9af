namespace SabioAPI.Services.Domain;

/// <summary>
/// Resultado de la operación de recupero.
/// Inmutable.
/// </summary>
public sealed record RechazoChequeResultado(
    bool Ok,
    string? Error,
    // Asiento de ventas generado
    int? AsientoVta = null,
    string? NroComVta = null,
    // Asiento de compras generado
    int? AsientoCom = null,
    string? NroComCom = null);
