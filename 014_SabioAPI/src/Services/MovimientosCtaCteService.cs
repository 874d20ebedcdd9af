/*
 * Serves the current-account movement screens: queries, screen configuration, resolving the
 * voucher to view or print, the detail-view permission, and printed or exported listings. Each
 * public method first reads the company alias from the current user's claims. Most then check
 * account scope through the scope service, open a database context for that alias, and hand the
 * work to the domain service or to direct lookups. Printing runs the same domain query, builds
 * columns from the filters, fills a DataTable and passes it to the report service. Failures come
 * back as DTOs with Success false, or as null or false, not as exceptions.
 */
namespace SabioAPI.Services
{
    using System.Data;
    using System.Globalization;
    using System.Security.Claims;
    using static Comunes.FuncionesComunes;
    using Microsoft.AspNetCore.Http;
    using Microsoft.EntityFrameworkCore;
    using SabioAPI.Services.Domain;
    using QuataTia;
    using QuataTia.DTOs.Cuentas;
    using QuataTia.DTOs.Reportes;
    using SabioDbContext;

    public class MovimientosCtaCteService : IMovimientosCtaCteService
    {
        private IHttpContextAccessor httpContextAccessor;
        private ISabioDbContextFactory dbContextFactory;
        private ISistemaConfigService sistemaConfigService;
        private IMovimientosCtaCteDomainService domainService;
        private IReportesSistemaService reportes;
        private IAlcanceCuentaService alcanceCuenta;

        /// <summary>
        /// Error text for a failed scope check, returned by the query, voucher and print methods;
        /// ObtenerConfigAsync returns null in that case instead.
        /// </summary>
        private const string SinAcceso = "No tiene acceso a esa cuenta.";

        /// <summary>Movimientos de cuenta corriente: consulta, impresión y acceso.</summary>
        public MovimientosCtaCteService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            ISistemaConfigService sistemaConfigService,
            IMovimientosCtaCteDomainService domainService,
            IReportesSistemaService reportes,
            IAlcanceCuentaService alcanceCuenta)
        {
            this.httpContextAccessor = httpContextAccessor;
            this.dbContextFactory = sabioDbContextFactory;
            this.sistemaConfigService = sistemaConfigService;
            this.domainService = domainService;
            this.reportes = reportes;
            this.alcanceCuenta = alcanceCuenta;
        }

        /// <summary>
        /// Returns the value of the first "Alias" claim, lowercased with the invariant culture so
        /// every later lookup by alias gets the same casing. It returns null when there is no HTTP
        /// context, no user, or no such claim, and callers treat that as an unidentified company.
        /// </summary>
        private string GetAlias()
        {
            var user = this.httpContextAccessor.HttpContext?.User;
            if (user == null)
                return null;

            return user.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
        }

        /// <summary>Consulta los movimientos de una cuenta corriente.</summary>
        public async Task<MovimientosCtaCteResponseDTO> ConsultarAsync(MovimientosCtaCteFiltrosDTO filtros)
        {
            var alias = this.GetAlias();
            // The alias is checked before the account scope, so an anonymous call never reaches
            // the scope service.
            if (string.IsNullOrEmpty(alias))
                return new MovimientosCtaCteResponseDTO
                {
                    Success = false,
                    Error = "No se pudo identificar la empresa.",
                };

            // The scope check runs before any database context is created, so a denied account
            // costs no query.
            if (!await alcanceCuenta.PuedeVerCuentaAsync(filtros.CtaCte))
                return new MovimientosCtaCteResponseDTO { Success = false, Error = SinAcceso };

            // The using declaration disposes the context when the method ends, which is after the
            // awaited domain call has finished with it.
            using var db = this.dbContextFactory.CreateDbContext(alias);
            // ConNetos is passed both inside the filters and as a separate argument, so the
            // separate value is taken from the filters.
            return await this.domainService.ConsultarAsync(db, filtros, filtros.ConNetos);
        }

        /// <summary>Carga la configuración y los cataloguitos de pantalla.</summary>
        public async Task<MovimientosCtaCteConfigDTO> ObtenerConfigAsync(int nroCta, int diasVence, bool conNetos, bool inviertoSigno, string subTit)
        {
            // Returns null in three cases, with no error text: no alias, no access to the account,
            // or an account number that does not exist.
            var alias = this.GetAlias();
            if (string.IsNullOrEmpty(alias))
                return null;

            if (!await alcanceCuenta.PuedeVerCuentaAsync(nroCta))
                return null;

            using var db = this.dbContextFactory.CreateDbContext(alias);

            // Projects only the four columns the configuration needs, and AsNoTracking avoids
            // change tracking for this read-only use.
            var cuenta = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == nroCta)
                .Select(c => new { c.Numint, c.Nombre, c.Tipo, c.Moneda })
                .FirstOrDefaultAsync();
            if (cuenta == null)
                return null;

            // The account type may not exist; EsDeud is then false, so the account is treated as
            // creditor-side.
            var tipoCuenta = await db.Tipocuenta.AsNoTracking()
                .Where(t => t.Numero == cuenta.Tipo)
                .FirstOrDefaultAsync();

            // TryGetValue leaves missing parameters null, and every later read uses ?. with a
            // default, so a missing parameter gives false or "" instead of throwing.
            var parametros = await this.sistemaConfigService.GetParametrosAsync(alias);
            parametros.TryGetValue("CONTAPRESU", out var parametroContaPresu);
            parametros.TryGetValue("COM_COBRO", out var parametroComCobro);
            parametros.TryGetValue("COM_PAGO", out var parametroComPago);

            // Holding this permission is not enough on its own: PuedeContaPresu below also needs
            // the CONTAPRESU parameter's Boole1 set.
            var puedeContaPresu = await this.sistemaConfigService.TienePermisoAsync(alias, "CONTAPRESU");

            // Each lookup list is sorted by name, and null names become "" so the screen never
            // receives null labels.
            var centrosCosto = await db.Centros_Costo.AsNoTracking()
                .OrderBy(c => c.Nombre)
                .Select(c => new MovimientosCtaCteLookupDTO { Numero = c.Numero, Nombre = c.Nombre ?? "" })
                .ToListAsync();

            var monedas = await db.Monedas.AsNoTracking()
                .OrderBy(m => m.Nombre)
                .Select(m => new MovimientosCtaCteLookupDTO { Numero = m.Numero, Nombre = m.Nombre ?? "" })
                .ToListAsync();

            var sucursales = await db.Sucursales.AsNoTracking()
                .OrderBy(s => s.Nombre)
                .Select(s => new MovimientosCtaCteLookupDTO { Numero = s.Numero, Nombre = s.Nombre ?? "" })
                .ToListAsync();

            // The two remaining permission checks are awaited inside the initializer, one after
            // the other.
            var config = new MovimientosCtaCteConfigDTO
            {
                CtaCte = cuenta.Numint,
                NombreCuenta = cuenta.Nombre ?? "",
                TipoCuenta = cuenta.Tipo,
                EsDeud = tipoCuenta?.Esdeud == true,
                MonedaCuenta = cuenta.Moneda == 0 ? (short)1 : cuenta.Moneda,
                DiasVence = diasVence,
                SubTit = subTit,
                ConNetos = conNetos,
                InviertoSignoAcreedor = inviertoSigno,
                ContaPresuParam = parametroContaPresu?.Boole1 ?? false,
                PuedeContaPresu = puedeContaPresu && (parametroContaPresu?.Boole1 ?? false),
                PuedeCambiarSucursal = await this.sistemaConfigService.TienePermisoAsync(alias, "CAMBIASUCU"),
                PuedeVerDetalleComprobante = await this.sistemaConfigService.TienePermisoAsync(alias, "VERDETACOM"),
                ComCobroR = parametroComCobro?.Texto1 ?? "",
                ComCobroP = parametroComCobro?.Texto2 ?? "",
                ComPagoR = parametroComPago?.Texto1 ?? "",
                ComPagoP = parametroComPago?.Texto2 ?? "",
                CentrosCosto = centrosCosto,
                Monedas = monedas,
                Sucursales = sucursales,
            };

            return config;
        }

        /// <summary>Resuelve el comprobante de un movimiento para «Ver o imprimir».</summary>
        public async Task<MovimientosCtaCteComprobanteDTO> ResolverComprobanteAsync(int nroCta, int tipo, bool presup, short tipoCuenta = 0)
        {
            // Same alias and scope gate as ConsultarAsync, with matching error texts.
            var alias = this.GetAlias();
            if (string.IsNullOrEmpty(alias))
                return new MovimientosCtaCteComprobanteDTO { Success = false, Error = "No se pudo identificar la empresa." };

            if (!await alcanceCuenta.PuedeVerCuentaAsync(nroCta))
                return new MovimientosCtaCteComprobanteDTO { Success = false, Error = SinAcceso };

            using var db = this.dbContextFactory.CreateDbContext(alias);
            // tipoCuenta defaults to 0 and is passed on unchanged; the domain service decides what
            // 0 means.
            var compro = await this.domainService.ResolverComprobanteCobPagAsync(db, nroCta, tipo, presup, tipoCuenta);
            // Null, empty or blank codes all count as "not defined"; a found code is trimmed, so "
            // RC " becomes "RC".
            if (string.IsNullOrWhiteSpace(compro))
                return new MovimientosCtaCteComprobanteDTO
                {
                    Success = false,
                    Error = "No se encuentra definido el comprobante necesario.",
                };

            return new MovimientosCtaCteComprobanteDTO { Success = true, Codigo = compro.Trim() };
        }

        /// <summary>Indica si el usuario puede ver el detalle de un comprobante.</summary>
        public async Task<bool> PuedeVerDetalleAsync(string compro)
        {
            // No account scope check is made here; the answer depends only on the user's
            // permissions.
            var alias = this.GetAlias();
            if (string.IsNullOrEmpty(alias))
                return false;

            // The general permission grants every voucher, so the per-prefix check below only runs
            // for users without it.
            if (await this.sistemaConfigService.TienePermisoAsync(alias, "VERDETACOM"))
                return true;

            // The prefix is the first three characters after trimming and uppercasing: " fca0001"
            // becomes "FCA", checked as "VERDET-FCA". Codes shorter than three characters are used
            // whole, so "ab" is checked as "VERDET-AB".
            var prefijo = (compro ?? "").Trim().ToUpperInvariant();
            if (prefijo.Length > 3)
                prefijo = prefijo.Substring(0, 3);
            // A null or blank code leaves an empty prefix and is refused without checking the
            // permission.
            if (string.IsNullOrEmpty(prefijo))
                return false;

            return await this.sistemaConfigService.TienePermisoAsync(alias, "VERDET-" + prefijo);
        }

        /// <summary>Obtiene los datos para imprimir o exportar los movimientos.</summary>
        public async Task<ReporteArchivoDTO> ImprimirAsync(MovimientosCtaCteFiltrosDTO filtros, string formato)
        {
            // A null filter object is replaced with defaults, so the scope check and later reads
            // work with default values instead of throwing.
            filtros ??= new MovimientosCtaCteFiltrosDTO();

            var alias = this.GetAlias();
            if (string.IsNullOrEmpty(alias))
                return FalloImpresion("No se pudo identificar la empresa.", formato);

            if (!await alcanceCuenta.PuedeVerCuentaAsync(filtros.CtaCte))
                return FalloImpresion(SinAcceso, formato);

            using var db = this.dbContextFactory.CreateDbContext(alias);
            var consulta = await this.domainService.ConsultarAsync(db, filtros, filtros.ConNetos);
            // The domain error is passed on, with a generic text when it has none.
            if (!consulta.Success)
                return FalloImpresion(consulta.Error ?? "Error al consultar.", formato);

            // A missing account gives an empty name, so the title becomes just "Movimientos de ".
            var nombreCuenta = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == filtros.CtaCte)
                .Select(c => c.Nombre)
                .FirstOrDefaultAsync() ?? "";

            var nombreMoneda = await db.Monedas.AsNoTracking()
                .Where(m => m.Numero == filtros.Moneda)
                .Select(m => m.Nombre)
                .FirstOrDefaultAsync();

            // A missing or blank currency name falls back to "Pesos", which then appears in the
            // subtitle, the filter list and the MONEDA parameter.
            if (string.IsNullOrWhiteSpace(nombreMoneda))
                nombreMoneda = "Pesos";

            // Report columns depend on the filters. The table also carries every grid field for
            // the current mode, so a saved design can use fields the default columns hide.
            // Duplicates are removed in ArmarTablaImpresion.
            var columnas = ColumnasImpresion(filtros);
            var tabla = ArmarTablaImpresion(consulta.Items, columnas, CamposGrilla(filtros));

            // The previous balance is formatted as currency with the es-AR culture, while the
            // dates in the subtitle use an explicit dd/MM/yyyy pattern.
            var cultura = CultureInfo.GetCultureInfo("es-AR");
            var saldoAnterior = consulta.SaldoAnterior.ToString("C", cultura);
            var desdeHasta = $"Desde {filtros.FecDsd:dd/MM/yyyy} Hasta {filtros.FecHst:dd/MM/yyyy}";
            var subTit = (filtros.SubTit ?? "").Trim();
            // In payment-form mode the currency part is left out. Trim removes the leading space
            // when there is no subtitle, as in "Saldo Anterior: ...".
            var subtitulo = filtros.ForPag
                ? $"{subTit} Saldo Anterior: {saldoAnterior}  {desdeHasta}".Trim()
                : $"{subTit} (En {nombreMoneda.Trim()}) Saldo Anterior: {saldoAnterior}  {desdeHasta}".Trim();

            // A code of 0 means no filter and skips the lookup. The resulting null name keeps the
            // entry out of the filter list.
            var nombreCentro = filtros.CenCos == 0 ? null
                : await db.Centros_Costo.AsNoTracking().Where(c => c.Numero == filtros.CenCos).Select(c => c.Nombre).FirstOrDefaultAsync();
            var nombreSucursal = filtros.Sucurs == 0 ? null
                : await db.Sucursales.AsNoTracking().Where(x => x.Numero == filtros.Sucurs).Select(x => x.Nombre).FirstOrDefaultAsync();

            var filtrosRep = FiltrosImpresion(filtros, nombreCentro?.Trim(), nombreSucursal?.Trim(), nombreMoneda.Trim());

            // Collects the report parameters through chained calls: dates, codes with their names,
            // flags, the filter list, the account name and the raw previous balance.
            var parametros = new ParametrosImpresion()
                .Fecha("FECDSD", filtros.FecDsd)
                .Codigo("CENCOS", filtros.CenCos, nombreCentro)
                .Marca("MONORI", filtros.MonOri)
                .Fecha("FECHST", filtros.FecHst)
                .Codigo("SUCURS", filtros.Sucurs, nombreSucursal)
                .Codigo("MONEDA", filtros.Moneda, nombreMoneda)
                .Marca("FORPAG", filtros.ForPag)
                .Marca("PORFEC", filtros.PorFechaComprobante)
                .Marca("REALES", filtros.Reales)
                .Marca("PRESUP", filtros.Presup)
                .Filtros(filtrosRep)
                .Valor("CUENTA", nombreCuenta.Trim())
                .Valor("SALDO_ANTERIOR", consulta.SaldoAnterior);

            // The saved design depends on two flags, payment-form mode and debtor side, which
            // gives four layouts. The base name "movimientos-cuenta" is the same one
            // FalloImpresion uses for error results.
            return await this.reportes.RenderizarTabularAsync(tabla, columnas,
                new OpcionesReporteTabular
                {
                    Titulo = "Movimientos de " + nombreCuenta.Trim(),
                    Subtitulo = subtitulo,
                    FontSize = 7,
                    Filtros = filtrosRep,
                    DisenoGuardado = filtros.ForPag
                        ? (filtros.EsDeud ? EReportesSistema.CtaCte_Deu_FPag : EReportesSistema.CtaCte_Acr_FPag)
                        : (filtros.EsDeud ? EReportesSistema.CtaCte_Deu : EReportesSistema.CtaCte_Acr),
                    Parametros = parametros.Valores,
                },
                formato, "movimientos-cuenta");
        }

        /// <summary>
        /// Both sets have twelve fields and share ASIENT, FECHA, FECASI, CONCEP, COMPRO and SALDO.
        /// Payment-form mode replaces DIAS, NETO, DEBE, HABER, TASA and OBSERV with the payment
        /// breakdown and MONTO.
        /// </summary>
        private static string[] CamposGrilla(MovimientosCtaCteFiltrosDTO filtros)
        {
            // Campos de la grilla, según se muestren o no las formas de pago.
            if (!filtros.ForPag)
                return new[] { "ASIENT", "FECHA", "FECASI", "CONCEP", "COMPRO", "DIAS", "NETO", "DEBE", "HABER", "SALDO", "TASA", "OBSERV" };

            return new[] { "ASIENT", "FECHA", "FECASI", "CONCEP", "COMPRO", "EFECTI", "CHEQUE", "TARTRF", "RETENC", "OTROS", "MONTO", "SALDO" };
        }

        /// <summary>
        /// Builds the label/value pairs shown as applied filters. The dates always appear,
        /// formatted with the invariant culture. Cost center and branch appear only with a name.
        /// The currency always appears. Active flags are added as labels with empty values.
        /// </summary>
        private static List<KeyValuePair<string, string>> FiltrosImpresion(MovimientosCtaCteFiltrosDTO f, string? centro, string? sucursal, string moneda)
        {
            var lista = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Fecha Desde", f.FecDsd.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("Fecha Hasta", f.FecHst.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)),
            };

            if (!string.IsNullOrEmpty(centro))
                lista.Add(new KeyValuePair<string, string>("C.Costo", centro));
            if (!string.IsNullOrEmpty(sucursal))
                lista.Add(new KeyValuePair<string, string>("Sucursal", sucursal));
            lista.Add(new KeyValuePair<string, string>("Moneda", moneda));
            if (f.MonOri)
                lista.Add(new KeyValuePair<string, string>("Moneda Original", ""));
            if (f.ForPag)
                lista.Add(new KeyValuePair<string, string>("Mostrar Formas de Pago", ""));
            if (f.PorFechaComprobante)
                lista.Add(new KeyValuePair<string, string>("Ver por fecha comprobante", ""));
            if (f.Presup)
                lista.Add(new KeyValuePair<string, string>("Presupuesto", ""));

            return lista;
        }

        /// <summary>
        /// In normal mode this returns eight or nine columns: NETO only with ConNetos; DIAS for
        /// debtors or FECASI for creditors; TASA when the currency is above 1, otherwise OBSERV.
        /// For example, debtor, DiasVence 1, no netos, currency 1 gives ASIENT, FECHA, CONCEP, DIAS
        /// ("Días V."), DEBE, HABER, SALDO, OBSERV.
        /// </summary>
        internal static List<ColumnaReporteTabular> ColumnasImpresion(MovimientosCtaCteFiltrosDTO filtros)
        {
            var columnas = new List<ColumnaReporteTabular>();

            if (!filtros.ForPag)
            {
                columnas.Add(new ColumnaReporteTabular { Nombre = "ASIENT", Etiqueta = "Asiento", Ancho = 10, NoSumar = true });
                columnas.Add(new ColumnaReporteTabular { Nombre = "FECHA", Etiqueta = "Fec.Com.", Ancho = 10, Formato = "dd/MM/yyyy", NoSumar = true });
                columnas.Add(new ColumnaReporteTabular { Nombre = "CONCEP", Etiqueta = "Concepto", Ancho = 20 });

                if (filtros.EsDeud)
                    columnas.Add(new ColumnaReporteTabular { Nombre = "DIAS", Etiqueta = filtros.DiasVence == 1 ? "Días V." : "Días E.", Ancho = 10, NoSumar = true });
                else
                    columnas.Add(new ColumnaReporteTabular { Nombre = "FECASI", Etiqueta = "Fec.Asi.", Ancho = 10, Formato = "dd/MM/yyyy", NoSumar = true });

                if (filtros.ConNetos)
                    columnas.Add(new ColumnaReporteTabular { Nombre = "NETO", Etiqueta = "Neto", Ancho = 10, Formato = "c" });

                columnas.Add(new ColumnaReporteTabular { Nombre = "DEBE", Etiqueta = "Débitos", Ancho = 10, Formato = "c" });
                columnas.Add(new ColumnaReporteTabular { Nombre = "HABER", Etiqueta = "Créditos", Ancho = 10, Formato = "c" });
                columnas.Add(new ColumnaReporteTabular { Nombre = "SALDO", Etiqueta = "Saldo", Ancho = 10, Formato = "c", NoSumar = true });

                // Currency 0 and 1 both take the OBSERV branch.
                if (filtros.Moneda > 1)
                    columnas.Add(new ColumnaReporteTabular { Nombre = "TASA", Etiqueta = "Tasa", Ancho = 10, NoSumar = true });
                else
                    columnas.Add(new ColumnaReporteTabular { Nombre = "OBSERV", Etiqueta = "Observ.", Ancho = 20 });

                return columnas;
            }

            columnas.Add(new ColumnaReporteTabular { Nombre = "ASIENT", Etiqueta = "Asiento", Ancho = 8, NoSumar = true });
            columnas.Add(new ColumnaReporteTabular { Nombre = "FECHA", Etiqueta = "Fec.Com.", Ancho = 10, Formato = "dd/MM/yyyy", NoSumar = true });

            // Creditors get FECASI (8) plus a narrower CONCEP (12), and debtors get one CONCEP of
            // 20. Both layouts therefore use the same total width.
            if (!filtros.EsDeud)
            {
                columnas.Add(new ColumnaReporteTabular { Nombre = "FECASI", Etiqueta = "Fec.Asi.", Ancho = 8, Formato = "dd/MM/yyyy", NoSumar = true });
                columnas.Add(new ColumnaReporteTabular { Nombre = "CONCEP", Etiqueta = "Concepto", Ancho = 12 });
            }
            else
            {
                columnas.Add(new ColumnaReporteTabular { Nombre = "CONCEP", Etiqueta = "Concepto", Ancho = 20 });
            }

            columnas.Add(new ColumnaReporteTabular { Nombre = "EFECTI", Etiqueta = "Efectivo", Ancho = 8, Formato = "c" });
            columnas.Add(new ColumnaReporteTabular { Nombre = "CHEQUE", Etiqueta = "Cheque", Ancho = 9, Formato = "c" });
            columnas.Add(new ColumnaReporteTabular { Nombre = "TARTRF", Etiqueta = "Tar./Trf.", Ancho = 9, Formato = "c" });
            columnas.Add(new ColumnaReporteTabular { Nombre = "RETENC", Etiqueta = "Reten.", Ancho = 8, Formato = "c" });
            columnas.Add(new ColumnaReporteTabular { Nombre = "OTROS", Etiqueta = "Otros", Ancho = 8, Formato = "c" });
            // MONTO carries a single amount column whose label follows the account side.
            columnas.Add(new ColumnaReporteTabular { Nombre = "MONTO", Etiqueta = filtros.EsDeud ? "Débitos" : "Créditos", Ancho = 10, Formato = "c" });
            columnas.Add(new ColumnaReporteTabular { Nombre = "SALDO", Etiqueta = "Saldo", Ancho = 10, Formato = "c", NoSumar = true });

            return columnas;
        }

        /// <summary>
        /// Field order is the report columns first, then the extra fields. Distinct is
        /// case-insensitive and keeps the first occurrence, so a field already among the columns is
        /// not added twice. An empty item list gives a table with columns and no rows.
        /// </summary>
        internal static DataTable ArmarTablaImpresion(List<MovimientosCtaCteItemDTO> items, List<ColumnaReporteTabular> columnas, IEnumerable<string>? otrosCampos = null)
        {
            // Columnas visibles según los filtros más los campos adicionales que pide el llamador.
            var campos = columnas.Select(c => c.Nombre).Concat(otrosCampos ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            var tabla = new DataTable("dt");
            // The column type comes from the field name, so every value from ValorColumna must
            // match it. For example, FECASI must be a DateTime or DBNull.
            foreach (var campo in campos)
                tabla.Columns.Add(campo, TipoColumna(campo));

            foreach (var item in items)
            {
                var fila = tabla.NewRow();
                foreach (var campo in campos)
                    fila[campo] = ValorColumna(item, campo);
                tabla.Rows.Add(fila);
            }

            return tabla;
        }

        /// <summary>
        /// Only the listed names get int, DateTime or string; every other name, including the
        /// payment amounts, is typed decimal.
        /// </summary>
        private static Type TipoColumna(string nombre) => nombre switch
        {
            "ASIENT" or "DIAS" => typeof(int),
            "FECHA" or "FECASI" => typeof(DateTime),
            "CONCEP" or "OBSERV" or "COMPRO" => typeof(string),
            _ => typeof(decimal),
        };

        /// <summary>
        /// Maps a field name to the item's value. A missing FECASI becomes DBNull, because a
        /// DateTime column needs it to hold an empty cell, and null texts become "".
        /// </summary>
        private static object ValorColumna(MovimientosCtaCteItemDTO item, string nombre) => nombre switch
        {
            "ASIENT" => item.Asient,
            "FECHA" => item.Fecha,
            "FECASI" => item.FecAsi.HasValue ? item.FecAsi.Value : DBNull.Value,
            "CONCEP" => item.Concepto ?? "",
            "COMPRO" => item.Compro ?? "",
            "DIAS" => item.Dias,
            "NETO" => item.Neto,
            "DEBE" => item.Debe,
            "HABER" => item.Haber,
            "SALDO" => item.Saldo,
            "TASA" => item.Tasa,
            "OBSERV" => item.Observ ?? "",
            "EFECTI" => item.Efecti,
            "CHEQUE" => item.Cheque,
            "TARTRF" => item.Tartrf,
            "RETENC" => item.Retenc,
            "OTROS" => item.Otros,
            "MONTO" => item.Monto,
            _ => "",
        };

        /// <summary>
        /// Builds an error result whose file name and content type still follow the requested
        /// format. Only "excel", in any casing, selects .xlsx; any other value, null included,
        /// selects PDF.
        /// </summary>
        private static ReporteArchivoDTO FalloImpresion(string detalle, string formato)
        {
            var excel = string.Equals(formato, "excel", StringComparison.OrdinalIgnoreCase);
            return new ReporteArchivoDTO
            {
                Success = false,
                Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = detalle },
                NombreArchivo = excel ? "movimientos-cuenta.xlsx" : "movimientos-cuenta.pdf",
                ContentType = excel ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "application/pdf",
            };
        }
    }
}
