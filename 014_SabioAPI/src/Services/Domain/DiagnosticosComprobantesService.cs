/*
 * Builds configuration diagnostics for the database chosen by alias, as a DiagnosticoResultadoDTO
 * holding findings at three levels ("falla", "aviso", "ok") plus plain Detalle lines.
 * DiagnosticarCaeAsync follows one voucher code through its type, numbering mode, linked
 * talonarios, certificate, ARCA voucher type and GENCAE parameter, and can compare ARCA's last
 * authorized number with the local sequence. QueFaltaAsync walks the requested circuits and checks
 * talonario links, automatic entries, letters, cash boxes, deposits, withholdings and currency
 * accounts. Both open their own DbContext per call, compare codes through Norm, record findings
 * through Falla, Aviso and Ok, and sort the findings with Ordenar before returning.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Afip;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Diagnósticos de configuración que el PDV no muestra: un CAE que se pide sólo en
    /// la web, y el circuito que el usuario quiere abrir, con todo lo que le falta para
    /// llegar a emitir.
    /// </summary>
    public sealed class DiagnosticosComprobantesService : ServiceErrorBase, IDiagnosticosComprobantesService
    {
        /// <summary>
        /// Creates a separate context per alias; every public method opens its own context and
        /// disposes it when the method ends.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly ISistemaConfigService _sistema;
        /// <summary>
        /// Used only to ask ARCA for the last authorized number of a point of sale and voucher
        /// type.
        /// </summary>
        private readonly ICaeWsfeService _cae;
        /// <summary>
        /// Reads the local numbering sequence named GEN_TAL plus the talonario number.
        /// </summary>
        private readonly IPkSequenceService _secuencias;
        /// <summary>
        /// Provides the numbering diagnosis that RetencionesAsync groups by failure.
        /// </summary>
        private readonly IComprobantesIAService _comprobantesIa;

        public DiagnosticosComprobantesService(
            ISabioDbContextFactory dbFactory,
            ISistemaConfigService sistema,
            ICaeWsfeService cae,
            IPkSequenceService secuencias,
            IComprobantesIAService comprobantesIa)
        {
            _dbFactory = dbFactory;
            _sistema = sistema;
            _cae = cae;
            _secuencias = secuencias;
            _comprobantesIa = comprobantesIa;
        }

        /// <summary>TIPNUM de un comprobante fiscal con talonario.</summary>
        private const short TipnumGenerado = 2;

        /// <summary>TIPO de comprobante (COMPROBANTES.TIPO) de cada circuito.</summary>
        private const short TipoVentas = 1;
        /// <summary>
        /// The circuito table in QueFaltaAsync pairs each of these values with its key and label.
        /// </summary>
        private const short TipoCompras = 2;
        private const short TipoStock = 3;
        private const short TipoCobros = 4;
        private const short TipoPagos = 5;

        /// <summary>Aviso por adelantado: renovar el certificado lleva ida y vuelta con ARCA.</summary>
        private const int DiasAvisoCertificado = 30;

        /// <summary>
        /// Also used as the suggested fix for grouped withholding findings, not only for talonario
        /// problems.
        /// </summary>
        private const string ArregloTalonarios = "Un supervisor en el escritorio, pantalla Talonarios; si no tiene acceso, el soporte de Sabio.";
        private const string ArregloCae = "Configuración de factura electrónica: un supervisor o el soporte de Sabio.";

        /// <summary>
        /// Diagnóstico de un comprobante fiscal y por qué no sale con CAE hacia ARCA.
        /// </summary>
        public async Task<DiagnosticoResultadoDTO> DiagnosticarCaeAsync(
            string alias, string codigo, string? letra, short? boca, bool consultarArca, CancellationToken ct)
        {
            // The search code is trimmed and upper-cased, so " fa " and "FA" match the same stored
            // code.
            string buscado = Norm(codigo);

            DiagnosticoResultadoDTO r = new()
            {
                Alias = alias,
                Titulo = $"CAE de {buscado}",
            };

            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

            // The whole table is loaded and matched in memory with Norm, so stored codes with
            // padding or lower case still match; if two rows normalize equal, the first one wins.
            List<ComprobantesModel> comprobantes = await db.Comprobantes.AsNoTracking().ToListAsync(ct);
            ComprobantesModel? comprobante = comprobantes.FirstOrDefault(c => Norm(c.Codigo) == buscado);

            if (comprobante == null)
            {
                Falla(r, "Comprobante", $"{buscado} no existe en esta base.");
                return r;
            }

            // Only sales and purchase vouchers can need a CAE; every other type ends here with an
            // "ok" finding.
            bool fiscal = comprobante.Tipo is TipoVentas or TipoCompras;

            if (!fiscal)
            {
                Ok(r, "Comprobante", $"{buscado} ({comprobante.Descri?.Trim()}) no es de ventas ni de compras: no pide CAE.");
                return r;
            }

            // A voucher whose number is typed by the user is never sent for a CAE, so the
            // talonario checks below do not apply.
            if (comprobante.Tipnum != TipnumGenerado)
            {
                Ok(r, "Comprobante", $"{buscado} tiene numeración ingresada (el número lo carga el usuario): no pide CAE.");
                return r;
            }

            // Each entry is one voucher-to-talonario link, with the letter taken from the link.
            List<Talonario> talonarios = await TalonariosAsync(db, buscado, ct);

            if (talonarios.Count == 0)
            {
                Falla(r, "Talonario",
                    $"{buscado} no tiene talonario: al grabar dice \"No hay talonario definido.\"",
                    ArregloTalonarios);
                return r;
            }

            // A blank letter, or a boca that is null or 0, means no filter on that field; letra
            // "a" with boca 0 keeps every talonario with letter A on any boca.
            List<Talonario> elegidos = talonarios
                .Where(t => (string.IsNullOrWhiteSpace(letra) || Norm(t.Letra) == Norm(letra))
                            && (boca is null or 0 || t.Boca == boca))
                .ToList();

            if (elegidos.Count == 0)
            {
                Falla(r, "Talonario",
                    $"{buscado} no tiene talonario con {Filtro(letra, boca)}. " +
                    $"Tiene: {Listar(talonarios)}.",
                    ArregloTalonarios);
                return r;
            }

            // Parameters are looked up by name below: CAECERT for the certificate and GENCAE plus
            // the four-digit boca for the CAE configuration.
            Dictionary<string, ParametrosModel> parametros = await _sistema.GetParametrosAsync(alias);

            // The same flag is passed on to the ARCA query, so the comparison runs against the
            // same environment that is reported here.
            bool homologacion = AfipAmbienteHelper.EsTesting(db);

            r.Detalle.Add(homologacion
                ? "Ambiente: homologación de ARCA (base MODELO_TEST o API compilada en DEBUG): los CAE no son reales."
                : "Ambiente: producción de ARCA.");

            // Talonarios with CONCAE off get an "ok" finding and are skipped by the per-talonario
            // loop below.
            List<Talonario> sinCae = elegidos.Where(t => !t.ConCae).ToList();

            if (sinCae.Count > 0)
            {
                Ok(r, "Sin factura electrónica",
                   $"{sinCae.Count} talonario(s) con CONCAE apagado: emiten sin pedir CAE. " +
                   $"Bocas {string.Join(", ", sinCae.Select(t => $"{t.Boca:0000}{t.Letra}").Distinct())}.");
            }

            // When no selected talonario asks for a CAE, the method returns before the certificate
            // and ARCA checks, because none of them would apply.
            if (sinCae.Count == elegidos.Count)
            {
                Aviso(r, "Factura electrónica",
                   $"Ningún talonario de {buscado}" + (Filtro(letra, boca) is { Length: > 0 } f ? $" con {f}" : "")
                   + " pide CAE: si tendría que salir con CAE, falta prender CONCAE en el talonario.",
                   ArregloTalonarios);
                return Ordenar(r);
            }

            // The certificate is checked once per call, not once per talonario.
            Certificado(r, parametros, BasesDemo.EsDemo(db));

            // Loaded once and searched in memory for each talonario in the loop.
            List<Tbl_Compro_IvaModel> tiposArca = await db.Tbl_Compro_Iva.AsNoTracking().ToListAsync(ct);

            // Each talonario with CONCAE gets up to four checks: ARCA type, CAE configuration,
            // CAEA and, optionally, the live ARCA comparison.
            foreach (Talonario t in elegidos.Where(t => t.ConCae))
            {
                string nombre = $"Talonario {t.Numero} ({t.Nombre}, boca {t.Boca:0000}, letra {t.Letra})";

                // The ARCA type depends on both the voucher code and the letter, so two letters of
                // one code need two rows.
                Tbl_Compro_IvaModel? tipoArca = tiposArca.FirstOrDefault(x =>
                    Norm(x.Codcom) == buscado && Norm(x.Letra) == Norm(t.Letra));

                if (tipoArca == null)
                {
                    Falla(r, nombre,
                       $"Falta el tipo de comprobante de ARCA para {buscado} letra {t.Letra} (tabla de comprobantes de IVA): " +
                       $"sin eso no hay tipo que mandar a ARCA y la boca no figura en \"Ver Últimos\".",
                       "En el escritorio, tabla de comprobantes de IVA: un supervisor o el soporte de Sabio.");
                }
                else
                {
                    Ok(r, nombre, $"Tipo de ARCA {tipoArca.Codigo}.");
                }

                (string clave, ParametrosModel? cfg) = parametros.TryGetValue($"GENCAE{t.Boca:D4}", out var porBoca)
                    ? ($"GENCAE{t.Boca:D4}", porBoca)
                    : parametros.TryGetValue("GENCAE0000", out var catchAll)
                        ? ("GENCAE0000", catchAll)
                        : (null, null);

                // The tuple above tries the boca's own key first (boca 3 looks up GENCAE0003) and
                // falls back to GENCAE0000; clave stays null only when neither key exists.
                if (cfg == null)
                {
                    Falla(r, nombre,
                       $"La boca {t.Boca:0000} no tiene configuración de CAE (ni GENCAE{t.Boca:D4} ni GENCAE0000): " +
                       "\"No se encontró el parametro de CAE definido para el pto de vta.\"",
                       ArregloCae);
                }
                else
                {
                    // An empty Texto1 counts as wsfe; any other service is reported only as an
                    // aviso, because the desktop can still handle it.
                    string servicio = string.IsNullOrWhiteSpace(cfg.Texto1) ? "wsfe" : cfg.Texto1!.Trim().ToLowerInvariant();

                    if (servicio != "wsfe")
                    {
                        Aviso(r, nombre,
                           $"La boca usa el servicio {servicio} ({clave}): el escritorio lo atiende; la web sólo pide CAE por wsfe.");
                    }
                    else
                    {
                        Ok(r, nombre, $"Configuración de CAE: {clave}, servicio wsfe.");
                    }
                }

                // CAEA is reported as an aviso only; no check is made here that a CAEA already
                // exists.
                if (t.EsCaea)
                {
                    // CAEA: ARCA autoriza por rangos de una quincena pedidos ANTES de emitir.
                    Aviso(r, nombre,
                       "Lleva CAEA: necesita un CAEA pedido a ARCA para la quincena de la fecha del comprobante.");
                }

                // ARCA is queried only on request, and only when the type and configuration exist;
                // if either is missing, a falla has already been recorded for it.
                if (consultarArca && tipoArca != null && cfg != null)
                {
                    await CompararConArcaAsync(r, db, alias, t, tipoArca.Codigo, homologacion, nombre, ct);
                }
            }

            // Failures come first in the result, whatever order the checks ran in.
            return Ordenar(r);
        }

        /// <summary>
        /// Qué falta para que cada circuito se pueda recorrer entero: ventas, compras,
        /// stock, cobros y pagos.
        /// <paramref name="circuito"/> es "todos" o uno de los circuitos.
        /// </summary>
        public async Task<DiagnosticoResultadoDTO> QueFaltaAsync(string alias, string? circuito, CancellationToken ct, bool operadorSupervisor = false)
        {
            string pedido = (circuito ?? "todos").Trim().ToLowerInvariant();

            bool Pide(string c) => pedido is "todos" or "" || pedido == c;

            DiagnosticoResultadoDTO r = new()
            {
                Alias = alias,
                Titulo = pedido == "todos" ? "Qué falta para operar" : $"Qué falta para {pedido}",
            };

            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

            // These three tables are read once and reused for every voucher of every circuit.
            List<ComprobantesModel> comprobantes = await db.Comprobantes.AsNoTracking().ToListAsync(ct);
            List<ComproxtalModel> vinculos = await db.Comproxtal.AsNoTracking().ToListAsync(ct);
            List<AutoasientoModel> asientos = await db.Autoasiento.AsNoTracking().ToListAsync(ct);

            // Every business unit that appears in any automatic-entry row, ascending; each voucher
            // is expected to have an entry in each of them.
            List<short> unidades = asientos.Select(a => a.Unineg).Distinct().OrderBy(u => u).ToList();

            DateTime hoy = DateTime.Today;
            // Movements on or after this date make a voucher's problems failures instead of
            // warnings.
            DateTime haceUnAno = hoy.AddYears(-1);

            List<(string Clave, short TipoNumero, string Etiqueta)> circuitos = new()
            {
                ("ventas", TipoVentas, "ventas"),
                ("compras", TipoCompras, "compras"),
                ("stock", TipoStock, "stock"),
                ("cobros", TipoCobros, "cobros"),
                ("pagos", TipoPagos, "pagos"),
            };

            foreach ((string clave, short tipoNumero, string etiqueta) in circuitos.Where(f => Pide(f.Clave)))
            {
                // A circuit with no vouchers of its type gets one falla and no further per-voucher
                // checks.
                List<ComprobantesModel> deTipo = comprobantes.Where(t => t.Tipo == tipoNumero).ToList();

                if (deTipo.Count == 0)
                {
                    Falla(r, Mayuscula(etiqueta), $"No hay ningún comprobante de {etiqueta} (tipo {tipoNumero}).");
                    continue;
                }

                // Lists the normalized codes of the circuit as a plain detail line, not as a
                // finding.
                r.Detalle.Add($"{Mayuscula(etiqueta)}: {string.Join(", ", deTipo.Select(t => Norm(t.Codigo)))}.");

                foreach (ComprobantesModel t in deTipo)
                {
                    string cod = Norm(t.Codigo);

                    (bool sirve, bool ingreso) uso = await UsoAsync(db, cod, haceUnAno, ct);

                    // Con movimiento en el último año es falla; si no, queda como aviso.
                    void Reportar(string texto, string? arreglo)
                    {
                        // Used with a movement in the last year gives a falla; otherwise an aviso
                        // that adds whether the voucher was used earlier or never.
                        if (uso.ingreso)
                        {
                            Falla(r, cod, texto, arreglo);
                        }
                        else
                        {
                            Aviso(r, cod, texto + (uso.sirve ? " (no se usa hace más de un año)" : " (nunca se usó)"), arreglo);
                        }
                    }

                    // Un comprobante de numeración AUTOMÁTICA necesita talonario para numerar.
                    if (t.Tipnum == TipnumGenerado && vinculos.All(v => Norm(v.Compro) != cod))
                    {
                        // Reported when no Comproxtal row links this normalized code to any
                        // talonario.
                        Reportar("Numeración automática sin talonario: al grabar dice \"No hay talonario definido.\"", ArregloTalonarios);
                    }

                    // El asiento se arma al grabar los comprobantes que imputan: ventas,
                    // compras, cobros y pagos.
                    if ((t.Tipo is TipoVentas or TipoCompras or TipoCobros or TipoPagos)
                        && (t.Afesal || uso.sirve))
                    {
                        // Only sales, purchase, collection and payment vouchers are checked, and
                        // only when Afesal is set or the voucher has accounting movements.
                        List<AutoasientoModel> propios = asientos.Where(a => Norm(a.Compro) == cod).ToList();

                        if (propios.Count == 0)
                        {
                            Reportar(
                               "No tiene asiento automático (AUTOASIENTO): no se puede armar el asiento al grabar.",
                               "Configuración contable del comprobante: un supervisor o el soporte de Sabio.");
                        }
                        else
                        {
                            // A missing business unit is always an aviso, whether or not the
                            // voucher was used recently.
                            foreach (short u in unidades.Where(u => propios.All(a => a.Unineg != u)))
                            {
                                Aviso(r, cod,
                                   $"No tiene asiento automático en la unidad de negocio {u}: falla si graba un usuario de esa unidad.");
                            }

                            // Sales and purchase vouchers need at least one entry row with CODIMP
                            // 4 or 1; other types skip this check.
                            if (t.Tipo is TipoVentas or TipoCompras
                                && !propios.Any(a => a.Codimp is 4 or 1))
                            {
                                Reportar(
                                   $"El asiento automático no tiene imputación de Ventas/Compras (CODIMP 4 o 1): en la web " +
                                   $"\"AUTOASIENTO de {cod} no tiene imputación de Ventas/Compras\".",
                                   "Configuración contable del comprobante.");
                            }
                        }
                    }
                }
            }

            if (Pide("ventas") || Pide("compras"))
            {
                // Any row in LETRAS is enough to pass; the matrix itself is not checked.
                bool hayLetra = await db.Letras.AsNoTracking().AnyAsync(ct);

                if (!hayLetra)
                {
                    Falla(r, "Letras", "La matriz de letras (LETRAS) está vacía: no se puede decidir la letra de una factura.");
                }

                // Talonarios con CONCAE: los que van a pedir CAE a ARCA.
                List<string> conCae = await db.Comproxtal.AsNoTracking()
                    .Join(db.Talonarios.AsNoTracking(), v => v.Talona, tal => tal.Numero, (v, tal) => new { v, tal })
                    .Where(x => x.tal.Concae == true)
                    .Select(x => x.v.Compro)
                    .Distinct()
                    .ToListAsync(ct);

                // The query above joins links with talonarios that have CONCAE and returns the
                // distinct raw codes; the detail line normalizes them and removes duplicates
                // again.
                if (conCae.Count > 0)
                {
                    // Parameters are read only when at least one talonario asks for a CAE.
                    Dictionary<string, ParametrosModel> parametros = await _sistema.GetParametrosAsync(alias);

                    Certificado(r, parametros, BasesDemo.EsDemo(db));

                    r.Detalle.Add($"Con factura electrónica: {string.Join(", ", conCae.Select(Norm).Distinct())}. " +
                                  $"Detalle por boca: diagnosticar_cae.");
                }
            }

            if (Pide("cobros") || Pide("pagos") || Pide("ventas"))
            {
                // Only the count is checked; whether any cash box has an open shift is not
                // queried.
                int cajas = await db.Cajas.AsNoTracking().CountAsync(ct);

                if (cajas == 0)
                {
                    Falla(r, "Cajas", "No hay cajas: cobros, pagos y ventas de contado piden elegir una caja con el turno abierto.",
                       "Un supervisor: alta de caja y abrir el turno en Cajas.");
                }
                else
                {
                    r.Detalle.Add($"Cajas: {cajas}. Cobros, pagos y ventas de contado necesitan una con el turno ABIERTO al grabar.");
                }
            }

            if (Pide("stock"))
            {
                // Only the count is checked, so a single deposit is enough to pass.
                int depositos = await db.Depositos.AsNoTracking().CountAsync(ct);

                if (depositos == 0)
                {
                    Falla(r, "Depósitos", "No hay depósitos: no se puede mover stock.");
                }
                else
                {
                    r.Detalle.Add($"Depósitos: {depositos}.");
                }
            }

            if (Pide("pagos") || Pide("cobros"))
            {
                // Payments and collections are each checked when requested.
                if (Pide("pagos"))
                {
                    // Payments and collections are diagnosed separately, each over the vouchers of
                    // its own type.
                    await RetencionesAsync(r, alias, comprobantes, TipoPagos, operadorSupervisor, ct);
                }

                if (Pide("cobros"))
                {
                    await RetencionesAsync(r, alias, comprobantes, TipoCobros, operadorSupervisor, ct);
                }
            }

            // Sólo importa si hay moneda extranjera.
            int monedas = await db.Monedas.AsNoTracking().CountAsync(ct);

            // More than one currency row is taken to mean a foreign currency exists; with one row,
            // the GENCTA check is skipped.
            if (monedas > 1)
            {
                bool hayGenCta = await db.Plancuentas.AsNoTracking().AnyAsync(p => p.Gencta == true, ct);

                if (!hayGenCta)
                {
                    Aviso(r, "Moneda extranjera",
                       $"Hay {monedas} monedas y ninguna cuenta marcada para diferencia de cambio (GENCTA): " +
                       $"un cobro, pago o venta de contado en otra moneda corta con \"No hay cuenta para diferencia de cambio\".");
                }
            }

            // Sorted so that failures lead, then warnings, then "ok" findings.
            return Ordenar(r);
        }

        /// <summary>
        /// Fallas de numeración de las retenciones que comparten los comprobantes del tipo
        /// pedido, agrupadas por falla.
        /// </summary>
        private async Task RetencionesAsync(
            DiagnosticoResultadoDTO r, string alias,
            List<ComprobantesModel> tipos, short tipo, bool operadorSupervisor, CancellationToken ct)
        {
            // Maps the exact failure text to the codes that report it, so one shared failure
            // becomes a single finding.
            Dictionary<string, List<string>> porFalla = new(StringComparer.Ordinal);

            // Each voucher of the requested type is diagnosed in turn, with its code normalized.
            foreach (string cod in tipos.Where(t => t.Tipo == tipo).Select(t => Norm(t.Codigo)))
            {
                // Only alias, code and supervisor flag are passed; the other filters are left null
                // or empty.
                QuataTia.DTOs.RalbeTia.ComprobanteNumeracionDiagnosticoDTO ret =
                    await _comprobantesIa.DiagnosticarNumeracionAsync(
                        alias, cod, null, null, Array.Empty<string>(), null, ct, operadorSupervisor);

                // Una falla puntual no debe parecer "todo bien": relevar no se pudo, y se dice.
                if (!ret.Existe && ret.Avisos.Count > 0)
                {
                    // The first voucher that cannot be diagnosed ends the whole review with one
                    // aviso; groups gathered so far are not reported.
                    Aviso(r, "Retenciones",
                       "No se pudo revisar la numeración de las retenciones: " + string.Join(" ", ret.Avisos));
                    return;
                }

                // Failures whose text starts with the code and a colon are left out, so only the
                // remaining failures are grouped.
                foreach (string f in ret.Fallas.Where(f => !f.StartsWith(cod + ":", StringComparison.Ordinal)))
                {
                    if (!porFalla.TryGetValue(f, out List<string>? comprobantes))
                    {
                        // The new list is stored in the map and assigned to the local at the same
                        // time, so the Add below fills the stored list.
                        porFalla[f] = comprobantes = new List<string>();
                    }

                    comprobantes.Add(cod);
                }
            }

            foreach ((string falla, List<string> comprobantes) in porFalla)
            {
                // One aviso per distinct failure: a failure reported by OP and OPX becomes the
                // theme "Retenciones (OP, OPX)".
                Aviso(r, "Retenciones (" + string.Join(", ", comprobantes) + ")",
                   $"Si uno de estos comprobantes lleva esas retenciones a la vez, el escritorio corta: {falla}",
                   ArregloTalonarios);
            }
        }

        private static void Certificado(DiagnosticoResultadoDTO r, Dictionary<string, ParametrosModel> parametros, bool demo)
        {
            // A missing CAECERT row, or one with an empty Memo1, counts as no certificate; demo
            // databases get a message about the test certificate instead.
            if (!parametros.TryGetValue("CAECERT", out ParametrosModel? cert) || string.IsNullOrEmpty(cert.Memo1))
            {
                if (demo)
                {
                    Falla(r, "Certificado de ARCA",
                       "Esta es una base de demo del Playground: factura electrónico sólo contra la homologación de ARCA, " +
                       "con el certificado de prueba de Sabio, y este servidor no lo tiene. Copialo en " +
                       "playground/cae-homologacion.pfx de la carpeta pública (o completá Settings:Playground:CaeCertificado), " +
                       "o apagá la factura electrónica del talonario.");
                }
                else
                {
                    Falla(r, "Certificado de ARCA",
                       "No hay certificado digital (CAECERT): no se puede pedir CAE.", ArregloCae);
                }

                return;
            }

            // The expiry date comes from Fecha2; without it, validity cannot be judged, so only an
            // aviso is added.
            if (cert.Fecha2 is not { } vence)
            {
                Aviso(r, "Certificado de ARCA", "Hay certificado pero sin fecha de vencimiento cargada: no se puede saber si está vigente.");
                return;
            }

            // Whole days between today and the expiry: expiring today gives 0 and tomorrow gives 1
            // (both aviso), yesterday gives -1 (falla), and 31 days gives "ok".
            int dias = (vence.Date - DateTime.Today).Days;

            if (dias < 0)
            {
                Falla(r, "Certificado de ARCA", $"Vencido el {vence:dd/MM/yyyy}: ARCA no autoriza.", ArregloCae);
            }
            else if (dias <= DiasAvisoCertificado)
            {
                Aviso(r, "Certificado de ARCA", $"Vence el {vence:dd/MM/yyyy} (en {dias} días).", ArregloCae);
            }
            else
            {
                Ok(r, "Certificado de ARCA", $"Vigente hasta el {vence:dd/MM/yyyy}.");
            }
        }

        /// <summary>
        /// Lo que ARCA ya autorizó contra lo que la siguiente grabación tomaría.
        /// </summary>
        private async Task CompararConArcaAsync(
            DiagnosticoResultadoDTO r, SabioDbContext.SabioDbContext db, string alias,
            Talonario t, short tipoArca, bool homologacion, string nombre, CancellationToken ct)
        {
            // A negative result is treated as a failed query; the cause is not separated further.
            int ultimoArca = await _cae.ObtenerUltimoNumeroAfipAsync(db, alias, t.Boca, tipoArca, homologacion, ct);

            if (ultimoArca < 0)
            {
                Aviso(r, nombre,
                   "No se pudo consultar ARCA (certificado, autorización o red). Si al grabar falla igual, el problema está ahí.");
                return;
            }

            // For talonario 12 this reads GEN_TAL12, the value the next save would take.
            int proximo = await _secuencias.PeekByNameAsync(db, $"GEN_TAL{t.Numero}", ct);

            // In step when local is ARCA plus one: ARCA at 150 and local 151 is "ok"; local 150 or
            // 153 gives an aviso.
            if (proximo == ultimoArca + 1)
            {
                Ok(r, nombre, $"Numeración al día: ARCA autorizó hasta el {ultimoArca} y el próximo local es el {proximo}.");
            }
            else
            {
                Aviso(r, nombre,
                   $"ARCA autorizó hasta el {ultimoArca} y el próximo local es el {proximo}. La web y el escritorio " +
                   $"lo corrigen solos al grabar; si sigue fallando, revisar comprobantes huérfanos (con CAE en ARCA y sin grabar).");
            }
        }

        /// <summary>
        /// Talonarios del comprobante: los que lo tienen en la matriz, y la boca de cada uno.
        /// </summary>
        private static async Task<List<Talonario>> TalonariosAsync(SabioDbContext.SabioDbContext db, string codigo, CancellationToken ct)
        {
            // All links are loaded and filtered in memory with Norm, so codes match the same way
            // as in the callers.
            List<ComproxtalModel> vinculos = await db.Comproxtal.AsNoTracking().ToListAsync(ct);

            List<ComproxtalModel> paraEste = vinculos.Where(v => Norm(v.Compro) == codigo).ToList();
            // Distinct talonario numbers keep the Talonarios query to the rows that are needed.
            List<short> numeros = paraEste.Select(v => v.Talona).Distinct().ToList();

            List<TalonariosModel> tals = await db.Talonarios.AsNoTracking()
                .Where(t => numeros.Contains(t.Numero))
                .ToListAsync(ct);

            // One entry per link; links whose talonario row does not exist are dropped, and a null
            // Concae or Escaea counts as false.
            return paraEste
                .Select(v => new { v, tal = tals.FirstOrDefault(x => x.Numero == v.Talona) })
                .Where(x => x.tal != null)
                .Select(x => new Talonario(
                    x.tal!.Numero,
                    x.tal.Nombre?.Trim(),
                    x.tal.Boca,
                    Norm(x.v.Letra),
                    x.tal.Concae == true,
                    x.tal.Escaea == true))
                .ToList();
        }

        /// <summary>
        /// Formats every talonario for the "not found with filter" message, separated by
        /// semicolons.
        /// </summary>
        private static string Listar(List<Talonario> ts)
            => string.Join("; ", ts.Select(t => $"talonario {t.Numero} boca {t.Boca:0000} letra {t.Letra}"));

        /// <summary>
        /// Returns an empty string when there is no filter; letra "b" and boca 2 give "letra B y
        /// boca 0002".
        /// </summary>
        private static string? Filtro(string? letra, short? boca)
        {
            List<string?> partes = [
                string.IsNullOrWhiteSpace(letra) ? null : $"letra {Norm(letra)}",
                boca is null or 0 ? null : $"boca {boca:0000}"
            ];

            return string.Join(" y ", partes.Where(x => x != null));
        }

        /// <summary>
        /// Fallas primero, después los avisos y lo que está bien.
        /// </summary>
        private static DiagnosticoResultadoDTO Ordenar(DiagnosticoResultadoDTO r)
        {
            // OrderBy is stable, so findings keep their insertion order within each level; any
            // level other than falla or aviso sorts with "ok".
            r.Hallazgos = r.Hallazgos.OrderBy(h => h.Nivel switch { "falla" => 0, "aviso" => 1, _ => 2 }).ToList();
            return r;
        }

        /// <summary>
        /// Findings are appended in order; the result is sorted only when Ordenar is called.
        /// </summary>
        private static void Falla(DiagnosticoResultadoDTO r, string tema, string texto, string? arreglo = null)
        {
            r.Hallazgos.Add(new DiagnosticoHallazgoDTO { Nivel = "falla", Tema = tema, Texto = texto, Arreglo = arreglo });
        }

        private static void Aviso(DiagnosticoResultadoDTO r, string tema, string texto, string? arreglo = null)
        {
            r.Hallazgos.Add(new DiagnosticoHallazgoDTO { Nivel = "aviso", Tema = tema, Texto = texto, Arreglo = arreglo });
        }

        /// <summary>
        /// "Ok" findings never carry a suggested fix.
        /// </summary>
        private static void Ok(DiagnosticoResultadoDTO r, string tema, string texto)
        {
            r.Hallazgos.Add(new DiagnosticoHallazgoDTO { Nivel = "ok", Tema = tema, Texto = texto });
        }

        /// <summary>
        /// An empty string is returned unchanged, so s[0] is never read on empty input.
        /// </summary>
        private static string Mayuscula(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

        /// <summary>
        /// Null becomes an empty string, so every caller can compare codes without null checks.
        /// </summary>
        private static string Norm(string? valor) => (valor ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>Una boca con su letra y si sale con factura electrónica o va por CAEA.</summary>
        private sealed record Talonario(short Numero, string? Nombre, short Boca, string Letra, bool ConCae, bool EsCaea);

        /// <summary>
        /// Sirve es "hay al menos un movimiento contable del comprobante", ingreso es
        /// "el último no es más viejo que <paramref name="desde"/>".
        /// </summary>
        private static async Task<(bool sirve, bool ingreso)> UsoAsync(
            SabioDbContext.SabioDbContext db, string codigo, DateTime desde, CancellationToken ct)
        {
            // Latest accounting-movement date for the code, or null when the voucher has none.
            DateTime? ultimo = await db.Movcontables.AsNoTracking()
                .Where(m => m.Compro == codigo).OrderByDescending(m => m.Fecha)
                .Select(m => (DateTime?)m.Fecha).FirstOrDefaultAsync(ct);

            bool sirve = ultimo != null;
            // The comparison is lifted: with a null date it is false, so a voucher never used has
            // both values false.
            bool ingreso = ultimo >= desde;

            return (sirve, ingreso);
        }
    }
}
