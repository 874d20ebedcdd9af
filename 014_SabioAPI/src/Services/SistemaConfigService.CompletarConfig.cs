/*
 * Builds a ComprobanteConfigDTO for one voucher type from three sources: the voucher's own row,
 * its COMPOR option text read through the GetCompor helpers, and dictionaries of system parameters
 * and user permissions. FillComprobanteConfigBase sets most properties and ends by calling
 * FillParametrosSistema, which adds settings taken from system-wide parameter rows. Separate async
 * methods each open their own database context for the given alias to add data: a purchase account
 * description, a unit name for the price column, and Usuario1/Usuario4 for a user found by login.
 * Those user lookups go through LeerFilaJsonAsync, which returns a whole row as JSON with
 * lowercase column names and text values. The account reader and the row reader log database
 * failures as warnings and return empty or unsuccessful results instead of throwing.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using QuataTia.DTOs;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SabioAPI.Services
{
    public partial class SistemaConfigService : ISistemaConfigService
    {
        /// <summary>Llena los campos comunes a ambos escenarios: los parámetros que están en el campo COMPOR del comprobante.</summary>
        private void FillComprobanteConfigBase(
            ComprobanteConfigDTO dto,
            ComprobantesModel com,
            string compor,
            Dictionary<string, ParametrosModel> parametros,
            Dictionary<string, bool> permisos)
        {
            // The trimmed code is stored in the DTO and is also used below to build per-voucher
            // permission keys such as "MODINUM" + code, so any padding from the column would make
            // those keys miss.
            string codigoComprobante = com.Codigo.Trim();

            // DATOS DEL COMPROBANTE (EN CONTCOMPRO):
            dto.Codigo = codigoComprobante;
            dto.Descripcion = com.Descri ?? string.Empty;
            dto.Etiqueta = (com.Label ?? string.Empty).Trim();     // el 3er nivel en el menú de Mecano
            dto.Tipo = com.Tipo;                                   // 1 = Venta, 2 = Compra, 0 = Otros
            dto.Signo = com.Signo ?? "+";
            dto.Tabla = com.Tabla ?? string.Empty;                 // clienweb, proveweb, cartacaface, movistock
            // Null Presup is treated as 0, so a voucher with no value counts as a budget; for
            // example Presup = 1 gives false.
            dto.EsPresupuesto = (com.Presup ?? 0) == 0;           // 0 = presupuesto, 1 = factura / comprobante
            dto.Forpag = com.Forpag;                               // si fuerza una forma de pago (field: codforpag)
            dto.Detall = com.Detall;                               // articulo, mascaraarticulo, mascarabusqueda
            dto.Tipnum = com.Tipnum;                               // si tiene la numeración 'fiscal', 'afip'
            dto.Aplica = com.Aplica;                               // pago o cobro +, -, AU, MA, NI
            dto.Tipcue = com.Tipcue;                               // cajas, proveedores, clientes, cbu
            dto.AfectaStock = com.Afestk;                          // 0 = ninguno, 1 = está, 2 = no está, 3 = está/no está
            // Only a positive Cprstk marks the voucher as committing stock; null, 0 or a negative
            // value gives false.
            dto.ComprometeStock = (com.Cprstk ?? 0) > 0;
            dto.AfectaSaldos = com.Afesal;                         // 0 = ninguno, 1 = siempre, 2 = igual capitalizado
            dto.SignoStock = com.Sigstk ?? string.Empty;           // +, -
            dto.SignoCompromisoStock = com.Sigcpr ?? string.Empty; // +, -
            dto.CerrarAlGrabar = GetComporBool(compor, "CERRAR");
            dto.TomarFocoDirectoDG = GetComporBool(compor, "FOCUSDG");
            dto.ColorFormulario = GetComporInt(compor, "FCOLOR"); // Color de FONDO del formulario off-line

            // EN LAS PESTAÑAS:
            dto.PantallaPrincipal = new ComprobantePantallaPrincipalDTO();
            dto.AbreContraCompro = GetComporBool(compor, "HACECONTRACOM");
            dto.ContraComproSilencioso = GetComporBool(compor, "CCSILENCIO");
            dto.LimiteLineas = GetComporInt(compor, "LIMLINEAS");
            // Computed once and combined with several COMPOR flags below, so those flags can only
            // be true on sale vouchers, whatever COMPOR says for a purchase or other type.
            bool esVenta = com.Tipo == (int)TipoComprobanteEnum.Venta;
            // The non-short-circuit & still reads the COMPOR flag for non-sale vouchers, but the
            // result is false for them in every case.
            dto.BloqueaFechaMayor = GetComporBool(compor, "BLOQUEARFFUT") & esVenta;
            dto.BloqueaFechaMenor = GetComporBool(compor, "BLOQUEARFPAS") & esVenta;
            dto.PrimeroArt = GetComporBool(compor, "PRIMEROART");
            dto.BajarLinea = GetComporBool(compor, "BAJARLINEA");
            dto.BotonDescripcionMemo = GetComporBool(compor, "DESCRIENMEMO");
            dto.BotonBuscadorXAtributo = GetComporBool(compor, "BUSCAXATRIBUTO");
            dto.NoPasarObservaPorRegla = GetComporBool(compor, "NOMUESTRAO");
            dto.MuestraColumnaEnUnidad = GetComporInt16(compor, "MUECOLUNIPRE");
            dto.MuestraPeso = GetComporBool(compor, "MUESTRAPESO");
            dto.PideTara = GetComporBool(compor, "PIDETARA");
            dto.ConCtaMadreN1 = GetComporBool(compor, "CTAMADRE");
            dto.Collage = com.Collage;                                  // fecha de última actualización / modificación / desarrollo
            dto.TalonarioPorDefecto = GetComporInt16(compor, "TALXDEF");
            dto.ValidaCtaAFIP = GetComporBool(compor, "VALIDACTAAFIP");
            dto.CajasHabiliStr = GetCompor(compor, "CAJASHABILI");       // codigos separados por coma
            dto.MostrarOrden = GetComporBool(compor, "MOSTRARORDEN");

            // EN LAS PESTAÑAS AVANZADO / IMPRIMIR:
            dto.AceptaExcel = GetComporBool(compor, "IMPORTEXCEL");
            dto.MuestraModos = GetComporBool(compor, "MUESTRAMODOS");
            dto.ReportePostGrabacion = GetComporInt(compor, "HACEREPO");
            dto.ImpresoraParaReportePostGrabacion = GetCompor(compor, "IMPREREPO");
            dto.EnviarPorAPI = GetComporBool(compor, "ENVIARAPI");
            dto.NoPasarNroPorRegla = GetComporBool(compor, "NOPASANRO");
            dto.ConRangoComprobante = GetComporBool(compor, "RANGOCOM");            // permite imprimir desde ej 0001-00000010 al 0001-00000015
            dto.EsPtoVta = GetComporBool(compor, "PTOVTA") & esVenta;
            // MODOSEGURO may be absent; mseg then stays null and all three safe-mode properties
            // end up false.
            parametros.TryGetValue("MODOSEGURO", out ParametrosModel? mseg);
            // The conditional binds after &&, so Boole1 is read only when the voucher is a point
            // of sale and the parameter exists. For example EsPtoVta true with Boole1 null gives
            // false.
            dto.ModoSeguro = dto.EsPtoVta && mseg != null
                    ? (mseg.Boole1 ?? false) : false;
            // Silent and password modes depend on ModoSeguro, so they can only be true when safe
            // mode itself is on. For example Boole1 true, Boole2 null and Texto1 "x" give
            // ModoSeguro true, silent false and password true.
            dto.ModoSeguroSilencioso = dto.ModoSeguro && mseg != null
                                ? (mseg.Boole2 ?? false) : false;
            dto.ModoSeguroConClave = dto.ModoSeguro && !string.IsNullOrWhiteSpace(mseg?.Texto1);
            dto.HeredaFecha = GetComporBool(compor, "HEREDAFECHA");         // permite saltear fechas con las teclas ↑ / ↓
            dto.CampoCantidadEsSoloEnteros = GetComporBool(compor, "TIPOCANTID");
            dto.ConCantid1 = GetComporBool(compor, "CANTID1") & esVenta; // COM: Cantidades ya previstas por defecto (SI/No)
            dto.HotKey = GetComporInt(compor, "PVTAHOTKEY");
            dto.CtaCteXDef = GetCompor(compor, "CTACTEXDEF");
            dto.AbreCajon = GetComporBool(compor, "ABRECAJON");
            dto.PregCobraCon = GetCompor(compor, "PREGUCOBRO");
            dto.MuestraVendedor = GetComporBool(compor, "VENDEDOR");
            dto.ConVendedorPorDefecto = GetComporBool(compor, "VENDEXDEF");
            dto.GrabaVendedor = GetComporBool(compor, "GRABAVEN");
            dto.DiasVence = GetComporInt(compor, "DIASVENCE");
            dto.DiasVenceCampo = GetComporInt16(compor, "SUMAFECVEN");
            // Only the presence of the MODOPTOVTA row matters here; none of its column values are
            // read.
            dto.SumaDiasVenceSinPreguntar = parametros.ContainsKey("MODOPTOVTA");
            dto.AvisaDeFacturasVencidas = GetComporBool(compor, "AVIFECVEN"); // COM: 'Avisar de Facturas Vencidas'
            // Any non-zero Percep value, whatever kind of perception it selects, marks the voucher
            // as carrying perceptions; null counts as 0.
            dto.LlevaPercepciones = (com.Percep ?? 0) != 0;                   // field: percep: 0: no, 1: ingresos brutos, 2: iva
            dto.CalculaPercepIIBB = GetComporBool(compor, "PERIBRTUC");
            dto.TomaPercepOriginal = GetComporBool(compor, "PERORINCR");
            dto.CalculaPercepIIBBNLP = GetComporBool(compor, "PERIBRNLP");
            dto.CalculaPercepMunicipal = GetComporBool(compor, "PERMUNTUC");
            dto.CalculaPercepIVA = GetComporBool(compor, "PERCEIVA");
            dto.ConLocalidadEntrega = GetComporBool(compor, "LOCENTREGA");     //  localidad de entrega asociada
            dto.PercibeArticulosPermitidos = GetComporBool(compor, "PERCEXART");
            // Unlike the & checks above, && skips reading VERRENTA when the voucher is not a sale,
            // but the outcome is the same false.
            dto.MuestraRentabilidad = dto.Tipo == (int)TipoComprobanteEnum.Venta && GetComporBool(compor, "VERRENTA"); // COM: 'Ver Rentabilidad [ ] Rentabilidad Mínima' -> VERRENTA
            dto.MuestraListas = GetComporBool(compor, "LISTA");
            dto.ListasXLinea = GetComporBool(compor, "LISTAXLINEA");
            dto.CampoCtaParaListaPorDefecto = GetComporInt(compor, "LISXCLI");
            dto.ForzarListas = GetComporBool(compor, "FORZARLISTAS");
            dto.PrecioBloqueado = GetComporBool(compor, "BLOQUEARPREUNI");
            dto.SoloSubePrecio = GetComporBool(compor, "BLOQSUBEPRE");
            dto.MontoLimite = GetComporDecimal(compor, "LIMIMONTO"); // (DECIMAL al final)
            dto.MonedaXDefecto = GetComporInt16(compor, "MONEDAXDEF");
            dto.AceptaMontoCero = GetComporBool(compor, "MONTOCERO");
            dto.ForPagXDef = GetComporInt(compor, "FORPAGXDEF");
            dto.ForPagXCta = GetComporInt(compor, "FORPAGXCTA");
            dto.MuestraPrecioFinal = GetComporBool(compor, "PREFINAL");       // COM: 'Ver columna con precios finales'
            dto.BloqueaLineaEnCero = GetComporBool(compor, "BLOQLINCERO");    // COM: 'Bloquear línea de art / serv / cpto en cero'
            dto.ValidaMaximaBonificacion = GetComporBool(compor, "MAXIMA_BONI");
            dto.RecalPrecPorRegla = GetComporBool(compor, "RECALPRE");
            dto.RecalPrecAPartirDeOtro = GetComporBool(compor, "REPREOTRO");  // recalcular en función de otro comprobante
            dto.PermiteDtosGenerales = GetComporBool(compor, "DTOGRAL");
            dto.RentabilidadMinima = GetComporDecimal(compor, "RENTAMINI");   // rentabilidad min porc (DECIMAL al final)
            dto.MostrarColumnaDeDescuentos = GetComporBool(compor, "VERDTOS");
            dto.AlRecalcularNoTocarDtos = GetComporBool(compor, "RESINDTO");
            dto.TraerSoloNoVencidosPorRegla = GetComporBool(compor, "NOVENCIREGLA");
            dto.SoloListasXTipoPresupuesto = GetComporBool(compor, "LISTASOLOPRE");
            dto.PrecioEditable = GetComporBool(compor, "PRECIOEDITABLE");
            // The same DESCUENTO key is read again further down as text into ComproDescuento, so
            // one COMPOR entry feeds both a flag and a code.
            dto.MuestraDescuento = GetComporBool(compor, "DESCUENTO");
            dto.DescuentoXLinea = GetComporBool(compor, "DESCXLIN");
            dto.MuestraObsolmedornes = GetComporBool(compor, "OBSERV");
            dto.ObsolmedornesObligatorias = GetComporBool(compor, "OBSERVOBLIG");
            dto.MuestraMoneda = GetComporBool(compor, "MONEDA");
            dto.MonedaEditable = GetComporBool(compor, "MONEDAEDITABLE");
            dto.SolapaHijos = GetComporBool(compor, "SOLAPAHIJOS");
            dto.ModiHijos = GetComporBool(compor, "MODIHIJOS");              // 'Hijos Modificables'
            dto.NOImprimeHijos = GetComporBool(compor, "NOIMPHIJOS");
            dto.NOImprimePadres = GetComporBool(compor, "NOIMPPADRE");
            dto.SignoHijosOpuesto = GetComporBool(compor, "SIGNOHIJOS");
            dto.PasaSoloHijos = GetComporBool(compor, "PASAHIJOS");
            dto.NoDuplicarArticulos = GetComporBool(compor, "NODUPLIART");
            dto.ResumirYOcultarArticulos = GetComporBool(compor, "RESUMIRART");
            dto.BuscadorArtNoExacto = GetComporBool(compor, "BUSNOEXACTO");
            dto.Pasar_a_Historico = GetComporBool(compor, "PASAHISTO");
            dto.BotonCantidadesHistoricas = GetComporBool(compor, "BOTCANHIS");
            dto.NoAgregarLineasPorRegla = GetComporBool(compor, "NOLINREGLA");
            dto.SoloCantidadesMenorIgualPorRegla = GetComporBool(compor, "CANMAXREGLA");
            dto.NoCambiarArticuloPorRegla = GetComporBool(compor, "NOARTREGLA");
            dto.NoCargarAManoSiTieneReglaDeOtro = GetComporBool(compor, "NOMANOREGLA");
            dto.PasaCeroPorRegla = GetComporBool(compor, "CEROREGLA");
            dto.ValidaUnidadVentaArticulo = GetComporBool(compor, "VALUNIVTA");
            dto.MuestraDepositos = GetComporBool(compor, "VERDEPOSI");
            dto.DepositoXDef = GetComporInt(compor, "DEPOXDEF");
            dto.SinCtrlStock = GetComporBool(compor, "SINCTRLSTK");
            dto.BotonStkDep = GetComporBool(compor, "BOTONSTKDEP");
            dto.CargaPrecioXBulto = GetComporBool(compor, "BOTONBULTOS");
            // NROSERIE gates the serial-number properties here and again in FillParametrosSistema,
            // where the same parameter's Boole1/Boole2 are copied into ExigeNrosSeries and
            // PermiteSeriesParciales.
            bool usaNrosSerie = GetComporBool(compor, "NROSERIE");
            // Without a BUSCUENTAS row, or with Boole1 null, the account search does not show
            // addresses.
            dto.BuscadorCuentasConDomicilio = parametros.TryGetValue("BUSCUENTAS", out ParametrosModel? buscuentas)
                                ? (buscuentas.Boole1 ?? false) : false;
            // The lookup result is ignored; nroSeries stays null when the row is missing, and the
            // ?. below then yields false.
            parametros.TryGetValue("NROSSERIES", out ParametrosModel? nroSeries);
            dto.ConNrosSerie = usaNrosSerie
                                ? (nroSeries?.Boole1 ?? false) : false;
            dto.ControlarSerialesNegativos = usaNrosSerie
                                ? (nroSeries?.Boole2 ?? false) : false;
            // Like MODOPTOVTA, only the existence of the PICKTRAZA row is checked.
            dto.LeeDataMatrixTrazable = parametros.ContainsKey("PICKTRAZA");

            dto.ConNroDespacho = GetComporBool(compor, "NRODESPACHO");

            dto.AceptaCantidadDePresentacion = GetComporBool(compor, "CANXPRE");
            // CodigoBalanza is assigned only when CODIBARRAS exists with Boole1 exactly true; in
            // any other case this method leaves the property as it was.
            if (parametros.TryGetValue("CODIBARRAS", out ParametrosModel? cbParam) && cbParam.Boole1 == true)
            {
                // Prefijo drops trailing zeros using the es-AR culture, so Numer1 = 20.00 becomes
                // "20". LargoTotal truncates Numer2, and the two lengths come from trimmed text,
                // so " 5 " gives 5 and non-numeric or null text gives 0.
                dto.CodigoBalanza = new CodigoBalanzaDTO
                {
                    Prefijo = cbParam.Numer1?.ToString("0.##########", CultureInfo.GetCultureInfo("es-AR")) ?? string.Empty,
                    LargoTotal = (int)(cbParam.Numer2 ?? 0),
                    LargoCodigo = int.TryParse(cbParam.Texto1?.Trim(), out var lc) ? lc : 0,
                    LargoDigitoVerificador = int.TryParse(cbParam.Texto2?.Trim(), out var ld) ? ld : 0
                };
            }
            dto.MuestraStkEnReglas = GetComporBool(compor, "MUESTKREGLA");
            dto.ValidaStkEnReglas = GetComporBool(compor, "VALSTKREGLA");
            dto.VerUbicacionXLinea = GetComporBool(compor, "VERUBICAR");
            // CENCOS is read again below into MuestraCentroCosto, so both properties always hold
            // the same value.
            dto.CenCosXLinea = GetComporBool(compor, "CENCOS");
            dto.CenCosGral = GetComporBool(compor, "CCGRAL");
            dto.FiltraCentrosPorCuenta = GetComporBool(compor, "FILCENTRO");
            dto.FiltraCentrosPorTipo = GetComporBool(compor, "FILCCTIPO");
            dto.CenCosDelAuto = GetComporBool(compor, "CCDELAUTO");
            dto.PideNroCAI = GetComporBool(compor, "PIDECAI");
            dto.MuestraCheckActCosto = GetComporBool(compor, "MUEACTCOS");
            dto.NoHaceRetencion = GetComporBool(compor, "NORETEMENSUAL");
            dto.ComproRecargo = GetCompor(compor, "RECARGO");
            dto.ComproDescuento = GetCompor(compor, "DESCUENTO");
            dto.ListaCobPag = GetCompor(compor, "LISTACOBPAG");
            dto.AceptaDtosConIVA = GetComporBool(compor, "DTOSIVA");
            dto.AplicaACuentaEspecifica = GetCompor(compor, "APLICAACUENTA");
            dto.AplicaDtosORecargosAuto = GetComporBool(compor, "APLICADTOAUTO");
            dto.CajaXDefecto = GetComporInt16(compor, "CAJAXDEFECTO");
            dto.MuestraFechaVencimiento = GetComporBool(compor, "MUESTRAFECVEN");
            dto.EsProvisorio = GetComporBool(compor, "ESPROVISORIO");
            dto.AceptaProvisoriosCodigo = GetCompor(compor, "ACEPTAPROVI");
            dto.ConFechaDeEntrega = GetComporBool(compor, "FECHA_E");
            dto.ControlaLimiteCreditoCtaCte = GetComporBool(compor, "CTRLIMCTA");
            dto.ConTransportes = GetComporBool(compor, "TRANSPORTE");
            dto.CampoDelTransporte = GetComporInt16(compor, "TRANSCAMPO");
            dto.PideDomicilioCuenta = GetComporBool(compor, "PIDEDOMCTA");
            dto.PideObra = GetComporBool(compor, "PIDEOBRA");
            dto.ObraSinCuenta = GetComporBool(compor, "OBRASINCTA");
            dto.ListaSinObra = GetComporInt16(compor, "LISXSINOBRA");
            dto.ValidaAplicacionXObra = GetCompor(compor, "VALAPXOBRA");
            dto.OcultaPrecios = GetComporBool(compor, "SINPRECIOS");
            dto.MuestraEstados = GetCompor(compor, "MUESTADOS");
            dto.EstadoPermitido = GetCompor(compor, "ESTPERMI");
            dto.EstadoDeImpresion = GetComporInt(compor, "IMPRIESTADO");
            dto.SoloPreparadosPorRegla = GetComporBool(compor, "SOLOPREPAR");
            dto.AceptaRemitoCarnico = GetComporBool(compor, "ACEPTAREMCAR");
            dto.ActualizaCarrito = GetComporBool(compor, "ESCARRITO");
            dto.EstadoACambiar = GetComporInt16(compor, "ESTCAMBIA");
            dto.MuestraDtosXPagoATermino = GetComporBool(compor, "VERDTOXCOB");
            dto.MuestraColores = GetComporBool(compor, "VERCOLORES");
            dto.SinSaldo = GetComporBool(compor, "SINSALDO");
            dto.MuestraFormaPago = GetComporBool(compor, "FOPAGO");
            dto.MuestraCentroCosto = GetComporBool(compor, "CENCOS");

            /* --- los PERMISOS (que están en POLÍTICAS) según el campo 'TESORERI': --- */
            dto.PermiteCambiarVendedor = TienePermisoComoEscritorio(permisos, "CAMBIA_VEN");
            dto.PermiteCambiarListaPrecios = TienePermisoComoEscritorio(permisos, "CAMBLISPRE");
            // For code "FAC" the per-voucher key is "MODINUMFAC"; either that key or the general
            // MODINUMCOM being true grants it.
            dto.PermiteModificarNumero = permisos.GetValueOrDefault("MODINUMCOM", false) || permisos.GetValueOrDefault($"MODINUM{codigoComprobante}", false);
            dto.PermiteEditarPrecio = permisos.GetValueOrDefault("EDITPRECIO", false) || permisos.GetValueOrDefault($"EDITPRE{codigoComprobante}", false);
            // The discount permission has only a general key, while the one below has only a
            // per-voucher key, for example "CARDTO-FAC".
            dto.PermiteModificarDescuento = permisos.GetValueOrDefault("MODIDESCU", false);
            dto.PermiteCargarDtoCobPag = permisos.GetValueOrDefault($"CARDTO-{codigoComprobante}", false);
            // The per-voucher keys for reprinting and changing state use a hyphen after a
            // six-letter prefix, for example "REICOM-FAC" and "CAMEST-FAC".
            dto.PermiteReimprimirComprobante = TienePermisoComoEscritorio(permisos, "REIMCOMPRO") || permisos.GetValueOrDefault($"REICOM-{codigoComprobante}", false);
            dto.PermiteCambiarFormaPago = TienePermisoComoEscritorio(permisos, "CAMBFORPAG");
            dto.PermiteCambiarEstado = TienePermisoComoEscritorio(permisos, "CAMBESTADO") || permisos.GetValueOrDefault($"CAMEST-{codigoComprobante}", false);

            // These three are fixed values and do not depend on COMPOR or the voucher row.
            dto.SeImprime = true;
            dto.EsFiscal = false;         // siempre FALSE
            dto.Estilo = com.Estilo ?? 0; // 0 es Plantilla estandar (VB6)
            // Joins both observation fields with a space and trims the result, so Obser1 "A " with
            // Obser2 null gives "A", and both null give an empty string.
            dto.ObsolmedornPorDefecto = $"{com.Obser1?.Trim()} {com.Obser2?.Trim()}".Trim();

            // Runs last and writes a separate set of properties taken from system parameter rows;
            // it also reads COMPOR again for NROSERIE.
            FillParametrosSistema(dto, compor, parametros);
        }

        /// <summary>
        /// Devuelve descripción de la cuenta de compras del autoasiento de un comprobante (Codimp=1,Unineg=1).
        /// Se usa en el Web de Compras.
        /// Mientras en el Web de Ventas se usa la Descripción del Componente.
        /// </summary>
        private async Task<string> ObtenerDescripcionCuentaComprasAsync(string alias, string codigoComprobante, short unineg)
        {
            // Any failure, including a missing alias or a database error, ends in the catch below
            // and returns an empty string, the same result as when no account is found.
            try
            {
                // Each call opens and disposes its own context for the alias, so the two queries
                // below share one connection scope.
                await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
                // A unit value of 0 or below falls back to unit 1.
                short uni = unineg > 0 ? unineg : (short)1;
                // Takes the first autoasiento row of this voucher with Codimp 1; a null account
                // column becomes an empty string after the trim below.
                string? cuentaRaw = await db.Autoasiento.AsNoTracking()
                    .Where(a => a.Compro == codigoComprobante && a.Unineg == uni && a.Codimp == 1)
                    .Select(a => a.Cuenta)
                    .FirstOrDefaultAsync();
                string cuenta = cuentaRaw?.Trim() ?? string.Empty;
                // Only a 12-character account that does not end in "0000" is looked up. For
                // example "110101000000" returns empty, while "110101000123" goes on to the chart
                // of accounts.
                if (cuenta.Length != 12 || cuenta.EndsWith("0000", StringComparison.Ordinal))
                {
                    return string.Empty;
                }
                string? desc = await db.Plancuentas.AsNoTracking()
                    .Where(p => p.Cuenta == cuenta)
                    .Select(p => p.Descri)
                    .FirstOrDefaultAsync();
                // An account that is not found in the chart of accounts also yields an empty
                // string.
                return desc?.Trim() ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Logged as a warning with the voucher code and alias, and not rethrown.
                MyLogger.logger.Warning(ex, "No se pudo leer la cuenta de compras del autoasiento de {Compro} (alias {Alias}).", codigoComprobante, alias);
                return string.Empty;
            }
        }

        /// <summary>Completa el nombre de la unidad de la columna de unidad de precio al que apunta Muecolunipre.</summary>
        private async Task CompletarNombreUnidadColumnaAsync(ComprobanteConfigDTO dto, string alias)
        {
            // A value of 0 means no unit column is shown, so the database is not queried and the
            // name is left unchanged.
            if (dto.MuestraColumnaEnUnidad == 0)
            {
                return;
            }
            // Unlike the account reader, this method has no try/catch, so a database error
            // propagates to the caller.
            await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
            // A unit number with no row gives an empty name instead of null.
            dto.MuestraColumnaEnUnidad_Nombre = (await db.Unidades.AsNoTracking()
                .Where(u => u.Numero == dto.MuestraColumnaEnUnidad)
                .Select(u => u.Nombre)
                .FirstOrDefaultAsync())?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Completa Plan.Usuario1 - Usuario4 en el primer ComprobanteConfigDTO que se haya seleccionado.
        /// Este dato se necesita al grabar para completar Plan.Usuario1 y Plan.Usuario4 de comprobantes que lleven
        /// Plan.Usuario1 o Plan.Usuario4 en ordenes en lugar de Plan.Imputa1... que está configurable.
        /// El UNICO comprobante que usa este dato actualmente es el REMITO DE VENTA PRELIMINAR (REMP).
        /// </summary>
        private async Task CompletarDatosUsuarioAsync(ComprobanteConfigDTO dto, string alias)
        {
            // Both start empty; the later branches rely on vendedorDet staying empty when the flag
            // is off or the parameter read fails.
            string vendedorDet = "";
            string decision = "";
            // Only when this flag is set is the DETVENDEXUSUARIO parameter read to get the login
            // of the user whose data is copied.
            if (dto.DetVendedorUsuariosXAgenci)
            {
                // Parameter lookups return a row with lowercase column names, which is why
                // "texto1" is looked up in lowercase.
                ConsultaJSONResponse paraResp = await ObtenerParametroRapidoAsync(alias, "DETVENDEXUSUARIO");
                if (paraResp.EjecucionExitosa == true && paraResp.RegistroJSON != null)
                {
                    // Values come from a dictionary of strings, so each JSON property is a string
                    // or null; GetString then returns null and the result is an empty string.
                    vendedorDet = paraResp.RegistroJSON.RootElement.TryGetProperty("texto1", out JsonElement voj) ? voj.GetString()?.Trim() ?? "" : "";
                }
            }
            // With no login, both fields are cleared. When a login exists but the user is not
            // found or decision is not "1", Usuario1 and Usuario4 are left with whatever values
            // they already had.
            if (!string.IsNullOrEmpty(vendedorDet))
            {
                ConsultaJSONResponse usrResp = await ObtenerUsuarioAsync(alias, vendedorDet);
                if (usrResp.EjecucionExitosa == true && usrResp.RegistroJSON != null)
                {
                    decision = usrResp.RegistroJSON.RootElement.TryGetProperty("decision", out JsonElement decj) ? decj.GetString()?.Trim() ?? "" : "";
                    // The comparison is on the text after trimming, so only a value that reads
                    // exactly "1" copies the user's fields.
                    if (decision == "1")
                    {
                        dto.Usuario1 = usrResp.RegistroJSON.RootElement.TryGetProperty("usuario1", out JsonElement u1j) ? u1j.GetString()?.Trim() ?? "" : "";
                        dto.Usuario4 = usrResp.RegistroJSON.RootElement.TryGetProperty("usuario4", out JsonElement u4j) ? u4j.GetString()?.Trim() ?? "" : "";
                    }
                }
            }
            else
            {
                dto.Usuario1 = "";
                dto.Usuario4 = "";
            }
        }

        /// <summary>La fila de PARAMETROS de <paramref name="codigo"/>, como JSON (columnas en minúscula, valores en texto).</summary>
        private Task<ConsultaJSONResponse> ObtenerParametroRapidoAsync(string alias, string codigo)
        {
            // nameof passes the model property name, which LeerFilaJsonAsync maps to the real
            // column name through the EF model.
            return LeerFilaJsonAsync<ParametrosModel>(alias, nameof(ParametrosModel.Codigo), codigo);
        }

        /// <summary>La fila de USUARIOS cuyo login es <paramref name="login"/>, como JSON (columnas en minúscula, valores en texto).</summary>
        private Task<ConsultaJSONResponse> ObtenerUsuarioAsync(string alias, string login)
        {
            // Same as the parameter lookup, but on the users table, matching by login.
            return LeerFilaJsonAsync<UsuariosModel>(alias, nameof(UsuariosModel.Login), login);
        }

        /// <summary>
        /// Lee entera (todas sus columnas, estén o no en el modelo) la primera fila de la tabla de <typeparamref name="TModel"/>
        /// cuya columna <paramref name="propiedad"/> vale <paramref name="valor"/>. Sin fila: exitosa y sin registro; con error: no exitosa.
        /// </summary>
        private async Task<ConsultaJSONResponse> LeerFilaJsonAsync<TModel>(string alias, string propiedad, string valor)
        {
            // Any exception, including a model type or property unknown to the EF model, ends in
            // the catch and comes back as EjecucionExitosa = false.
            try
            {
                // The context supplies both the model metadata and the connection; disposing it at
                // the end of the method releases them.
                await using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
                // Table and column names come from the EF mapping and not from the model's
                // property names, so renamed columns still resolve.
                var entidad = db.Model.FindEntityType(typeof(TModel));
                // The SQL generation helper delimits the names in the syntax of the database
                // provider in use.
                var sql = db.GetService<Microsoft.EntityFrameworkCore.Storage.ISqlGenerationHelper>();
                string tabla = sql.DelimitIdentifier(entidad.GetTableName());
                string columna = sql.DelimitIdentifier(entidad.FindProperty(propiedad).GetColumnName());

                // A raw DbCommand needs an open connection, and the connection is taken from the
                // context and opened explicitly here.
                System.Data.Common.DbConnection cn = db.Database.GetDbConnection();
                await cn.OpenAsync();
                using System.Data.Common.DbCommand cmd = cn.CreateCommand();
                // SELECT * returns every column in the table, including ones the EF model does not
                // map; the searched value goes in as the @valor parameter and not as text in the
                // SQL.
                cmd.CommandText = $"SELECT * FROM {tabla} WHERE {columna} = @valor";
                System.Data.Common.DbParameter par = cmd.CreateParameter();
                par.ParameterName = "@valor";
                par.Value = valor;
                cmd.Parameters.Add(par);

                using System.Data.Common.DbDataReader rd = await cmd.ExecuteReaderAsync();
                // No match is still a success, but without RegistroJSON, so callers must check for
                // null as well as EjecucionExitosa.
                if (!await rd.ReadAsync())
                {
                    return new ConsultaJSONResponse { EjecucionExitosa = true };
                }

                // Only the first row read is used, even if several rows match.
                var fila = new Dictionary<string, string?>();
                for (int i = 0; i < rd.FieldCount; i++)
                {
                    // Column names are trimmed and lowercased, so two names that differ only in
                    // case keep the last value. Nulls stay JSON null, and values are formatted
                    // with the invariant culture, so the decimal 12.5 becomes "12.5".
                    fila[rd.GetName(i).Trim().ToLowerInvariant()] = rd.IsDBNull(i) ? null : Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture);
                }

                // The dictionary is serialized into a JsonDocument whose properties are all
                // strings or null.
                return new ConsultaJSONResponse { EjecucionExitosa = true, RegistroJSON = JsonSerializer.SerializeToDocument(fila) };
            }
            catch (Exception ex)
            {
                // Logs the model type, the searched value and the alias before returning the
                // unsuccessful response.
                MyLogger.logger.Warning(ex, "No se pudo leer {Tabla} ({Valor}) en {Alias}", typeof(TModel).Name, valor, alias);
                return new ConsultaJSONResponse { EjecucionExitosa = false };
            }
        }

        /// <summary>
        /// Called at the end of FillComprobanteConfigBase with the same COMPOR and parameters. Each
        /// block writes its properties only when its parameter row exists, except that the expiry
        /// warning days default to 60.
        /// </summary>
        private static void FillParametrosSistema(
            ComprobanteConfigDTO dto,
            string compor,
            Dictionary<string, ParametrosModel> parametros)
        {
            // AVISFECVEN
            if (parametros.TryGetValue("AVISFECVEN", out ParametrosModel? avisFechaVencimiento))
            {
                // A null Numer1 gives 60 days, and a fractional value is truncated, so 30.7 gives
                // 30.
                dto.DiasAvisoVencimiento = (int)(avisFechaVencimiento.Numer1 ?? 60);
                dto.RequiereClaveAvisoVencimiento = !string.IsNullOrWhiteSpace(avisFechaVencimiento.Texto1);
                dto.AvisaVencimientoPorEmision = avisFechaVencimiento.Boole2 ?? false;
            }
            else
            { // Se establece en 60 (en este en particular, en todos los demás parámetros se establece en false).
                dto.DiasAvisoVencimiento = 60;
            }

            // CLALIMICTA
            if (parametros.TryGetValue("CLALIMICTA", out ParametrosModel? claveLimiteCreditoPedido))
            {
                // Needs Boole1 explicitly false and a non-empty Texto1. A null Boole1 is treated
                // as true, so the result is false; for example Boole1 false with Texto1 "x" gives
                // true.
                dto.RequiereClaveParaLimiteCredito = ((claveLimiteCreditoPedido.Boole1 ?? true) == false && !string.IsNullOrEmpty(claveLimiteCreditoPedido.Texto1));
            }

            // ARTSOBREFA
            if (parametros.TryGetValue("ARTSOBREFA", out ParametrosModel? artSobreFacturacion))
            {
                dto.UsaSobreFacturacion = artSobreFacturacion.Boole1 ?? false;
                // The article codes, percentage and voucher code are filled only when over-billing
                // is enabled; otherwise they keep their earlier values.
                if (dto.UsaSobreFacturacion)
                {
                    dto.CodArtSobreFac = artSobreFacturacion.Texto1?.Trim() ?? string.Empty;
                    dto.CodArtGastosSobreFac = artSobreFacturacion.Texto2?.Trim() ?? string.Empty;
                    dto.PorcenSobreFac = artSobreFacturacion.Numer1 ?? decimal.Zero;
                    dto.CodComSobreFac = artSobreFacturacion.Memo1?.Trim() ?? string.Empty;
                }
            }

            // REGLACOMPR
            if (parametros.TryGetValue("REGLACOMPR", out ParametrosModel? reglaComp))
            {
                dto.ReglasComprobantes = reglaComp.Texto1?.Trim() ?? string.Empty;
                // Null, zero or negative day counts fall back to 90, and positive values are
                // truncated, so 45.9 gives 45.
                dto.DiasReglasNoContable = reglaComp.Numer1 is not null && reglaComp.Numer1 > decimal.Zero ? (int)reglaComp.Numer1.Value : 90;
                dto.DiasReglasContable = reglaComp.Numer2 is not null && reglaComp.Numer2 > decimal.Zero ? (int)reglaComp.Numer2.Value : 90;
            }

            // ENVIAR-PDF
            if (parametros.TryGetValue("ENVIAR-PDF", out ParametrosModel? envPDF))
            {
                dto.SeEnviaMail = envPDF.Boole1 ?? false;
                dto.NoPreguntaSiEnviaMail = envPDF.Boole2 ?? false;
                // Only a value exactly equal to 1 enables each copy to the seller; null or any
                // other number gives false.
                dto.EnviarCopiaAlVendedor = envPDF.Numer1 == decimal.One;
                dto.EnviarSoloCopiaAlVendedor = envPDF.Numer2 == decimal.One;
            }

            // NROSSERIES
            bool usaNrosSerie = GetComporBool(compor, "NROSERIE");
            if (usaNrosSerie && parametros.TryGetValue("NROSSERIES", out ParametrosModel? nroSeries))
            {
                dto.ExigeNrosSeries = nroSeries.Boole1 ?? false;
                dto.PermiteSeriesParciales = nroSeries.Boole2 ?? false;
            }

            // STKBUSARTI
            if (parametros.TryGetValue("STKBUSARTI", out ParametrosModel? stkBuscUsarti))
            {
                dto.BuscadorArtConStock = stkBuscUsarti.Boole1 ?? false;
                dto.BuscadorArtConMarca = stkBuscUsarti.Boole2 ?? false;
                // Rubros and customer discounts depend on the numeric columns being exactly 1,
                // while tipos depends on Texto1 trimming to "1".
                dto.BuscadorArtConRubros = stkBuscUsarti.Numer2 == 1;
                dto.BuscadorArtConTipos = string.Equals(stkBuscUsarti.Texto1?.Trim(), "1", StringComparison.Ordinal);
                dto.BuscadorArtMuestraDtosCliente = stkBuscUsarti.Numer1 == 1;
            }

            // EDITARRETE
            if (parametros.TryGetValue("EDITARRETE", out ParametrosModel? editarRetePercep))
            {
                // Records that the row exists, so callers can tell an absent parameter apart from
                // one whose Boole1 is false or null.
                dto.EditarRetencionParametroExiste = true;
                dto.EditarRetencionBoole1 = editarRetePercep.Boole1 ?? false;
                dto.EditarRetencionNumer1 = editarRetePercep.Numer1 ?? decimal.Zero;
            }
        }
    }
}
