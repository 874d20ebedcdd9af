using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services;

/// <summary>
/// Servicio de Cheques Terceros. Lista los cheques recibidos y modifica sus datos, SIEMPRE vía el
/// store compartido (WspsCheque, nunca el POST al ABM). Además muestra el movimiento de cada
/// cheque (quiénes lo recibieron y quiénes lo pagaron), el informe de cheques en cartera con sus
/// saldos, y los DATOS de la placa de un cheque listo para imprimir.
/// </summary>
public interface IChequesTercerosService
{
    /// <summary>
    /// Cheques según los filtros. No exige caja abierta.
    /// </summary>
    Task<ChequesTercerosResponseDTO> ConsultarAsync(ChequesTercerosFiltrosDTO filtros);

    /// <summary>
    /// Movimiento (origen→destino) de un cheque tercero.
    /// </summary>
    Task<MovimientosChequeResponseDTO> ObtenerMovimientosAsync(int numint);

    /// <summary>
    /// Modifica un cheque vía el store compartido. Sin caja abierta igual que el listado.
    /// </summary>
    Task<ModificarChequeResponseDTO> ModificarAsync(ModificarChequeRequestDTO dto);

    /// <summary>
    /// Deposita uno o más cheques en una cuenta propia: la placa arma 1 movimiento de destino por
    /// cheque (su numint) y revienta toda la operación si alguno de los elegidos no es depositable.
    /// </summary>
    Task<DepositarChequesResponseDTO> DepositarAsync(DepositarChequesRequestDTO dto);

    /// <summary>
    /// Anula un depósito registrado (sólo con destino en cuenta propia, nunca proveedor).
    /// </summary>
    Task<AnularDepositoResponseDTO> AnularDepositoAsync(AnularDepositoRequestDTO dto);

    /// <summary>
    /// Rechaza un cheque tercero: pasa a ser un cheque propio rechazado que baja del stock.
    /// La cuenta del rechazo va en <see cref="RechazarChequeRequestDTO.CuentaRechazo"/>.
    /// </summary>
    Task<RechazarChequeResponseDTO> RechazarAsync(RechazarChequeRequestDTO dto);

    /// <summary>Canjea uno o más cheques por tipo de pago y/o cuenta banco; días de demora opcionales.</summary>
    Task<CanjeChequesResponseDTO> CanjearAsync(CanjeChequesRequestDTO dto);

    /// <summary>Borra, en el store, los movimientos de depósito/canje del cheque indicado.</summary>
    Task<EliminarMovimientoChequeResponseDTO> EliminarMovimientoAsync(EliminarMovimientoChequeRequestDTO dto);
    /// <summary>Cargas para los combos del modal (proveedores, destinos físicos, canje).</summary>
    Task<ChequesTercerosCatalogosDTO> ObtenerCatalogosAsync();

    /// <summary>
    /// Permisos del panel — lo que permite VEN. Cada permiso vuelve aparte.
    /// </summary>
    Task<ChequesTercerosPermisosDTO> ObtenerPermisosAsync();

    /// <summary>
    /// De a una, un input por cheque. Cada línea sale con su
    /// <see cref="ChequeDepositoLineaDTO.Resultado"/>: <c>OK</c> con sus datos, o el <c>MotivoError</c>
    /// del puerto. <see cref="ChequeDepositoLineaDTO.EsSoft"/> separa lo que sólo frena el envío (se
    /// confirma y se manda de nuevo) de lo que nada ni nadie habilita.
    /// <para><b>No escribe nada.</b></para>
    /// </summary>
    Task<List<ChequeDepositoLineaDTO>> PrepararDepositoAsync(IReadOnlyList<int> numints);
}
