namespace SabioAPI.Services.Domain;

/// <summary>
/// Snapshot del depósito que iba a recuperarse.
/// Inmutable.
/// </summary>
public sealed record ReversoDepositoRechazo(
    short CueBan,
    string CuentaBanco,
    string CuentaRechazados,
    // Asiento original y su renglón principal del depósito
    SabioDbContext.AsientosModel AsientoDeposito,
    SabioDbContext.DetasientosModel RenglonDeposito);
