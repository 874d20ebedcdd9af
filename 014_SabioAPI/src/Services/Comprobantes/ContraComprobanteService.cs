/*
 * After a source voucher has been saved, works out whether it triggers a counter-voucher, and
 * either returns what the web needs to open it or, in silent mode, saves it directly. Each public
 * entry point, one per source table, wraps a core method whose exceptions become a not-generated
 * result. The core reads the alias claim, resolves the destination from the catalog, reads the
 * source's account, builds the result with NuevoResultado and, if silent, passes that same DTO to
 * a generation method that fills in Generado, IdGenerado or Error. A null result means there is
 * nothing to report.
 */
using SabioAPI.Services.Domain;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Genera el contra-comprobante que un comprobante grabado dispara: el que indica su configuracion (Contra)
    /// cuando su comportamiento lleva HACECONTRACOM. El comprobante de origen queda intacto.
    ///
    /// Si el origen es silencioso (CCSILENCIO) el contra-comprobante se graba directo; si no, se devuelve lo
    /// necesario para abrirlo desde la web.
    ///
    /// Si el contra-comprobante no se pudo grabar, el origen queda grabado igual y el resultado vuelve no generado
    /// con el motivo, para hacerlo a mano.
    /// </summary>
    public class ContraComprobanteService : ServiceErrorBase, IContraComprobanteService
    {
        /// <summary>
        /// These names are stored as OrigenTabla in the result. MOVCONTABLES is also compared with
        /// the catalog's Tabla to decide whether the destination is an accounting voucher.
        /// </summary>
        private const string TablaNoContables = "MOVNOCONTABLES";
        private const string TablaContables = "MOVCONTABLES";

        /// <summary>
        /// When the destination's Libiva equals this value, every generated accounting line is
        /// flagged as discriminating IVA, whatever the account says.
        /// </summary>
        private const short LibIvaNinguno = 3;

        /// <summary>El comprobante a generar, si va en silencio y si hay regla para el par.</summary>
        private sealed record Destino(ComprobantesModel Def, bool Silencioso, bool HayRegla);

        /// <summary>
        /// The accessor supplies the Alias claim, which selects the database and config set, and
        /// the UserId claim, which is used to choose a talonario. All database contexts are
        /// short-lived and created per alias from the factory.
        /// </summary>
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor;
        private readonly ISabioDbContextFactory dbFactory;
        private readonly ISistemaConfigService configService;
        private readonly IComprobantesNoContablesService noConService;
        private readonly IComprobantesContablesService conService;

        public ContraComprobanteService(
            Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            ISistemaConfigService sistemaConfigService,
            IComprobantesNoContablesService comprobantesNoContablesService,
            IComprobantesContablesService comprobantesContablesService)
        {
            this.httpContextAccessor = httpContextAccessor;
            dbFactory = sabioDbContextFactory;
            configService = sistemaConfigService;
            noConService = comprobantesNoContablesService;
            conService = comprobantesContablesService;
        }

        /// <summary>
        /// Entry point for a saved non-accounting voucher, identified by its Numint in
        /// Movnocontables. The catch stops an error raised after the source was saved from reaching
        /// the caller. It returns ErrorInesperado instead, which is flagged as silent and not
        /// generated.
        /// </summary>
        public async Task<ContraComprobanteResultadoDTO?> ProcesarTrasNoConAsync(string comproOrigen, int numint)
        {
            try
            {
                return await ProcesarTrasNoConCoreAsync(comproOrigen, numint);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex,
                    "ContraComprobante: error inesperado después de grabar {Compro} {Numint}", comproOrigen, numint);
                return ErrorInesperado(comproOrigen, numint, TablaNoContables);
            }
        }

        /// <summary>
        /// Entry point for a saved accounting voucher, identified by its asient in Movcontables,
        /// with the same catch-all behaviour as the non-accounting entry.
        /// </summary>
        public async Task<ContraComprobanteResultadoDTO?> ProcesarTrasVenComAsync(string comproOrigen, int asient)
        {
            try
            {
                return await ProcesarTrasVenComCoreAsync(comproOrigen, asient);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex,
                    "ContraComprobante: error inesperado después de grabar {Compro} {Asient}", comproOrigen, asient);
                return ErrorInesperado(comproOrigen, asient, TablaContables);
            }
        }

        #region no contables

        private async Task<ContraComprobanteResultadoDTO?> ProcesarTrasNoConCoreAsync(string comproOrigen, int numint)
        {
            var alias = ObtenerAlias();
            // A missing alias (no HttpContext, user or claim), a non-positive id or a blank code
            // all mean nothing is reported.
            if (alias == null || numint <= 0 || string.IsNullOrWhiteSpace(comproOrigen))
                return null;

            Destino? destino;
            try
            {
                // Configuration failures are caught here, separately from the outer catch, so they
                // log and return null instead of producing the ErrorInesperado message.
                destino = await ResolverDestinoAsync(alias, comproOrigen);
            }
            catch (Exception ex)
            {
                // No se pudo leer la configuracion: se deja pasar en silencio y se cuenta en el log.
                MyLogger.logger.Error(ex,
                    "ContraComprobante: no se pudo leer la configuración de {Compro}", comproOrigen);
                return null;
            }

            if (destino == null)
                return null;

            // The source's account comes from a context that is disposed before generation, which
            // opens its own context. If the row is not found, FirstOrDefaultAsync leaves the
            // account at 0.
            int cuenta;
            await using (var db = dbFactory.CreateDbContext(alias))
            {
                cuenta = await db.Movnocontables.AsNoTracking()
                    .Where(m => m.Numint == numint)
                    .Select(m => m.Ctacte)
                    .FirstOrDefaultAsync();
            }

            // false marks the source as non-accounting, which lets NuevoResultado set
            // AbrirPorRegla when a rule exists.
            var dto = NuevoResultado(destino, comproOrigen, numint, TablaNoContables, false, cuenta);

            // When the source is not silent, the result carries only what is needed to open the
            // destination form, and Generado is never set.
            if (!destino.Silencioso)
                return dto;

            // The generation methods report their outcome by writing into dto. If one throws, the
            // destination data already in dto is kept and only Generado and Error are overwritten.
            try
            {
                // Un no contable que genera un comprobante contable se graba en su modulo, con su propio grabado.
                if (dto.DestinoEsContable)
                    await GenerarContableDesdeNoConAsync(alias, comproOrigen, numint, destino, dto);
                else
                    await GenerarNoConDesdeNoConAsync(alias, comproOrigen, numint, destino, dto);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex,
                    "ContraComprobante: falló {Destino} desde {Compro} {Numint}", dto.Codigo, comproOrigen, numint);
                dto.Generado = false;
                // The user-facing message from the exception is preferred, falling back to a
                // generic text when there is none.
                dto.Error = ObtenerMensajeUsuario(ex) ?? "Error inesperado al grabarlo.";
            }

            return dto;
        }

        /// <summary>
        /// Mirrors the non-accounting core for Movcontables, but never saves anything. In silent
        /// mode it only explains that the counter-voucher has to be made by hand.
        /// </summary>
        private async Task<ContraComprobanteResultadoDTO?> ProcesarTrasVenComCoreAsync(string comproOrigen, int asient)
        {
            var alias = ObtenerAlias();
            if (alias == null || asient <= 0 || string.IsNullOrWhiteSpace(comproOrigen))
                return null;

            Destino? destino;
            try
            {
                destino = await ResolverDestinoAsync(alias, comproOrigen);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex,
                    "ContraComprobante: no se pudo leer la configuración de {Compro}", comproOrigen);
                return null;
            }

            if (destino == null)
                return null;

            int cuenta;
            await using (var db = dbFactory.CreateDbContext(alias))
            {
                cuenta = await db.Movcontables.AsNoTracking()
                    .Where(m => m.Asient == asient)
                    .Select(m => m.Ctacte)
                    .FirstOrDefaultAsync();
            }

            // true marks the source as accounting, so AbrirPorRegla is always false for this path.
            var dto = NuevoResultado(destino, comproOrigen, asient, TablaContables, true, cuenta);

            if (!destino.Silencioso)
                return dto;

            // Desde un comprobante contable todavia no se genera: se avisa para hacerlo a mano.
            dto.Generado = false;
            // DescriCorta is trimmed here to name the destination, for example "FAC-Factura" when
            // the catalog gives code FAC and label Factura.
            dto.Error =
                $"Este comprobante genera {dto.DescriCorta.Trim()} automáticamente, pero desde la web todavía " +
                $"no se genera a partir de un comprobante contable. Abrilo con el botón y grabalo, o generalo " +
                $"desde el escritorio.";

            return dto;
        }

        /// <summary>Lo que decide sin tocar la base: a que comprobante va, si va en silencio y si hay regla.</summary>
        private async Task<Destino?> ResolverDestinoAsync(string alias, string comproOrigen)
        {
            // The source code is trimmed and uppercased before the lookup, so " ped " and "PED"
            // find the same catalog entry.
            var codigo = comproOrigen.Trim().ToUpperInvariant();

            var comprobantes = await configService.GetComprobantesAsync(alias);
            // A source code not in the catalog means no counter-voucher.
            if (!comprobantes.TryGetValue(codigo, out var origen))
                return null;

            // Contra must be exactly three characters after trimming, and the source's Compor must
            // carry HACECONTRACOM=SI. Otherwise there is nothing to generate.
            var contra = (origen.Contra ?? string.Empty).Trim().ToUpperInvariant();
            if (contra.Length != 3 || !ComporSi(origen.Compor, "HACECONTRACOM"))
                return null;

            // A Contra code that does not exist in the catalog is treated the same as having no
            // counter-voucher.
            if (!comprobantes.TryGetValue(contra, out var def))
                return null;

            // The REGLACOMPR parameter's Texto1 is searched for the pair as a case-insensitive
            // substring. For source PED and destination FAC, it looks for "PED->FAC". A missing
            // parameter gives null and therefore no rule.
            var parametros = await configService.GetParametrosAsync(alias);
            parametros.TryGetValue("REGLACOMPR", out var regla);
            var hayRegla = (regla?.Texto1 ?? string.Empty).Trim()
                .Contains($"{codigo}->{contra}", StringComparison.OrdinalIgnoreCase);

            // The silent flag comes from the source's Compor, not from the destination's
            // definition.
            return new Destino(def, ComporSi(origen.Compor, "CCSILENCIO"), hayRegla);
        }

        /// <summary>
        /// Busca la clave en la cadena `K1=V1;K2=V2`, que en la base viene con o sin espacio alrededor de las
        /// claves y los valores. Busca el casillero exacto para que 'HACECONTRACOM' no pase por 'HACECONTRACOMb'.
        /// </summary>
        private static bool ComporSi(string? compor, string codigo)
        {
            if (string.IsNullOrWhiteSpace(compor))
                return false;

            // Empty segments are dropped, so "A=SI;;B=NO" yields only two entries.
            foreach (var casillero in compor.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var igual = casillero.IndexOf('=');
                // An entry with no '=' or with an empty key is skipped. The first entry whose
                // trimmed key matches decides the result, and it is true only if the trimmed value
                // is SI. For " HACECONTRACOM = si ", the key "HACECONTRACOM" matches and the value
                // "si" gives true.
                if (igual > 0 && casillero[..igual].Trim().Equals(codigo, StringComparison.OrdinalIgnoreCase))
                    return casillero[(igual + 1)..].Trim().Equals("SI", StringComparison.OrdinalIgnoreCase);
            }

            // The key was not present, so the flag counts as off.
            return false;
        }

        /// <summary>
        /// El grabado del origen ya quedo; lo que no se pudo hacer fue mirar si habia que generar el
        /// contra-comprobante. Al cajero le queda hacerlo a mano.
        /// </summary>
        private static ContraComprobanteResultadoDTO ErrorInesperado(string comproOrigen, int origenId, string tabla) =>
            new()
            {
                ComproOrigen = comproOrigen?.Trim() ?? string.Empty,
                OrigenId = origenId,
                OrigenTabla = tabla,
                OrigenEsContable = tabla == TablaContables,
                Silencioso = true,
                Generado = false,
                Error = "No se pudo revisar si este comprobante genera un contra-comprobante. El comprobante " +
                        "quedó grabado: si corresponde uno, hacelo desde la consulta con Hacer otro.",
            };

        /// <summary>
        /// Arma el resultado con el comprobante destino y el de origen. 'Cuenta' es la cuenta del comprobante de
        /// origen.
        /// </summary>
        private static ContraComprobanteResultadoDTO NuevoResultado(
            Destino destino,
            string comproOrigen,
            int origenId,
            string origenTabla,
            bool origenEsContable,
            int cuenta)
        {
            // Only the catalog's Tabla decides the destination kind: MOVCONTABLES, ignoring case
            // and surrounding spaces, means accounting, and any other value, including null, means
            // non-accounting.
            var def = destino.Def;
            // La tabla del destino la dice el catalogo.
            var destinoEsContable = string.Equals((def.Tabla ?? string.Empty).Trim(), TablaContables, StringComparison.OrdinalIgnoreCase);

            // DescriCorta joins the code and label and appends " !!" when Presup is 1. For
            // example, code "FAC ", label "Factura" and Presup 1 give "FAC-Factura !!".
            // AbrirPorRegla needs both a rule and a non-accounting source.
            return new ContraComprobanteResultadoDTO
            {
                Codigo = def.Codigo.Trim(),
                DescriCorta = $"{def.Codigo.Trim()}-{(def.Label ?? string.Empty).Trim()}{(def.Presup == 1 ? " !!" : string.Empty)}",
                Silencioso = destino.Silencioso,
                DestinoEsContable = destinoEsContable,
                OrigenEsContable = origenEsContable,
                AbrirPorRegla = destino.HayRegla && !origenEsContable,
                ComproOrigen = comproOrigen.Trim().ToUpperInvariant(),
                OrigenId = origenId,
                OrigenTabla = origenTabla,
                Cuenta = cuenta,
            };
        }

        /// <summary>
        /// Obsolmedorn con la que queda marcado un comprobante generado en modo silencioso.
        /// </summary>
        private static string ObsolmedornSilenciosa(string codigo, string useCase, int origenId) =>
            $"Comprobante generado en modo silencioso - Codigo: {codigo} UC: {useCase} Asiento origen: {origenId}";

        /// <summary>
        /// Arma el requerimiento del no contable destino con la cabecera y los renglones del origen y lo graba en
        /// silencio.
        /// </summary>
        private async Task GenerarNoConDesdeNoConAsync(
            string alias,
            string comproOrigen,
            int numint,
            Destino destino,
            ContraComprobanteResultadoDTO dto)
        {
            // One context serves the whole method, including reading back the new voucher's number
            // after the save.
            await using var db = dbFactory.CreateDbContext(alias);

            // If the source row has disappeared, the method returns with only Error set and does
            // not attempt a save.
            var origen = await db.Movnocontables.AsNoTracking().Where(m => m.Numint == numint).FirstOrDefaultAsync();
            if (origen == null)
            {
                dto.Error = "No se encontró el comprobante origen recién grabado.";
                return;
            }

            // The destination's non-accounting config decides which of the optional lookups below
            // run, as well as the default deposit and whether the manual number is carried over.
            var config = await configService.GetConfigComprobanteNoContableAsync(alias, dto.Codigo);
            var renglones = await LeerRenglonesNoConAsync(db, numint);

            // La moneda y la tasa salen del ORIGEN, y los importes pasan a esa moneda.
            var moneda = origen.Moneda is > 0 ? origen.Moneda.Value : (short)1;
            // The rate is used only for a currency above 1 with a positive stored rate; otherwise
            // it is 1 and EnMoneda leaves amounts as they are. For example, with currency 2, rate
            // 400 and Neto1 80000, the header gets 200.0000.
            var tasa = moneda > 1 && origen.Tasa is > 0 ? origen.Tasa.Value : 1m;

            // Transport, address and project are each read only when the config asks for them,
            // taking the first row linked to the source.
            var transporte = config.ConTransportes
                ? await db.Movtransporte.AsNoTracking().Where(t => t.Nummov == numint).FirstOrDefaultAsync()
                : null;

            int? domicilio = config.PideDomicilioCuenta
                ? await db.Movnocon_Domicilios.AsNoTracking()
                    .Where(d => d.Nocon == numint).Select(d => d.Domici).FirstOrDefaultAsync()
                : null;

            int? obra = config.PideObra
                ? await db.Movobras.AsNoTracking()
                    .Where(mo => mo.Nummov == numint).Select(mo => (int?)mo.Numobr).FirstOrDefaultAsync()
                : null;

            // Numint 0 marks new header and line records. Header amounts are rounded to 4
            // decimals, Total to 2 and unit prices to 6. Deposit comes from the config default
            // when it is positive, otherwise from the source. Cencos comes from the first line, or
            // 1. A zero or missing project becomes null. Lines without a positive Orden are
            // numbered by position starting at 1.
            var request = new GrabarNoConRequest
            {
                CodigoComprobante = dto.Codigo,
                Cabecera = new GrabarNoConCabeceraDTO
                {
                    Numint = 0,
                    Ctacte = origen.Ctacte,
                    Fecha = origen.Fecha ?? DateTime.Today,
                    Fecven = origen.Fecven,
                    Moneda = moneda,
                    Tasa = tasa,
                    Lispre = origen.Lispre,
                    Vended = origen.Vended,
                    Estado = origen.Estado,
                    Deposi = config.DepositoXDef > 0 ? (short)config.DepositoXDef : origen.Deposi,
                    Forpag = origen.Forpag,
                    Observ = ObsolmedornSilenciosa(
                        dto.Codigo, $"CNOCON-{dto.Codigo}", numint),
                    Titula = origen.Titula,
                    Atenci = origen.Atenci,
                    Neto1 = EnMoneda(origen.Neto1, tasa, 4),
                    Neto2 = EnMoneda(origen.Neto2, tasa, 4),
                    Nograb = EnMoneda(origen.Nograb, tasa, 4),
                    Iva1 = EnMoneda(origen.Iva1, tasa, 4),
                    Iva2 = EnMoneda(origen.Iva2, tasa, 4),
                    Alicu1 = origen.Alicu1 ?? 0m,
                    Alicu2 = origen.Alicu2 ?? 0m,
                    Descue = EnMoneda(origen.Descue, tasa, 4),
                    Impint = EnMoneda(origen.Impint, tasa, 4),
                    Pordes = origen.Pordes ?? 0m,
                    Strdes = origen.Strdes,
                    Texto1 = origen.Texto1,
                    Texto2 = origen.Texto2,
                    Canti1 = origen.Canti1 ?? 0m,
                    Canti2 = origen.Canti2 ?? 0m,
                    DomicilioCuenta = domicilio,
                    Total = EnMoneda(origen.Total, tasa, 2),
                    Transporte = transporte != null ? transporte.Numtra : null,
                    Chofer = transporte?.Numcho,
                    Vehiculo = transporte?.Numveh,
                    Cencos = renglones.Count > 0 && renglones[0].Cencos > 0 ? renglones[0].Cencos : (short)1,
                    NroDespacho = origen.Nrodes,
                    Talonario = 0,
                    NrocomManual = config.EsTipnumIngresado ? origen.Nrocom : null,
                    Obra = obra > 0 ? obra : null,
                },
                Lineas = renglones.Select((d, i) => new GrabarNoConLineaDTO
                {
                    Numint = 0,
                    // Sin orden, los renglones se numeran de corrido.
                    Orden = d.Orden > 0 ? d.Orden.Value : (short)(i + 1),
                    Codart = d.Codart.Trim(),
                    Descri = d.Descri,
                    Cantid = d.Cantid ?? 0m,
                    Preuni = EnMoneda(d.Preuni, tasa, 6),
                    Iva = d.Iva ?? 0m,
                    Descue = d.Descue ?? 0m,
                    Strdes = d.Strdes,
                    Lispre = d.Lispre > 0 ? d.Lispre : (short)1,
                    Cosrep = d.Cosrep ?? 0m,
                    Impint = d.Impint ?? 0m,
                    Cencos = d.Cencos > 0 ? d.Cencos : (short)1,
                    Ubicar = d.Ubicar > 0 ? d.Ubicar : 1,
                    Nrodes = d.Nrodes,
                    Fecent = d.Fecent,
                    Presen = d.Presen is > 0 ? d.Presen.Value : 1m,
                    Peso = d.Peso ?? 0m,
                    Ctrcom = d.Ctrcom,
                }).ToList(),
            };

            // The silent save goes through the non-accounting module, so that module's own
            // validation applies.
            var grabado = await noConService.GrabarContraComprobanteSilenciosoAsync(request);

            // Success requires both the Success flag and a positive Numint. The printed number is
            // then read from the new row, and stays null if the row is not found.
            if (grabado.Success && grabado.Numint > 0)
            {
                dto.Generado = true;
                dto.IdGenerado = grabado.Numint;
                dto.NrocomGenerado = await db.Movnocontables.AsNoTracking()
                    .Where(m => m.Numint == grabado.Numint).Select(m => m.Nrocom).FirstOrDefaultAsync();
            }
            else if (grabado.ResultadoIncierto)
            {
                // When the outcome is uncertain, no error detail is copied, and the user is told
                // to check before redoing it.
                dto.Error = "Se cortó la conexión al confirmarlo y no se sabe si quedó grabado. Fijate en la " +
                            "consulta antes de hacerlo a mano.";
            }
            else
            {
                // The first available reason wins: the save error, then the first validation
                // error, then the confirmation message, then a fallback text.
                dto.Error = grabado.Error ?? grabado.ErroresValidacion.FirstOrDefault()
                    ?? grabado.Confirmacion?.Mensaje ?? "La grabación no dijo por qué.";
            }
        }

        /// <summary>
        /// Lee, sin tocar el origen, los renglones del comprobante no contable ya grabado, sin los hijos. Un
        /// renglon que no se imprime, sin padre y con precio, se suma al precio del renglon anterior.
        /// </summary>
        private static async Task<List<DetmovnoconartModel>> LeerRenglonesNoConAsync(SabioDbContext.SabioDbContext db, int numint)
        {
            // Child rows (Eshijo true) are excluded, while null counts as not a child. Rows are
            // ordered by Orden, then by Numint, so rows sharing an Orden keep their insertion
            // order.
            var renglones = await db.Detmovnoconart.AsNoTracking()
                .Where(d => d.Numero == numint && d.Eshijo != true)
                .OrderBy(d => d.Orden)
                .ThenBy(d => d.Numint)
                .ToListAsync();

            var resultado = new List<DetmovnoconartModel>();
            foreach (var renglon in renglones)
            {
                // A loose price is a non-printing line (Noimpr above 0) with no parent and a
                // non-zero unit price.
                var esPrecioSuelto = renglon.Noimpr is > 0 && (renglon.Numpad ?? 0) == 0 && (renglon.Preuni ?? 0m) != 0m;

                // The loose price is added to the last kept line and then dropped. For A at 100
                // followed by a loose 15, A becomes 115. A loose price before any kept line is
                // kept as its own line. The entities are untracked, so this change is never saved
                // to the source.
                if (esPrecioSuelto && resultado.Count > 0)
                {
                    resultado[^1].Preuni = (resultado[^1].Preuni ?? 0m) + (renglon.Preuni ?? 0m);
                    continue;
                }

                resultado.Add(renglon);
            }

            return resultado;
        }

        #endregion

        #region contables

        /// <summary>
        /// Graba en silencio el comprobante contable destino con los renglones del origen. La lista de precios
        /// puede venir de la obra, la discriminacion de IVA sale de la cuenta y del libro de IVA del destino, y la
        /// letra y el talonario se resuelven por el tipo, la cuenta y el usuario logueado.
        /// </summary>
        private async Task GenerarContableDesdeNoConAsync(
            string alias,
            string comproOrigen,
            int numint,
            Destino destino,
            ContraComprobanteResultadoDTO dto)
        {
            // One context is used for every read in this method. The save itself goes through the
            // accounting service.
            await using var db = dbFactory.CreateDbContext(alias);

            var origen = await db.Movnocontables.AsNoTracking().Where(m => m.Numint == numint).FirstOrDefaultAsync();
            if (origen == null)
            {
                dto.Error = "No se encontró el comprobante origen recién grabado.";
                return;
            }

            // The destination's accounting config is read. A voucher whose number must be typed in
            // from paper is rejected before any other work is done.
            var config = await configService.GetConfigComprobanteContableAsync(alias, dto.Codigo);
            if (config.EsTipnumIngresado)
            {
                dto.Error = dto.Codigo + " lleva el número del papel (numeración ingresada) y no se puede generar " +
                            "solo. Abrilo y cargá el número.";
                return;
            }

            // Currency and rate follow the same fallback as the non-accounting path: currency 1
            // and rate 1 unless both stored values are positive.
            var moneda = origen.Moneda is > 0 ? origen.Moneda.Value : (short)1;
            var tasa = moneda > 1 && origen.Tasa is > 0 ? origen.Tasa.Value : 1m;

            // La lista de precios la puede definir la obra del origen.
            var lispre = origen.Lispre;
            // The source's non-accounting config decides whether its project overrides the price
            // list. If so, the project's list replaces the source's only when it is positive.
            var configOrigen = await configService.GetConfigComprobanteNoContableAsync(alias, comproOrigen);
            if (configOrigen.ObraDefineLista)
            {
                var lispreObra = await (from mo in db.Movobras.AsNoTracking()
                                        join o in db.Obras.AsNoTracking() on mo.Numobr equals o.Numint
                                        where mo.Nummov == numint
                                        select o.Lispre).FirstOrDefaultAsync();
                if (lispreObra is > 0)
                    lispre = lispreObra.Value;
            }

            // An account missing from the helper's result counts as not discriminating.
            var discriminaPorCuenta = await LecturaVentaGrabadaHelper.DiscriminaIvaAsync(db, [origen.Ctacte]);
            var discriminaCuenta = discriminaPorCuenta.GetValueOrDefault(origen.Ctacte);
            // The line flag is true when the account discriminates or the destination's IVA book
            // is LibIvaNinguno. The presupuesto price conversion below receives only the account's
            // own flag.
            var discriminaIva = discriminaCuenta || destino.Def.Libiva == LibIvaNinguno;

            var parametros = await configService.GetParametrosAsync(alias);
            // Without CONTAPRESU, presupuesto prices pass through unchanged, and only their IVA is
            // zeroed.
            parametros.TryGetValue("CONTAPRESU", out var contaPresu);

            var renglones = await LeerRenglonesNoConAsync(db, numint);

            // The stock flag is looked up once for all distinct article codes. Keys are trimmed
            // and compared case-insensitively, and a null Muestk counts as false.
            var codigos = renglones.Select(d => d.Codart.Trim()).Distinct().ToList();
            var mueveStock = await db.Articulos.AsNoTracking()
                .Where(a => codigos.Contains(a.Codigo))
                .Select(a => new { a.Codigo, a.Muestk })
                .ToDictionaryAsync(a => a.Codigo.Trim(), a => a.Muestk ?? false, StringComparer.OrdinalIgnoreCase);

            var lineas = new List<GrabarVenComLineaDTO>();
            foreach (var d in renglones)
            {
                var precio = EnMoneda(d.Preuni, tasa, 6);
                var iva = d.Iva ?? 0m;

                // For a presupuesto destination, the price may be recalculated by the helper and
                // the line IVA is always set to 0.
                if (config.EsPresupuesto)
                {
                    if (contaPresu != null)
                        precio = PresupuestoContableHelper.PrecioOrigen(precio, iva, discriminaCuenta, contaPresu);
                    iva = 0m;
                }

                // Orden is renumbered 1, 2, 3… in list order, ignoring the source's Orden. An
                // article missing from the stock lookup defaults to moving stock. The link to the
                // source line is kept only when a REGLACOMPR rule exists.
                lineas.Add(new GrabarVenComLineaDTO
                {
                    Orden = (short)(lineas.Count + 1),
                    Codart = d.Codart.Trim(),
                    Descri = d.Descri,
                    Cantid = d.Cantid ?? 0m,
                    Preuni = precio,
                    Iva = iva,
                    Descue = d.Descue ?? 0m,
                    Strdes = d.Strdes,
                    Lispre = d.Lispre > 0 ? d.Lispre : (short)1,
                    Cosrep = d.Cosrep ?? 0m,
                    Impint = d.Impint ?? 0m,
                    Cencos = d.Cencos > 0 ? d.Cencos : (short)1,
                    Ubicar = d.Ubicar > 0 ? d.Ubicar : 1,
                    Presen = d.Presen is > 0 ? d.Presen.Value : 1m,
                    DiscriminaIva = discriminaIva,
                    MueveStock = mueveStock.GetValueOrDefault(d.Codart.Trim(), true),
                    NumintOrigen = destino.HayRegla ? d.Numint : 0,
                });
            }

            // A source with no usable lines is reported, not saved. This also ensures that
            // lineas[0] exists for the header Cencos.
            if (lineas.Count == 0)
            {
                dto.Error = "El comprobante origen no tiene renglones para pasar.";
                return;
            }

            // La letra la resuelven el tipo del comprobante y la cuenta.
            var letra = await ComprobanteLetraTalonarioHelper.ResolverLetraAsync(db, dto.Codigo, config.Tipo, origen.Ctacte);

            var talonarios = await ComprobanteLetraTalonarioHelper.ListarTalonariosAsync(db, dto.Codigo, letra, false);

            // Punto de venta y deposito del usuario logueado.
            var userId = 0;
            // A missing or non-numeric UserId claim leaves userId at 0, because TryParse sets it
            // to 0 on failure.
            var userIdRaw = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            int.TryParse(userIdRaw, out userId);
            // An unknown user gives point of sale and deposit 0 in the suggestion call.
            var grilla = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == userId)
                .Select(u => new { u.Ptovta, u.Deposi })
                .FirstOrDefaultAsync();

            var talonario = await ComprobanteLetraTalonarioHelper.SugerirTalonarioAsync(
                db, talonarios, grilla?.Ptovta ?? 0, grilla?.Deposi ?? 0, config.TalonarioPorDefecto, true);
            // 0 means no talonario could be chosen. For example, the message reads "No hay un
            // talonario para FAC letra A." and is shortened when the letter is empty.
            if (talonario == 0)
            {
                dto.Error = $"No hay un talonario para {dto.Codigo}" + (string.IsNullOrEmpty(letra) ? "" : $" letra {letra}") +
                            ". Configuralo en el comprobante.";
                return;
            }

            // The header letter is taken from the chosen talonario when it is in the list,
            // otherwise the resolved letter is used. The price list falls back to 1 when it is not
            // positive.
            var request = new GrabarVenComRequest
            {
                CodigoComprobante = dto.Codigo,
                Cabecera = new GrabarVenComCabeceraDTO
                {
                    Cuenta = origen.Ctacte,
                    Fecha = origen.Fecha ?? DateTime.Today,
                    Moneda = moneda,
                    Tasa = tasa,
                    Lispre = lispre > 0 ? lispre : (short)1,
                    Vendedor = origen.Vended,
                    Deposito = config.DepositoXDef > 0 ? (short)config.DepositoXDef : origen.Deposi,
                    Cencos = lineas[0].Cencos,
                    Forpag = origen.Forpag,
                    Obsolmedorn = ObsolmedornSilenciosa(
                        dto.Codigo, $"COMPRO-{dto.Codigo}", numint),
                    Talonario = talonario,
                    TalonarioLetra = talonarios.FirstOrDefault(t => t.Numero == talonario)?.Letra ?? letra,
                },
                Lineas = lineas,
            };

            // The accounting service performs the save, including any CAE request.
            var grabado = await conService.GrabarComprobanteVentaAsync(request);

            // Success requires a positive entry number. The printed number and CAE are copied from
            // the service response, not read back from the database.
            if (grabado.Success && grabado.NumeroAsiento > 0)
            {
                dto.Generado = true;
                dto.IdGenerado = grabado.NumeroAsiento;
                dto.NrocomGenerado = grabado.Nrocom;
                dto.Cae = grabado.Cae;
            }
            else if (grabado.CaeAutorizadoSinGrabar)
            {
                // This case is checked before the uncertain one: the CAE exists but the voucher
                // does not, so the user is told not to redo it, and any error detail is appended.
                dto.Error = "ARCA autorizó el CAE pero el comprobante no se pudo grabar. No lo hagas a mano " +
                            "todavía: avisá a soporte. " + grabado.Error?.Detail;
            }
            else if (grabado.ResultadoIncierto)
            {
                dto.Error = "Se cortó la conexión al confirmarlo y no se sabe si quedó grabado. Fijate en la " +
                            "consulta antes de hacerlo a mano.";
            }
            else
            {
                // The first available reason wins: the error detail, then the first validation
                // error, then the first field error message, then a fallback text.
                dto.Error = grabado.Error?.Detail
                    ?? grabado.ErroresValidacion.FirstOrDefault()
                    ?? grabado.ErroresCampos.FirstOrDefault()?.Mensaje
                    ?? "La grabación no dijo por qué.";
            }
        }

        #endregion

        #region helpers

        /// <summary>
        /// Pasa el importe a la moneda del comprobante dividiendo por la tasa; con tasa 1 queda igual.
        /// </summary>
        private static decimal EnMoneda(decimal? importe, decimal tasa, int decimales) =>
            tasa == 1m ? importe ?? 0m : Math.Round((importe ?? 0m) / tasa, decimales, MidpointRounding.AwayFromZero);

        /// <summary>
        /// The alias is lowercased. It returns null when there is no HttpContext, no user or no
        /// Alias claim, and the core methods then return null.
        /// </summary>
        private string? ObtenerAlias()
        {
            var context = httpContextAccessor.HttpContext;
            if (context == null)
                return null;

            var claims = context.User;
            if (claims == null)
                return null;

            var aliasClaim = claims.Claims.FirstOrDefault(c => c.Type == "Alias");
            return aliasClaim?.Value?.ToLowerInvariant();
        }

        #endregion
    }
}
