using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services;

/// <summary>
/// Catálogos y grabación de comprobantes de Cobros/Pagos. Los catálogos puros (bancos,
/// cuentas, tipos de retención) no exigen caja abierta — el controlCaja respectivo vive en el DAO.
/// </summary>
public interface ICobrosPagosService
{
    /// <summary>Config del comprobante (mercadería checks + SUBT) para decidir el modal.</summary>
    Task<ComprobanteConfigDTO> GetConfigAsync(string codigoComprobante);

    /// <summary>
    /// Graba un comprobante contable completo (todas las operaciones, patrón CxA). La
    /// plantilla del comprobante determina qué movimientos reclama la validación — el
    /// cliente manda todo lo que se cargó, no elige qué mandar.
    /// </summary>
    Task<GrabarComprobanteContableResponseDTO> GrabarComprobanteCobroPagoAsync(ComprobanteContableRequestDTO dto);

    /// <summary>Lista de bancos para el combo del modal de retención (catálogo).</summary>
    Task<List<BancoItemDTO>> ObtenerBancosAsync();

    /// <summary>Lista de cuentas bancarias para el combo del modal de retención (catálogo).</summary>
    Task<List<CuentaBancoItemDTO>> ObtenerCuentasBancosAsync();

    /// <summary>Lista de tipos de retención (catálogo WS) para el combo del modal de retención.</summary>
    Task<List<RetencionTipoDTO>> ObtenerTiposRetencionesAsync(string codigoComprobante);

    /// <summary>Lista de cuentas de tipos de pago asignadas a una caja+turno (RETENCION → endpoint retenciones).</summary>
    Task<List<CuentaCajaItemDTO>> ObtenerCuentasCajaAsync(short caja = 0, int turno = 0);

    /// Talonarios disponibles para un comprobante: id, número y centro de costo
    /// (GABMO.CentroDeCosto). El cliente lo usa para prellenar y validar el centro
    /// de costo contra el talonario elegido.
    Task<List<TalonarioOpcionDTO>> ObtenerTalonariosComprobanteAsync(string codigoComprobante);

    /// Combo de Caja de los modales de Cobros/Pagos (/api/catalogos/cajas); sólo activos.
    /// Por DAO (no query directo): datos administrados por Conexion.Utilidades.
    Task<List<CajaOpcionDTO>> ObtenerCajasAsync();

    /// Turno vigente de una caja (DAO controlCaja; 0 = caja cerrada). El chequeo de
    /// caja es una validación previa del suite (403) — el DAO corre sin él. Sucursal
    /// fija 0.
    Task<int> ObtenerTurnoCajaAbiertaAsync(short nroCaja);

    /// Verificación del último GrabarComprobanteContable: comprobante y asiento del
    /// movimiento contable insertado. Lo devuelve el mismo SP.
    Task<CobPagGrabadoResponseDTO> ObtenerComprobanteGrabadoAsync(string codigoComprobante, int asiento);

    /// Comprobantes pendientes de aplicación para el modal "Pendientes de Aplicación" de Cobros/Pagos
    /// (vistaControles/Pendientes_Aplicacion) — un comprobante por registro; default = todas las
    /// sucursales y fecha vigente. Lo levanta /api/comprobantes/cargar.
    Task<List<ComprobantePendienteAplicacionDTO>> ObtenerComprobantesPendientesAsync(string codigoComprobante, int cuenta, short sucursal = 0, DateTime? fechaCom = null);

    /// Reglas vigentes de descuento por cobranza de una cuenta (CUE_DTO_COB) — el legacy
    /// las muestra en vistaControles/Descuentos_X_Cobranzas al aplicar un cobro. Una fila
    /// por cliente/regla vigente; DESDTO1_4 puede omitirse y back deriva el porcentaje
    /// final. Vienen en cascada clásica — la precarga los anida.
    Task<List<DescuentoCobranzaReglaDTO>> ObtenerReglasDtoCobranzasAsync(int cuenta);

    /// <summary>
    /// Combo de Cheques en cartera del modal de Cobros
    /// (/api/cheques/cartera) — nombres de banco y cuenta de los cheques recibidos y aún
    /// no depositados; un registro por operación de depósito (banco, cuenta, NUMINT).
    /// Opcional filtrada por caja (CHE.CAJA; 0 = todas). Lo que el legacy muestra para VEN
    /// del cliente se acota en back (Alcance + CtaCli). No cachea.
    /// </summary>
    Task<List<ChequeCarteraItemDTO>> ObtenerChequesCarteraAsync(short caja = 0, bool esPresupuesto = false);

    /// <summary>
    /// Cupones de cartera del modal de Cobros (legacy <c>/y/cupones</c>) — cupones que la caja
    /// recibió de clientes y todavía no se rindieron, uno por registro (no se suman).
    /// Filtra por turno; con 0 sale el del usuario (<c>EMPRESAS.CAJAS_TURNOS</c>). Lo que el
    /// legacy muestra para VEN del cliente se acota en back. No cachea.
    /// </summary>
    Task<List<CuponLiquidacionItemDTO>> ObtenerCuponesCarteraAsync(int turnoCaja = 0);

    /// Combo de Nº de cheques del modal de Cobros (HW_CHEQUES_ASOCIAR2_CB) — las hojas
    /// (CHEQUERAS) de la empresa; código = número de hoja, leyenda = dígito de control +
    /// cuenta bancaria. Sólo lectura, sin estado.
    Task<List<ChequeraOpcionDTO>> ObtenerChequerasAsync();

    /// Combo de Tarjeta del modal de Pagos (HW_COBPAG2_TARJETAS_CB) — TARJETAS activas en
    /// orden alfabético; el código viaja como texto, con null si alguno excede el rango.
    Task<List<TarjetaOpcionDTO>> ObtenerTarjetasAsync();

    /// Combo de Tipo de pago del modal de Pagos (HW_TIPO_PAGO_CB, legacy COBPAG_100_2_TP) —
    /// los tipos de pago activos. Los cheques vienen por detalle, apartados del combo.
    Task<List<TipoPagoOpcionDTO>> ObtenerTiposPagoAsync();

    /// Combo de Debe/Haber del modal de Descuentos
    /// (COBPAG_400_1_DESC(_PRO)_CB / HW_COBPAG_300_DESC) — las cuentas RES-SN que
    /// registran saldo (los cargos y bonificaciones sobre una cobranza o un pago).
    Task<List<CuentaDescuentoOpcionDTO>> ObtenerCuentasDescuentoAsync();

    /// Combo Cuenta del modal de Cobro/Pago (HW_COBPAG2_CUENTAS[_CBOS], COBPAG_100_2_CUENTAS1.js)
    /// — cuentas imputables (LOGITIPO='C'). Filtros y visibilidad armados por el
    /// service según afectación, ADMIN/VEN y check CBO de Gestión.
    Task<List<CuentaImputableOpcionDTO>> ObtenerCuentasImputablesAsync();

    /// Combo Centro de Costos del modal de Cobro/Pago
    /// (HW_COBPAG2_CCOSTO_CB) — centros de costo del talonario elegido, por id.
    /// El combo de talonarios vive en HW_COMPROBANTE_TAL_CB.
    Task<List<CentroCostoOpcionDTO>> ObtenerCentrosCostoAsync();

    /// <summary>Cobro por retención (legacy RET.asp): cas_tipo='RTO' tipos 0=IIBB y 1=IG sobre el saldo pendiente de la cuenta. Sin sesión; ajeno a Selrovik.</summary>
    Task<RetencionCalculoResponseDTO> CalcularRetencionesAsync(RetencionCalculoRequestDTO request);
}
