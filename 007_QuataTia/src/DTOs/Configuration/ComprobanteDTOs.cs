/*
 * Carries the configuration of movement types (comprobantes) between layers. It covers the full
 * per-type settings read by the UI, the type header, autoasiento lines, talonarios, usage and
 * validation reports, import/export packages and operation results. ComprobanteConfigDTO stores
 * raw codes such as Tipo, Tipcue, Detall, Tipnum and Aplica, and computes its read-only flags from
 * them on every read, so changing a code changes every flag derived from it. The non-accounting
 * and stock variants inherit all of that and add their own fields. An export package bundles a
 * ComprobanteTipoDTO header with AutoasientoSaveDTO lists and identifying talonario data, and
 * results report their outcome through a Success flag that starts true.
 */
using System;
using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Configuration;

// DTO de lectura del detalle de un comprobante (la columna Tipo = código de tipo de movimiento).
public class ComprobanteConfigDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Etiqueta { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "+", so an instance built without loading keeps a positive sign; SignoStock and
    /// SignoCompromisoStock have no such default and start empty.
    /// </summary>
    public string Signo { get; set; } = "+";
    /// <summary>
    /// Raw movement-type code. EsVentas, EsCompras, EsCobros and EsPagos compare it against 1, 2, 4
    /// and 5, so any other value, including 0 on a fresh instance, leaves all four false.
    /// </summary>
    public short Tipo { get; set; }

    // Derivados del Tipo (solo lectura, para la UI).
    public bool EsVentas => Tipo == 1;
    public bool EsCompras => Tipo == 2;
    public bool EsCobros => Tipo == 4;
    public bool EsPagos => Tipo == 5;
    /// <summary>
    /// Unlike the flags above, EsPresupuesto is a stored setter, not derived from Tipo;
    /// CalculaRetencionesAutomaticamente reads it.
    /// </summary>
    public bool EsPresupuesto { get; set; }
    public string Tabla { get; set; } = string.Empty;
    public string SignoStock { get; set; } = string.Empty;
    public string SignoCompromisoStock { get; set; } = string.Empty;

    public short Forpag { get; set; }
    /// <summary>
    /// EsConDetalle, EsOpcional, EsSinDetalle and EsDeCargaComprobantes each test one value of
    /// Detall, so at most one of them is true, and 0 leaves all four false.
    /// </summary>
    public short Detall { get; set; }       // 1 detalle articulos / 2 opcional / 3 sin detalle / 4 de carga comprobantes
    /// <summary>
    /// EsGenerado and EsTipnumIngresado test 2 and 1; any other Tipnum leaves both false.
    /// </summary>
    public short Tipnum { get; set; }       // 1 ingresa nro / 2 lo genera automático
    /// <summary>
    /// Within this class Aplica is read only by MuestraGrillaAplicaciones, where the value 2
    /// suppresses the grid even for a cobro or pago with detail.
    /// </summary>
    public short Aplica { get; set; }       // si 2 no arma grilla
    public short Tipcue { get; set; }       // 1/-2 cuentas deudoras, 2/-3 cuentas acreedoras
    /// <summary>
    /// Both sign variants count: 1 and -2 are debtor, 2 and -3 creditor. Tipcue 3, 4 or 5 leaves
    /// both flags false even though EtiquetaCuenta gives those codes their own labels.
    /// </summary>
    public bool EsDeCuentasDeudoras => Tipcue == 1 || Tipcue == -2;
    public bool EsDeCuentasAcreedoras => Tipcue == 2 || Tipcue == -3;

    /// <summary>
    /// Picks the account label from Tipcue using the same debtor/creditor pairs. For example,
    /// Tipcue -3 yields "Proveedor", and a code outside the listed ones, such as 0 or 6, falls back
    /// to "Cuenta".
    /// </summary>
    public string EtiquetaCuenta => Tipcue switch
    {
        1 or -2 => "Cliente",
        2 or -3 => "Proveedor",
        3 => "Titular",
        4 => "Cuenta de egreso",
        5 => "Cuenta de ingreso",
        _ => "Cuenta"
    };

    public bool EsConDetalle => Detall == 1;
    public bool EsOpcional => Detall == 2;
    public bool EsSinDetalle => Detall == 3;
    public bool EsDeCargaComprobantes => Detall == 4;
    public bool EsGenerado => Tipnum == 2;
    public bool EsTipnumIngresado => Tipnum == 1;

    // Solo cobros y pagos con detalle (o opcional) y con Aplica distinto de 2 arman la grilla de aplicaciones.
    public bool MuestraGrillaAplicaciones => (EsConDetalle || EsOpcional) && Aplica != 2 && (Tipo == 4 || Tipo == 5);

    /// <summary>
    /// From here on, most settings are plain setters with no derivation, so an instance the loader
    /// has not filled reports false or 0 for each of them.
    /// </summary>
    public bool AfectaStock { get; set; }
    public bool ComprometeStock { get; set; }
    public bool AfectaSaldos { get; set; }
    public bool MuestraVendedor { get; set; }
    public bool ConVendedorPorDefecto { get; set; }
    public bool GrabaVendedor { get; set; }
    public int DiasVence { get; set; }
    public bool SumaDiasVenceSinPreguntar { get; set; }
    public bool MuestraFechaVencimiento { get; set; }
    public bool MuestraListas { get; set; }
    public bool ListasXLinea { get; set; }
    public int CampoCtaParaListaPorDefecto { get; set; }
    public bool ForzarListas { get; set; }
    public bool PrecioEditable { get; set; }
    public bool MuestraDescuento { get; set; }
    public bool DescuentoXLinea { get; set; }
    public bool MuestraObsolmedornes { get; set; }
    public bool ObsolmedornesObligatorias { get; set; }
    public bool MuestraMoneda { get; set; }
    public bool MonedaEditable { get; set; }
    public bool SinSaldo { get; set; }
    public bool MuestraFormaPago { get; set; }
    public bool MuestraCentroCosto { get; set; }
    public bool ConRangoComprobante { get; set; }

    // Permisos por operador.
    public bool PermiteCambiarVendedor { get; set; }
    public bool PermiteCambiarListaPrecios { get; set; }
    public bool PermiteModificarNumero { get; set; }
    public bool PermiteEditarPrecio { get; set; }
    public bool PermiteModificarDescuento { get; set; }
    public bool PermiteCargarDtoCobPag { get; set; }
    public bool PermiteReimprimirComprobante { get; set; }
    public bool PermiteCambiarFormaPago { get; set; }
    public bool PermiteCambiarEstado { get; set; }
    /// <summary>
    /// Feeds PermiteEditarTotalRetencion together with EditarRetencionBoole1: for anything but
    /// cobros, the total is locked only when this flag and Boole1 are both true.
    /// </summary>
    public bool EditarRetencionParametroExiste { get; set; }
    public bool EditarRetencionBoole1 { get; set; }

    // Retenciones (cobros / pagos).
    public bool RetencionNumeroEditable => EsCobros;
    public bool RetencionFechaVisible => EsCobros;
    public decimal EditarRetencionNumer1 { get; set; }
    /// <summary>
    /// Cobros (Tipo 4) can always edit the total. For example, with Tipo 5, the parameter present
    /// and Boole1 true the result is false; the same case with Boole1 false gives true.
    /// </summary>
    public bool PermiteEditarTotalRetencion =>
        EsCobros || !EditarRetencionParametroExiste || !EditarRetencionBoole1;
    /// <summary>
    /// True only for pagos (Tipo 5) that are neither a presupuesto nor marked NoHaceRetencion; Tipo
    /// 5 with EsPresupuesto true yields false, and so does Tipo 1 with both flags false.
    /// </summary>
    public bool CalculaRetencionesAutomaticamente => EsPagos && !EsPresupuesto && !NoHaceRetencion;

    public bool SeImprime { get; set; }
    public bool EsFiscal { get; set; }
    public short Estilo { get; set; }

    public int DiasAvisoVencimiento { get; set; }
    public bool RequiereClaveAvisoVencimiento { get; set; }
    public bool AvisaVencimientoPorEmision { get; set; }
    public bool RequiereClaveParaLimiteCredito { get; set; }
    public bool UsaSobreFacturacion { get; set; }
    public decimal PorcenSobreFac { get; set; }
    public bool SeEnviaMail { get; set; }
    public bool NoPreguntaSiEnviaMail { get; set; }
    public bool EnviarCopiaAlVendedor { get; set; }
    public bool EnviarSoloCopiaAlVendedor { get; set; }
    public string CodArtSobreFac { get; set; } = string.Empty;
    public string CodArtGastosSobreFac { get; set; } = string.Empty;
    public string CodComSobreFac { get; set; } = string.Empty;
    public string ReglasComprobantes { get; set; } = string.Empty;
    /// <summary>
    /// DiasReglasNoContable and DiasReglasContable start at 90 rather than 0, so an instance whose
    /// loader leaves them untouched still carries 90.
    /// </summary>
    public int DiasReglasNoContable { get; set; } = 90;
    public int DiasReglasContable { get; set; } = 90;

    public bool ExigeNrosSeries { get; set; }
    public bool PermiteSeriesParciales { get; set; }
    public bool CerrarAlGrabar { get; set; }
    public bool TomarFocoDirectoDG { get; set; }
    public int ColorFormulario { get; set; }
    public bool AbreContraCompro { get; set; }
    public bool ContraComproSilencioso { get; set; }
    public int LimiteLineas { get; set; }
    public bool BloqueaFechaMayor { get; set; }
    public bool BloqueaFechaMenor { get; set; }
    public bool PrimeroArt { get; set; }
    public bool BajarLinea { get; set; }
    public bool PrecioUnitarioSeisDecimales { get; set; }
    public bool BotonDescripcionMemo { get; set; }
    public bool BotonBuscadorXAtributo { get; set; }
    public bool NoPasarObservaPorRegla { get; set; }
    public short MuestraColumnaEnUnidad { get; set; }
    public string MuestraColumnaEnUnidad_Nombre { get; set; } = string.Empty;
    public bool MuestraPeso { get; set; }
    public bool PideTara { get; set; }
    public bool ConCtaMadreN1 { get; set; }
    public short TalonarioPorDefecto { get; set; }
    /// <summary>Fecha de la última actualización, modificación o desarrollo del comprobante.</summary>
    public DateTime? Collage { get; set; }
    /// <summary>
    /// Initialised to a new instance so its members can be read without a null check, unless
    /// something later assigns null.
    /// </summary>
    public ComprobantePantallaPrincipalDTO PantallaPrincipal { get; set; } = new();
    /// <summary>Si el vendedor del comprobante sale del usuario (parámetro DETVENDEXUSUARIO).</summary>
    public bool DetVendedorUsuariosXAgenci { get; set; }
    /// <summary>Plan.Usuario1 y Plan.Usuario4 del usuario del vendedor, para grabar el comprobante.</summary>
    public string Usuario1 { get; set; } = string.Empty;
    public string Usuario4 { get; set; } = string.Empty;
    /// <summary>Id del formulario en que se grabó esta configuración (FORMULARIOS_PARAM).</summary>
    public short id { get; set; }
    /// <summary>Valores 1 a 3 del formulario: habilitado, opción de cuentas y opción de proveedores.</summary>
    public short Habil { get; set; }
    public short OpciCuen { get; set; }
    public short OpciProv { get; set; }
    /// <summary>
    /// Unlike most strings in this class, NrocomPrevisto and TalonarioNombre have no initializer
    /// and start null.
    /// </summary>
    public string NrocomPrevisto { get; set; }
    public string TalonarioNombre { get; set; }

    public bool EsElectronica { get; set; }
    public bool EsCaea { get; set; }
    public bool AfipTesting { get; set; }
    public bool ValidaCtaAFIP { get; set; }
    public string CajasHabiliStr { get; set; } = string.Empty;
    public bool MostrarOrden { get; set; }
    public bool AceptaExcel { get; set; }
    public bool MuestraModos { get; set; }
    public int ReportePostGrabacion { get; set; }
    public string ImpresoraParaReportePostGrabacion { get; set; } = string.Empty;
    public bool EnviarPorAPI { get; set; }
    public bool NoPasarNroPorRegla { get; set; }
    public bool EsPtoVta { get; set; }

    // Modo seguro.
    public bool ModoSeguro { get; set; }
    /// <summary>
    /// ModoSeguroSilencioso and ModoSeguroConClave are independent setters; nothing in this class
    /// ties them to ModoSeguro, so a reader has to check ModoSeguro itself.
    /// </summary>
    public bool ModoSeguroSilencioso { get; set; }
    public bool ModoSeguroConClave { get; set; }

    public string CtaCteXDef { get; set; } = string.Empty;
    public bool HeredaFecha { get; set; }
    public bool CampoCantidadEsSoloEnteros { get; set; }
    public bool ConCantid1 { get; set; }
    public string PregCobraCon { get; set; } = string.Empty;
    public int HotKey { get; set; }
    public bool AbreCajon { get; set; }
    public string ValidaAplicacionXObra { get; set; } = string.Empty;
    public string ObsolmedornPorDefecto { get; set; } = string.Empty;

    public string ComproRecargo { get; set; } = string.Empty;
    public string ComproDescuento { get; set; } = string.Empty;

    public short DiasVenceCampo { get; set; }
    public bool AvisaDeFacturasVencidas { get; set; }
    public string ListaCobPag { get; set; } = string.Empty;

    public bool LlevaPercepciones { get; set; }
    public bool CalculaPercepIIBB { get; set; }
    public string AceptaDtosConIVADescri { get; set; } = string.Empty;
    public bool TomaPercepOriginal { get; set; }
    public string AplicaACuentaEspecifica { get; set; } = string.Empty;
    public bool CalculaPercepIIBBNLP { get; set; }
    public bool CalculaPercepMunicipal { get; set; }
    public bool CalculaPercepIVA { get; set; }
    public bool PercibeArticulosPermitidos { get; set; }
    public bool MuestraRentabilidad { get; set; }
    public bool PideDomicilioCuenta { get; set; }
    public bool PideObra { get; set; }
    public bool ObraSinCuenta { get; set; }
    /// <summary>
    /// True only when PideObra is set and ObraSinCuenta is not; PideObra true with ObraSinCuenta
    /// true gives false, and PideObra false always gives false.
    /// </summary>
    public bool ObraDefineLista => PideObra && !ObraSinCuenta;
    public short ListaSinObra { get; set; }
    public bool ConLocalidadEntrega { get; set; }
    public bool PrecioBloqueado { get; set; }
    public bool SoloSubePrecio { get; set; }
    public decimal MontoLimite { get; set; }
    public short MonedaXDefecto { get; set; }
    public bool AceptaMontoCero { get; set; }
    public int ForPagXDef { get; set; }
    public int ForPagXCta { get; set; }
    public bool MuestraPrecioFinal { get; set; }
    public string AceptaProvisoriosCodigo { get; set; } = string.Empty;
    public bool BloqueaLineaEnCero { get; set; }
    public bool ValidaMaximaBonificacion { get; set; }
    public bool RecalPrecPorRegla { get; set; }
    public bool RecalPrecAPartirDeOtro { get; set; }
    public bool PermiteDtosGenerales { get; set; }
    public decimal RentabilidadMinima { get; set; }
    public bool MostrarColumnaDeDescuentos { get; set; }
    public bool AlRecalcularNoTocarDtos { get; set; }
    public bool TraerSoloNoVencidosPorRegla { get; set; }

    public bool SoloListasXTipoPresupuesto { get; set; }
    public bool SolapaHijos { get; set; }
    public bool ModiHijos { get; set; }
    public bool NOImprimeHijos { get; set; }
    public bool NOImprimePadres { get; set; }
    public bool SignoHijosOpuesto { get; set; }

    public bool PasaSoloHijos { get; set; }
    public bool NoDuplicarArticulos { get; set; }
    public bool ResumirYOcultarArticulos { get; set; }
    public bool BuscadorArtNoExacto { get; set; }
    public bool Pasar_a_Historico { get; set; }
    public bool BotonCantidadesHistoricas { get; set; }
    public bool NoAgregarLineasPorRegla { get; set; }
    public bool SoloCantidadesMenorIgualPorRegla { get; set; }
    public bool NoCambiarArticuloPorRegla { get; set; }
    public bool NoCargarAManoSiTieneReglaDeOtro { get; set; }
    public bool PasaCeroPorRegla { get; set; }
    public bool ValidaUnidadVentaArticulo { get; set; }

    // Buscador de artículos.
    public bool BuscadorArtConStock { get; set; }
    public bool BuscadorArtConMarca { get; set; }
    public bool BuscadorArtConRubros { get; set; }
    public bool BuscadorArtConTipos { get; set; }
    public bool BuscadorArtMuestraDtosCliente { get; set; }

    // Depósitos y stock.
    public bool MuestraDepositos { get; set; }
    public int DepositoXDef { get; set; }
    public short DepositoUsuario { get; set; }
    public short UnidadNegocioUsuario { get; set; }
    public bool SinCtrlStock { get; set; }
    public bool BotonStkDep { get; set; }
    public bool CargaPrecioXBulto { get; set; }
    public bool ConNrosSerie { get; set; }
    public bool ControlarSerialesNegativos { get; set; }
    public bool LeeDataMatrixTrazable { get; set; }
    public bool ConNroDespacho { get; set; }
    public bool BuscadorCuentasConDomicilio { get; set; }
    public bool AceptaCantidadDePresentacion { get; set; }
    /// <summary>
    /// Nullable, unlike PantallaPrincipal: it stays null until assigned, so readers must check it
    /// before use.
    /// </summary>
    public CodigoBalanzaDTO? CodigoBalanza { get; set; }
    public bool MuestraStkEnReglas { get; set; }
    public bool ValidaStkEnReglas { get; set; }
    public bool VerUbicacionXLinea { get; set; }

    // Centros de costo y varios.
    public bool CenCosXLinea { get; set; }
    public bool CenCosGral { get; set; }
    public bool FiltraCentrosPorCuenta { get; set; }
    public bool FiltraCentrosPorTipo { get; set; }
    public bool CenCosDelAuto { get; set; }
    public bool PideNroCAI { get; set; }
    public bool MuestraCheckActCosto { get; set; }
    /// <summary>
    /// Read by CalculaRetencionesAutomaticamente, where true turns automatic retentions off even
    /// for a pago.
    /// </summary>
    public bool NoHaceRetencion { get; set; }
    public bool AceptaDtosConIVA { get; set; }

    /// <summary>
    /// A non-nullable DateTime, so an instance that never had it assigned holds DateTime.MinValue.
    /// </summary>
    public DateTime FechaServidor { get; set; }
    public bool AplicaDtosORecargosAuto { get; set; }
    public short CajaXDefecto { get; set; }
    public bool EsProvisorio { get; set; }
    public bool ConFechaDeEntrega { get; set; }

    // Control de límite de crédito en cuenta corriente.
    public bool ControlaLimiteCreditoCtaCte { get; set; }

    public bool ConTransportes { get; set; }
    public short CampoDelTransporte { get; set; }
    public bool OcultaPrecios { get; set; }
    public int EstadoDeImpresion { get; set; }
    public bool SoloPreparadosPorRegla { get; set; }
    public bool AceptaRemitoCarnico { get; set; }
    public bool ActualizaCarrito { get; set; }
    public short EstadoACambiar { get; set; }

    public bool MuestraDtosXPagoATermino { get; set; }
    public bool MuestraColores { get; set; }
    public string MuestraEstados { get; set; } = string.Empty;
    public string EstadoPermitido { get; set; } = string.Empty;
}

// Comprobante no contable: mismos datos que el comprobante base.
public class ComprobanteNoContableConfigDTO : ComprobanteConfigDTO
{
    /// <summary>Obra que el comprobante acepta aunque esté vencida (0: ninguna).</summary>
    public int UnicaObra { get; set; }
}

// Comprobante de stock: agrega los datos del contracomprobante y la observación por defecto.
public class ComprobanteStockConfigDTO : ComprobanteConfigDTO
{
    /// <summary>
    /// HayContra, ContraEsGenerado, CodigoContra and DescripcionContra describe the
    /// contracomprobante; the code and description start empty and the flags false.
    /// </summary>
    public bool HayContra { get; set; }
    public bool ContraEsGenerado { get; set; }
    /// <summary>
    /// Hides the inherited DepositoUsuario: a reference typed as ComprobanteConfigDTO reads and
    /// writes the base property, which is a separate value from this one.
    /// </summary>
    public short DepositoUsuario { get; set; }
    /// <summary>
    /// Separate from the inherited ObsolmedornPorDefecto; setting one leaves the other unchanged.
    /// </summary>
    public string ObsolmedornDefault { get; set; } = string.Empty;
    public string CodigoContra { get; set; } = string.Empty;
    public string DescripcionContra { get; set; } = string.Empty;
    // Datos del comprobante que lee la grabación de movimientos de stock (MovimientosStockService).
    public string Nrocom { get; set; } = string.Empty;
    /// <summary>
    /// From Letra onward the strings are nullable and start null, unlike Nrocom, which starts
    /// empty.
    /// </summary>
    public string? Letra { get; set; }
    public string? ModeloCbte { get; set; }
    public string? Slogan { get; set; }
    public string? Observ { get; set; }
    public string? MensajeObservEnPrefijo { get; set; }
    public string? Tx2 { get; set; }
    public string? Tx3 { get; set; }
    public string? Tx4 { get; set; }
    public string? Tx5 { get; set; }
    public string? UnidMedida { get; set; }
    public string? CbtePedido { get; set; }
    public string? EstactualPed { get; set; }
    /// <summary>"VENTAS" or "COMPRAS"; any other value updates no document.</summary>
    public string? ActualizarDocladr { get; set; }
    /// <summary>
    /// Nullable, so the absence of a number stays distinct from 0.
    /// </summary>
    public short? ActualizarNumero { get; set; }
    public short Docladr { get; set; }
    public short Estado { get; set; }
    public short Stkpen { get; set; }
    public short Contadoiva { get; set; }
    public short Agencia { get; set; }
    public short Contraasiento { get; set; }
    public short VGenVale { get; set; }
    public short VCte { get; set; }
    public short VCbteResp { get; set; }
    public short VMuestra { get; set; }
    public short VerificarStockContraSalida { get; set; }
}

// Fila de la lista de tipos de movimiento.
public class ComprobanteTipoListDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public short Tipo { get; set; }
    /// <summary>
    /// Only Codigo and Descri start empty; TipoNombre, Tabla and Etique start null.
    /// </summary>
    public string TipoNombre { get; set; }
    public string Tabla { get; set; }
    public string Etique { get; set; }
}

// Cabecera del tipo de movimiento.
public class ComprobanteTipoDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public string Signo { get; set; } = "+";
    public short Tipo { get; set; }
    public bool Afesal { get; set; }
    public bool Afestk { get; set; }
    public string Etique { get; set; }
    public string Titulo { get; set; }
    public string Captio { get; set; }
    public string Label { get; set; }
    public short Libiva { get; set; }
    public short Deducc { get; set; }
    /// <summary>
    /// Defaults to "+" like Signo, but is declared nullable, so a loader may leave it null.
    /// </summary>
    public string? Sigstk { get; set; } = "+";
    public short Tipcue { get; set; }
    public short Detall { get; set; }
    public short Aplica { get; set; }
    public short Forpag { get; set; }
    public string Compor { get; set; }
    public string Obser1 { get; set; }
    public string Obser2 { get; set; }
    public string Obser3 { get; set; }
    /// <summary>
    /// Percep, Retenc, Estilo, Cprstk, Presup, Aferea, Descpr and Maxipos are nullable, so a null
    /// stays distinct from 0 or false.
    /// </summary>
    public short? Percep { get; set; }
    public short? Retenc { get; set; }
    public short Tipnum { get; set; }
    public string Letra { get; set; }
    public string Contra { get; set; }
    public string Tabla { get; set; }
    public short? Estilo { get; set; }
    public short? Cprstk { get; set; }
    public string Sigcpr { get; set; }
    public short? Presup { get; set; }
    public bool? Aferea { get; set; }
    public string Sigrea { get; set; }
    public bool? Descpr { get; set; }
    /// <summary>Posiciones máximas del comprobante (COMPROBANTES.MAXIPOS).</summary>
    public short? Maxipos { get; set; }
}

/// <summary>
/// Names the type to copy and the code for the new one; both start empty.
/// </summary>
public class ComprobanteTipoCopiarDTO
{
    public string CodigoOrigen { get; set; } = string.Empty;
    public string CodigoNuevo { get; set; } = string.Empty;
}

/// <summary>
/// Read-side autoasiento line keyed by Compro and Unineg, with display extras. CencosNombre starts
/// empty while NombreCenCos starts null, and the two are separate properties.
/// </summary>
public class AutoasientoItemDTO
{
    public string Compro { get; set; } = string.Empty;
    public short Unineg { get; set; }
    public string Imputa { get; set; } = string.Empty;
    public short Codimp { get; set; }
    /// <summary>
    /// Defaults to "D" here and in AutoasientoLineDTO.
    /// </summary>
    public string Tipo { get; set; } = "D";
    public string Cuenta { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public short Orden { get; set; }
    public short Cencos { get; set; }
    public string CencosNombre { get; set; } = string.Empty;
    public bool Debe { get; set; }
    public bool Haber { get; set; }
    public string Vinculado { get; set; }
    public short IndiceVinc { get; set; }
    /// <summary>
    /// NroVinculado and NroRelIgual are nullable here but plain short in AutoasientoLineDTO, while
    /// Debe and Haber go the other way. Copying between the two types needs a value for each null.
    /// </summary>
    public short? NroVinculado { get; set; }
    public short? NroRelIgual { get; set; }
    public string OtrasDependencias { get; set; }
    public string Reemplazar { get; set; }
    public string Disparador { get; set; }
    public short? Unidadreemped { get; set; }
    public string Cenilla { get; set; }
    public bool Esconta { get; set; }
    public string Referencia { get; set; }
    public string NombreCenCos { get; set; }
    /// <summary>Línea compartida (sin unidad) mostrada para una unidad que tiene su propia cabecera.</summary>
    public bool RegistroHeredado { get; set; }
}

// Línea del editor de autoasiento.
public class AutoasientoLineDTO
{
    public short Codimp { get; set; }
    public short Orden { get; set; }
    public string Tipo { get; set; } = "D";
    public string Cuenta { get; set; } = string.Empty;
    public short Cencos { get; set; }
    public bool? Debe { get; set; }
    public bool? Haber { get; set; }
    public string Vinculado { get; set; }
    public short IndiceVinc { get; set; }
    /// <summary>
    /// Non-nullable, so a line built without these values carries 0.
    /// </summary>
    public short NroVinculado { get; set; }
    public short NroRelIgual { get; set; }
    public string OtrasDependencias { get; set; }
    public string Reemplazar { get; set; }
    public string Disparador { get; set; }
    public short? Unidadreemped { get; set; }
    public string Cenilla { get; set; }
    public string Referencia { get; set; }
}

// Grabar el autoasiento de una (compro, unineg).
public class AutoasientoSaveDTO
{
    public string Compro { get; set; } = string.Empty;
    public short Unineg { get; set; }
    /// <summary>
    /// Starts as an empty list, so a save with no lines sends an empty collection rather than null
    /// unless a caller assigns null.
    /// </summary>
    public List<AutoasientoLineDTO> Items { get; set; } = new();
    /// <summary>Unidad a la que se asigna el autoasiento cuando no es la plantilla maestra (Unineg 0).</summary>
    public short? UninegAsignacion { get; set; }
    /// <summary>
    /// Preguntar, Contabilid and Ultnum are optional: the strings start null and Ultnum is
    /// nullable.
    /// </summary>
    public string Preguntar { get; set; }
    public string Contabilid { get; set; }
    public short? Ultnum { get; set; }
}

// Fila de la grilla de Configuración de talonarios.
public class TalonarioListDTO
{
    /// <summary>GEN_TAL.ULTIMA del talonario (tipo sin fuente en el árbol: entero).</summary>
    public int? Ultima { get; set; }
    public short Numero { get; set; }
    public string Nombre { get; set; }
    public short Boca { get; set; }
    public string Letra { get; set; }
    public int Cantid { get; set; }
    public bool Activo { get; set; }
    public int Numtal { get; set; }
    public string Tipcae { get; set; }
    public bool? Concae { get; set; }
    public bool? Escaea { get; set; }
    public short Estilo { get; set; }
    public short Tipimp { get; set; }
    public string TodasLasLetras { get; set; }
    public string Nrocae { get; set; }
    public DateTime? Feccaiven { get; set; }
    public int? Reg { get; set; }
    public int? Nroafip { get; set; }
    /// <summary>
    /// CaesVencidos, CaesPorVencer and CaesTotal are plain counts that default to 0; this class
    /// does not compute them.
    /// </summary>
    public int CaesVencidos { get; set; }
    public int CaesPorVencer { get; set; }
    public int CaesTotal { get; set; }
    public DateTime? Feccai { get; set; }
    public short Diacai { get; set; }
    public int DiasVencimientoCai { get; set; }
    public bool CaiProximoVencimiento { get; set; }
    public string Puerto { get; set; }
    public short Copias { get; set; }
    public bool Activoafip { get; set; }
    public bool Eliimp { get; set; }
    /// <summary>"R", "P" o "T" en la grilla; el tipo del talonario en la configuración del comprobante.</summary>
    public string Tipo { get; set; }
    /// <summary>Los nombres de los talonarios que comparten el punto de venta, cuando son varios.</summary>
    public string ToWith { get; set; }
    public int Ultnum { get; set; }
    public bool PreguntarRecibosDestino { get; set; }
    public bool Eslocal { get; set; }
    public string Moneda { get; set; }
    public string Classdoc { get; set; }
    public string Origen { get; set; }
    /// <summary>
    /// Desde and Hasta are nullable, so a missing range bound stays null rather than 0.
    /// </summary>
    public int? Desde { get; set; }
    public int? Hasta { get; set; }
}

public class TalonarioSaveDTO
{
    /// <summary>
    /// Compro is the only string here with an initializer; Nombre, Letra, TipCae, Puerto and Puerep
    /// start null.
    /// </summary>
    public string Compro { get; set; } = string.Empty;
    public short Numero { get; set; }
    public string Nombre { get; set; }
    public short Boca { get; set; }
    public int Numtal { get; set; }
    public bool Activo { get; set; }
    public string Letra { get; set; }
    public bool Concae { get; set; }
    public bool Escaea { get; set; }
    public string TipCae { get; set; }
    public bool Imprim { get; set; }
    public bool Pregun { get; set; }
    public short Tipimp { get; set; }
    public short Estilo { get; set; }
    public string Puerto { get; set; }
    public short Copias { get; set; }
    public bool Nopcop { get; set; }
    public bool Eliimp { get; set; }
    public bool Vispre { get; set; }
    public bool Eslocal { get; set; }
    public short Unineg { get; set; }
    public DateTime? Feccai { get; set; }
    public short Diacai { get; set; }
    public int Ultnum { get; set; }
    public int Nrorep { get; set; }
    public string Puerep { get; set; }
    public bool PreguRep { get; set; }
}

public class ComportamientosDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Descri { get; set; }
    public string Compor { get; set; }
}

// Ítem desplegable: el "value" viaja al servidor y el "display" es el texto que ve y elige el usuario.
public class ComboItemDTO
{
    /// <summary>
    /// Value/Display and Codigo/Nombre are independent pairs: filling one pair leaves the other
    /// empty, so the code that builds a list and the code that reads it must use the same pair.
    /// </summary>
    public string Value { get; set; } = string.Empty;
    public string Display { get; set; } = string.Empty;
    // Los nombres con que ComprobantesAdminService arma y lee sus listas.
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>Dato adicional de la fila (unidad de negocio del centro de costo, número de la tabla genérica).</summary>
    public short? Extra { get; set; }
}

public class CaeCertMetaDTO
{
    /// <summary>
    /// Success starts true, so an instance reports success unless the code that fills it sets it to
    /// false.
    /// </summary>
    public bool Success { get; set; } = true;
    public ErrorModelDTO? Error { get; set; }
    /// <summary>
    /// TieneCertificado and ContieneCuitEmpresa are stored flags, not computed here from Sujeto or
    /// CuitEmpresa.
    /// </summary>
    public bool TieneCertificado { get; set; }
    public string? Sujeto { get; set; }
    public DateTime? Vencimiento { get; set; }
    public string? CuitEmpresa { get; set; }
    public bool ContieneCuitEmpresa { get; set; }
}

// Resultado de una operación de comprobante (grabar, validar).
public class ComprobanteOpResultDTO
{
    public bool Success { get; set; } = true;
    public ErrorModelDTO? Error { get; set; }
    public string? Aviso { get; set; }

    /// <summary>
    /// Builds a success result with an optional warning and leaves Error null; a failure is built
    /// by setting Success and Error directly.
    /// </summary>
    public static ComprobanteOpResultDTO Ok(string? aviso = null) => new() { Success = true, Aviso = aviso };
}

// Ficha de uso: dónde se usa el tipo de movimiento, para decidir si se puede eliminar.
public class ComprobanteUsoDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string TablaMovimientos { get; set; }
    public int Movimientos { get; set; }
    public DateTime? PrimerUso { get; set; }
    public DateTime? UltimoUso { get; set; }
    public int Talonarios { get; set; }
    public int LineasAutoasiento { get; set; }
    public int ComportamientosActivos { get; set; }
    public bool TieneUsecase { get; set; }
    /// <summary>
    /// PuedeEliminar and MotivoNoEliminable are stored, not computed from the counters above; the
    /// code that fills this object sets them.
    /// </summary>
    public bool PuedeEliminar { get; set; }
    public string MotivoNoEliminable { get; set; }
    /// <summary>
    /// Reuses ComboItemDTO for the referencing entries and starts empty.
    /// </summary>
    public List<ComboItemDTO> ReferenciadoPor { get; set; } = new();
}

// Un ítem del informe de validación del comprobante.
public class ComprobanteValidacionDTO
{
    public ComprobanteValidacionNivel Nivel { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    /// <summary>
    /// Optional; it may stay null when the item has no scope.
    /// </summary>
    public string? Ambito { get; set; }
}

// Una línea de la bitácora del tipo de movimiento.
public class ComprobanteLogDTO
{
    public string Casous { get; set; } = string.Empty;
    public int Numero { get; set; }
    /// <summary>
    /// Fecha is a non-nullable DateTime and Hora a separate string, so the time of day travels
    /// apart from the date.
    /// </summary>
    public DateTime Fecha { get; set; }
    public string Hora { get; set; }
    public short Usuari { get; set; }
    public string UsuarioNombre { get; set; }
    public string Observ { get; set; }
}

// Paquete de migración de un tipo de movimiento (la cabecera + sus autoasientos
// y los talonarios del comprobante).
public class ComprobanteExportDTO
{
    /// <summary>
    /// Version starts at 1, and Generado is set from the local clock at construction; any later
    /// assignment, such as a deserializer reading a package, replaces both.
    /// </summary>
    public int Version { get; set; } = 1;
    public DateTime Generado { get; set; } = DateTime.Now;
    /// <summary>
    /// Cabecera, Autoasientos, Talonarios and Circuitos are initialised, so a new package has an
    /// empty header and empty lists rather than nulls.
    /// </summary>
    public ComprobanteTipoDTO Cabecera { get; set; } = new();
    public List<AutoasientoSaveDTO> Autoasientos { get; set; } = new();
    public List<ComprobanteExportTalonarioDTO> Talonarios { get; set; } = new();
    /// <summary>Circuitos de comprobantes (REGLACOMPR) en que figura el comprobante; el importador solo los cuenta.</summary>
    public List<string> Circuitos { get; set; } = new();
}

// Cómo viene cada talonario de un paquete. Solo lo identifica.
public class ComprobanteExportTalonarioDTO
{
    /// <summary>
    /// Holds identifying fields only, with no numbering state such as a last number.
    /// </summary>
    public string Nombre { get; set; }
    public string Letra { get; set; }
    public short Boca { get; set; }
    public short Numero { get; set; }
    public string Formatofiscal { get; set; }
    /// <summary>
    /// Nullable, so a missing value stays distinct from false; Circom, below, is a plain bool.
    /// </summary>
    public bool? Cohabilitada { get; set; }
    /// <summary>Circuito de comprobantes del talonario (COMPROBANTES.CIRCOM "S"/"N").</summary>
    public bool Circom { get; set; }
}

// Resultado de importar un paquete de tipo de movimiento en otra empresa.
public class ComprobanteImportResultDTO
{
    /// <summary>
    /// Success starts true, like the other result types in this file.
    /// </summary>
    public bool Success { get; set; } = true;
    public ErrorModelDTO? Error { get; set; }
    public string Codigo { get; set; }
    /// <summary>
    /// EraAlta, YaExiste and Sobrescrito are independent flags set by whoever fills the result; the
    /// two counts default to 0.
    /// </summary>
    public bool EraAlta { get; set; }
    public int AutoasientosImportados { get; set; }
    public int TalonariosVinculados { get; set; }
    /// <summary>El código destino ya existía y no se pidió sobrescribir.</summary>
    public bool YaExiste { get; set; }
    public bool Sobrescrito { get; set; }
    public string Mensaje { get; set; }
    /// <summary>
    /// Starts empty, so a result without warnings has an empty list.
    /// </summary>
    public List<string> Avisos { get; set; } = new();
}

// Permisos del operador sobre la configuración de comprobantes.
public class ComprobantePermisosDTO
{
    /// <summary>
    /// Every permission defaults to false, so an instance that has not been filled grants nothing.
    /// </summary>
    public bool AltaComprobante { get; set; }
    public bool ElimComprobante { get; set; }
    public bool ModiParametros { get; set; }
    public bool ModiComprobante { get; set; }
    public bool AltaTalonario { get; set; }
    public bool ModiTalonario { get; set; }
    public bool ElimTalonario { get; set; }
    public bool ModiAutoasiento { get; set; }
    public bool EsSupervisor { get; set; }
}

// Resultado de una operación de configuración (comportamientos, autoasiento, talonarios).
public class ConfiguracionOpResultDTO
{
    public bool Success { get; set; } = true;
    public string Codigo { get; set; } = string.Empty;
    public string? Error { get; set; }
    public string? Aviso { get; set; }
    /// <summary>
    /// Nullable, so a result can omit a version.
    /// </summary>
    public int? Version { get; set; }

    /// <summary>
    /// Ok leaves Error null and Fallo leaves Aviso null; both keep the code they get. For example,
    /// Fallo("FA", msg) yields Success false, Codigo "FA" and Error msg.
    /// </summary>
    public static ConfiguracionOpResultDTO Ok(string codigo, string? aviso = null) => new() { Success = true, Codigo = codigo, Aviso = aviso };
    public static ConfiguracionOpResultDTO Fallo(string codigo, string error) => new() { Success = false, Codigo = codigo, Error = error };
}

// Comportamiento de un comprobante con su valor.
public class ComprobantePorComportamientoDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a behaviour without a value stays null rather than empty.
    /// </summary>
    public string? Valor { get; set; }
}
