namespace SabioAPI.Services.Liquidaciones;

/// <summary>
/// Dependencia del controlador de liquidaciones de gestión de comprobantes
/// (ControllerGestionComprobantesLiquidacionesApiController), que sólo la guarda: no le pide nada.
/// </summary>
public interface ISociosService
{
}
