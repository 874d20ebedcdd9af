/*
 * Serves the tax screens for padrones, AFIP and ARBA connections, and the monthly grid of
 * presentations. Each public method opens its own context from dbFactory under Alias, and on any
 * exception it logs the error and returns its DTO marked as failed. ARBA credentials are stored
 * encrypted in the ParamArba parameter with a binding string built from the alias; LeerArbaAsync
 * returns null when they are missing or cannot be read, and callers treat that as having no CIT.
 * Presentation states are kept as one JSON dictionary keyed "period|clave". GenerarAsync and
 * MarcarAsync read the whole dictionary, replace one entry and write it all back, and
 * PresentacionesAsync reads it to fill the cells.
 */
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Afip;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Impuestos;
using SabioDbContext;

namespace SabioAPI.Services.Impuestos
{
    public partial class ImpuestosService : ServiceErrorBase, IImpuestosService
    {
        /// <summary>
        /// Builds the padrón screen from three sources: the padrón rows, the imports whose name
        /// contains "PADRON", and whether an ARBA CIT is stored. A failure in any of them returns r
        /// through Mal with whatever was already filled in.
        /// </summary>
        public async Task<ImpuestosPadronesDTO> PadronesAsync(CancellationToken ct = default)
        {
            var r = new ImpuestosPadronesDTO();
            try
            {
                // The context belongs to this call and is disposed when the method exits,
                // including on the error path.
                await using var db = dbFactory.CreateDbContext(Alias);
                r.Filas = await GetPadronFilas(db, ct);
                // Upper-casing the name makes the "PADRON" match case-insensitive. Each import
                // becomes an option whose value is its number as text, ordered by number.
                r.Importaciones = await db.Importaciones.AsNoTracking()
                    .Where(i => i.Nombre.ToUpper().Contains("PADRON"))
                    .OrderBy(i => i.Numero)
                    .Select(i => new ImpuestosOpcionDTO
                    {
                        Valor = i.Numero.ToString(), Texto = i.Nombre
                    })
                    .ToListAsync(ct);
                var a = await LeerArbaAsync(db, ct);
                // Only checks that a CIT is stored; nothing is sent to ARBA here. A null from
                // LeerArbaAsync, whether from no row or from failed decryption, gives false.
                r.ArbaConectado = !string.IsNullOrEmpty(a?.Cit);
                return r;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImpuestosService.PadronesAsync");
                return Mal(r, "No se pudieron leer los padrones.");
            }
        }

        /// <summary>
        /// Las alícuotas vigentes hoy del CUIT en los padrones cargados y, si hay CIT, las de ARBA en
        /// línea.
        /// </summary>
        public async Task<ImpuestosPadronConsultaDTO> ConsultarPadronAsync(string cuit, CancellationToken ct = default)
        {
            // Solo keeps only digits, so "20-12345678-9" becomes "20123456789" before it is
            // validated and used in the query.
            var r = new ImpuestosPadronConsultaDTO { Cuit = Solo(cuit) };
            try
            {
                // An invalid CUIT returns before any database work.
                if (!CuitValido(r.Cuit)) return Mal(r, "El CUIT no es válido.");
                await using var db = dbFactory.CreateDbContext(Alias);
                DateTime hoy = DateTime.Today;
                // The left join keeps an alícuota even when its jurisdiction has no matching
                // Impuestos row. An alícuota counts as current when it started on or before today
                // and has no end or ends today or later.
                r.Alicuotas = await (
                    from a in db.Alicuotasper.AsNoTracking()
                    join i in db.Impuestos.AsNoTracking() on a.Jurisd equals i.Numero into ij
                    from i in ij.DefaultIfEmpty()
                    where a.Cuit == r.Cuit && a.Vigdsd <= hoy && (a.Vighst == null || a.Vighst >= hoy)
                    orderby a.Jurisd
                    select new ImpuestosAlicuotaDTO
                    {
                        // Without a tax name, the jurisdiction number is shown as the name.
                        Nombre = i != null && i.Nombre != null ? i.Nombre : a.Jurisd.ToString(),
                        Alicuota = a.Alicuo,
                        Desde = a.Vigdsd,
                        Hasta = a.Vighst ?? DateTime.MaxValue,
                        Origen = "Padrón"
                    }).ToListAsync(ct);

                // ARBA is queried online only when a non-blank CIT is stored. Its rows are
                // appended after the padrón rows, and its notice is passed through as r.Aviso.
                var arba = await LeerArbaAsync(db, ct);
                if (!string.IsNullOrWhiteSpace(arba?.Cit))
                {
                    // Takes the CUIT of whichever company row the query returns first. A null CUIT
                    // becomes an empty string through Solo.
                    var empresa = await db.Empresas.AsNoTracking().Select(e => e.Cuit).FirstOrDefaultAsync(ct);
                    var (alicuotas, aviso) = await fiscales.ArbaAlicuotasAsync(arba.Cit, Solo(empresa), r.Cuit, hoy, AfipAmbienteHelper.EsTesting(db), ct);
                    r.Alicuotas.AddRange(alicuotas);
                    r.Aviso = aviso;
                }
                return r;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImpuestosService.ConsultarPadronAsync");
                return Mal(r, "No se pudo consultar el padrón.");
            }
        }

        /// <summary>Trae las comunicaciones que AFIP dio de alta en el período</summary>
        public async Task<ImpuestosComunicacionesDTO> ComunicacionesAsync(DateTime desde,
            DateTime hasta, CancellationToken ct = default)
        {
            // Delegates the query to fiscales with a fresh context, passing dates cut to the day
            // so any time part is dropped.
            try
            {
                await using var db = dbFactory.CreateDbContext(Alias);
                return await fiscales.ComunicacionesAsync(db, Alias, desde.Date, hasta.Date,
                    1, ct);
            }
            catch (Exception ex)
            {
                // On failure it returns a new empty DTO marked by Mal, since no partial result
                // exists yet.
                MyLogger.logger.Error(ex, "ImpuestosService.ComunicacionesAsync");
                return Mal(new ImpuestosComunicacionesDTO(), "No se pudieron leer las comunicaciones.");
            }
        }
        /// <summary>Las conexiones que usa el módulo</summary>
        private static List<ImpuestosConexionDTO> ConexionesBase()
        {
            // Builds a fresh list on every call, because ConexionesAsync writes state into these
            // rows. Only the arba-padron row has Acceso "Clave", and that marks it as depending on
            // the stored CIT.
            return new List<ImpuestosConexionDTO>
            {
                new() { Servicio = "constancia", Nombre = "Constancia de inscripción",
                        ParaQue = "Obligaciones y control de proveedores" },
                new() { Servicio = "wsapoc", Nombre = "Base de apócrifos",
                        ParaQue = "Control de proveedores" },
                new() { Servicio = "wscdc", Nombre = "Constatación de comprobantes",
                        ParaQue = "Facturas de compra" },
                new() { Servicio = "veconsumerws", Nombre = "Domicilio Fiscal Electrónico",
                        ParaQue = "Comunicaciones" },
                new() { Servicio = "sire-ws", Nombre = "SIRE · F.2005",
                        ParaQue = "Certificados de IVA" },
                new() { Servicio = "arba-padron", Nombre = "ARBA · padrón",
                        ParaQue = "Alícuotas en línea", Acceso = "Clave" }
            };
        }
        /// <summary>
        /// Lists the fixed connections, each carrying the result of its last test as stored in
        /// ParamConexiones, plus the AFIP environment label.
        /// </summary>
        public async Task<ImpuestosConexionesDTO> ConexionesAsync(CancellationToken ct = default)
        {
            var r = new ImpuestosConexionesDTO();
            try
            {
                await using var db = dbFactory.CreateDbContext(Alias);
                r.Ambiente = AfipAmbienteHelper.EsTesting(db) ? "Prueba" : "Real";
                // Lo que se guardó la última vez, junto con cada conexión
                var guardadas = await LeerParametroAsync<Dictionary<string, ImpuestosConexionDTO>>(
                                    db, ParamConexiones, ct)
                                ?? new Dictionary<string, ImpuestosConexionDTO>();
                var arba = await LeerArbaAsync(db, ct);
                r.Filas = ConexionesBase();
                // Saved results are matched by Servicio. Base rows with no saved entry keep their
                // defaults, and saved entries for services not in the base list are ignored.
                foreach (var fila in r.Filas)
                {
                    if (guardadas.TryGetValue(fila.Servicio, out var g))
                    {
                        fila.Estado = g.Estado;
                        fila.Mensaje = g.Mensaje;
                        fila.ProbadoEl = g.ProbadoEl;
                    }
                    // Runs after the saved state is copied, so a missing CIT overrides any earlier
                    // test result for the ARBA row.
                    if (fila.Acceso == "Clave" && string.IsNullOrWhiteSpace(arba?.Cit))
                    {
                        fila.Estado = "SinClave";
                        fila.Mensaje = "Falta cargar la CIT de ARBA.";
                    }
                }
                return r;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImpuestosService.ConexionesAsync");
                return Mal(r, "No se pudieron leer las conexiones.");
            }
        }

        /// <summary>Guarda cifradas las credenciales de ARBA</summary>
        public async Task<ResponseModelDTO> GuardarArbaAsync(
            ImpuestosArbaCredencialesDTO credenciales, CancellationToken ct = default)
        {
            try
            {
                await using var db = dbFactory.CreateDbContext(Alias);
                // The credentials are serialized with the shared Json options and encrypted with
                // the UsoArba purpose and the alias binding. LeerArbaAsync must pass the same
                // purpose and binding to decrypt them.
                var texto = cifrado.Cifrar(JsonSerializer.Serialize(credenciales, Json),
                    UsoArba, AtaduraArba());
                // Overwrites the ParamArba parameter, so only the latest credentials are kept.
                await GuardarParametroAsync(db, ParamArba, "Impuestos: clave de ARBA (cifrada)",
                    texto, ct);
                return new ResponseModelDTO();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImpuestosService.GuardarArbaAsync");
                return Mal(new ResponseModelDTO(), "No se pudieron guardar las credenciales.");
            }
        }

        /// <summary>Las credenciales de ARBA, o null</summary>
        private async Task<ImpuestosArbaCredencialesDTO?> LeerArbaAsync(
            SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // This local named cifrado holds the stored text and hides the encryption service
            // field, which is why that service is reached as this.cifrado below.
            var cifrado = await db.Parametros.AsNoTracking()
                .Where(p => p.Codigo == ParamArba).Select(p => p.Memo1)
                .FirstOrDefaultAsync(ct);
            if (string.IsNullOrWhiteSpace(cifrado)) return null;
            // A decryption or JSON failure is logged as a warning and treated as having no
            // credentials. Screens then show ARBA as not configured instead of failing.
            try
            {
                return JsonSerializer.Deserialize<ImpuestosArbaCredencialesDTO>(
                    this.cifrado.Descifrar(cifrado, UsoArba, AtaduraArba()), Json);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "No se pudieron descifrar las credenciales de ARBA. Alias {Alias}", Alias);
                return null;
            }
        }
        private string AtaduraArba()
        {
            // For example, Alias " Empresa1 " yields "impuestos|empresa1|" followed by ParamArba.
            // Trimming and lower-casing keep the binding the same however the alias is spaced or
            // cased.
            return $"impuestos|{Alias.Trim().ToLowerInvariant()}|{ParamArba}";
        }

        #region Presentaciones

        /// <summary>
        /// Returns "" for null; for example "30-7123 4" gives "3071234". char.IsDigit accepts any
        /// Unicode decimal digit, not just ASCII ones.
        /// </summary>
        private static string Solo(string? texto)
        {
            return new string((texto ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Builds the key of the presentation-state dictionary. Writers and readers must all build
        /// it the same way, or a stored state will not be found for its cell.
        /// </summary>
        private static string ClaveEstado(string periodo, string clave)
        {
            return $"{periodo}|{clave}";
        }

        /// <summary>Los estados guardados: período|clave -> estado</summary>
        private static async Task<Dictionary<string, EstadoPresentacion>> LeerPresentacionesAsync(
            SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // A missing parameter yields an empty dictionary, so callers can add entries without a
            // null check.
            var d = await LeerParametroAsync<Dictionary<string, EstadoPresentacion>>(db, ParamPresentaciones, ct);
            return d ?? new Dictionary<string, EstadoPresentacion>();
        }

        /// <summary>
        /// Serializes and replaces the whole parameter, so callers must pass the full dictionary
        /// they read, not just the changed entry.
        /// </summary>
        private static Task GuardarPresentacionesAsync(SabioDbContext.SabioDbContext db,
            Dictionary<string, EstadoPresentacion> estados, CancellationToken ct)
        {
            return GuardarParametroAsync(db, ParamPresentaciones,
                "Impuestos: estado de las presentaciones",
                JsonSerializer.Serialize(estados, Json), ct);
        }

        /// <summary>
        /// Los últimos meses, del más antiguo al más reciente, con las obligaciones
        /// que corresponden a cada uno.
        /// </summary>
        public async Task<ImpuestosPresentacionesDTO> PresentacionesAsync(int meses,
            CancellationToken ct = default)
        {
            var r = new ImpuestosPresentacionesDTO();
            try
            {
                // Out-of-range requests are clamped, so 0 becomes 1 and 20 becomes 12.
                meses = Math.Clamp(meses, 1, 12);
                await using var db = dbFactory.CreateDbContext(Alias);
                // Obligations marked "NoAplica" get no row in the grid.
                var obligaciones = (await LeerObligacionesAsync(db, ct)).Where(o => o.Estado != "NoAplica").ToList();
                var estados = await LeerPresentacionesAsync(db, ct);

                // Periods start from the first of the current month. For meses = 3, offsets 3, 2,
                // 1 give the three full months before the current one, oldest first, so the
                // current month is never shown.
                var primero = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var anios = Enumerable.Range(1, meses).Reverse()
                    .Select(i => primero.AddMonths(-i)).ToList();
                r.Periodos = anios.Select(Periodo).ToList();

                // Totals are computed once per month, from its first day to its last, and shared
                // by every obligation row.
                var porMes = new Dictionary<string, TotalesRango>();
                foreach (var a in anios)
                    porMes[Periodo(a)] = await TotalesDelRangoAsync(db, a, a.AddMonths(1).AddDays(-1), ct);

                // Caches export details by export number, so obligations that share an export
                // fetch it once. A null detail is cached too, and those rows simply get no entries
                // or encoding.
                var detalles = new Dictionary<int, QuataTia.DTOs.Exportaciones.ExportacionDetalleDTO>();
                foreach (var o in obligaciones)
                {
                    var fila = new ImpuestosPresentacionFilaDTO
                    {
                        Clave = o.Clave, Nombre = o.Nombre, Via = o.Via, PorApi = o.PorApi,
                        Donde = DondeSeSube(o.Via), Enlace = EnlaceDe(o.Via),
                        TieneExportacion = o.Exportacion != null,
                        Exportacion = o.Exportacion, ExportacionNombre = o.ExportacionNombre
                    };
                    if (o.Exportacion != null)
                    {
                        if (!detalles.TryGetValue(o.Exportacion.Value, out var det))
                            detalles[o.Exportacion.Value] = det =
                                await exportaciones.ObtenerDetalleAsync(o.Exportacion.Value);
                        if (det != null)
                        {
                            fila.Entradas = EntradasExtra(det);
                            fila.Codificacion = CodificacionActual(det, o);
                        }
                    }
                    // One cell per period in the order of r.Periodos. A period with no stored
                    // state passes null, so ACelda leaves the state fields empty.
                    foreach (var periodo in r.Periodos)
                    {
                        var (cantidad, importe) = TotalDe(o, porMes[periodo]);
                        estados.TryGetValue(ClaveEstado(periodo, o.Clave), out var estado);
                        fila.Celdas.Add(ACelda(o, periodo, cantidad, importe, estado));
                    }
                    r.Filas.Add(fila);
                }
                return r;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImpuestosService.PresentacionesAsync");
                // Marks the failure by hand on r, which keeps any periods and rows built before
                // the exception.
                r.Success = false;
                r.Error = CreateGenericError("No se pudieron leer las presentaciones.");
                return r;
            }
        }

        /// <summary>
        /// Declaration-type obligations show no quantity or amount. The file and presentation
        /// fields come from the stored state, and Controles is never null.
        /// </summary>
        private static ImpuestosPresentacionCeldaDTO ACelda(ImpuestosObligacionDTO o, string periodo,
            int cantidad, decimal importe, EstadoPresentacion? estado)
        {
            var celda = new ImpuestosPresentacionCeldaDTO
            {
                Periodo = periodo,
                Estado = EstadoDe(o, cantidad, estado),
                Cantidad = o.Tipo == "Declaracion" ? null : cantidad,
                Importe = o.Tipo == "Declaracion" ? null : importe,
                Vence = Vencimiento(periodo, o.DiaVence),
                Archivo = estado?.Archivo,
                FilasArchivo = estado?.Filas,
                TotalArchivo = estado?.Total,
                CodificacionArchivo = estado?.Codificacion,
                GeneradoEl = estado?.GeneradoEl,
                PresentadaEl = estado?.PresentadaEl,
                Constancia = estado?.Constancia,
                Usuario = estado?.Usuario,
                Controles = estado?.Controles ?? new List<ImpuestosControlDTO>()
            };
            return celda;
        }

        /// <summary>
        /// Genera el archivo del período con la exportación de la obligación, lo controla contra lo
        /// que el período registra y guarda el estado de la celda.
        /// </summary>
        public async Task<ImpuestosArchivoDTO> GenerarAsync(ImpuestosPeriodoRequestDTO pedido,
            CancellationToken ct = default)
        {
            var r = new ImpuestosArchivoDTO();
            try
            {
                // LeerPeriodo turns the period text into its date range, and an invalid period
                // stops before the database is opened.
                if (!LeerPeriodo(pedido.Periodo, out var desde, out var hasta))
                    return Mal(r, "El período no es válido.");
                await using var db = dbFactory.CreateDbContext(Alias);
                var o = (await LeerObligacionesAsync(db, ct)).FirstOrDefault(x => x.Clave == pedido.Clave);
                if (o == null) return Mal(r, "No se encontró la obligación.");
                if (o.Exportacion == null) return Mal(r, "Esta obligación no tiene exportación asociada.");
                // Runs the obligation's export for the range. Any error, or a missing file or
                // detail, returns before the stored state is touched.
                var (archivo, detalle, error) = await ArmarArchivoAsync(o, desde, hasta, pedido.Filtros,
                    pedido.Codificacion, pedido.RecordarCodificacion);
                if (error != null || archivo == null || detalle == null)
                    return Mal(r, error ?? "No se pudo generar el archivo.");

                var totales = await TotalesDelRangoAsync(db, desde, hasta, ct);
                var (cantidad, importe) = TotalDe(o, totales);
                // Decodes the content with the encoding the file was written in, so the line count
                // and the controls see the same text.
                string texto = ExportacionCodificacion.Leer(archivo.Content, archivo.Codificacion);
                var estados = await LeerPresentacionesAsync(db, ct);
                var clave = ClaveEstado(pedido.Periodo, pedido.Clave);
                estados.TryGetValue(clave, out var estado);
                // A first generation starts a new state. Presentation fields such as PresentadaEl,
                // Constancia and Usuario survive regeneration because only the generation fields
                // are overwritten below.
                estado ??= new EstadoPresentacion();
                estado.Archivo = archivo.FileName;
                estado.Filas = PartirLineas(texto).Count;
                // Total stores the amount computed from the period's records, not a sum read from
                // the file.
                estado.Total = importe;
                estado.Codificacion = archivo.Codificacion;
                estado.GeneradoEl = DateTime.Now;
                // The controls check the file text against the period's quantity, amount and gross
                // value from BrutoDe.
                estado.Controles = await ControlarAsync(db, o, detalle, texto, cantidad, importe,
                    BrutoDe(o, totales, importe), desde, hasta, ct, archivo.Codificacion);
                estados[clave] = estado;
                await GuardarPresentacionesAsync(db, estados, ct);

                r.Nombre = archivo.FileName;
                // Keeps r's default content type when the export supplies none.
                r.ContentType = string.IsNullOrEmpty(archivo.ContentType) ? r.ContentType : archivo.ContentType;
                r.ContenidoBase64 = Convert.ToBase64String(archivo.Content);
                r.Celda = ACelda(o, pedido.Periodo, cantidad, importe, estado);
                return r;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImpuestosService.GenerarAsync");
                return Mal(r, "No se pudo generar el archivo.");
            }
        }

        /// <summary>Marca o desmarca una celda como presentada</summary>
        public async Task<ImpuestosCeldaRespuestaDTO> MarcarAsync(ImpuestosMarcarRequestDTO pedido,
            CancellationToken ct = default)
        {
            var r = new ImpuestosCeldaRespuestaDTO();
            try
            {
                // The period is checked first, and its range is used only to recompute the totals
                // of the returned cell.
                if (!LeerPeriodo(pedido.Periodo, out var desde, out var hasta))
                    return Mal(r, "El período no es válido.");
                await using var db = dbFactory.CreateDbContext(Alias);
                var obligaciones = await LeerObligacionesAsync(db, ct);
                var o = obligaciones.FirstOrDefault(x => x.Clave == pedido.Clave);
                if (o == null) return Mal(r, "No se encontró la obligación.");
                var estados = await LeerPresentacionesAsync(db, ct);
                var clave = ClaveEstado(pedido.Periodo, pedido.Clave);
                estados.TryGetValue(clave, out var estado);
                estado ??= new EstadoPresentacion();
                // Unmarking clears the date, constancia and user together. Generation fields stay
                // as they were, and a null constancia stays null.
                estado.PresentadaEl = pedido.Presentada ? DateTime.Now : null;
                estado.Constancia = pedido.Presentada ? pedido.Constancia?.Trim() : null;
                estado.Usuario = pedido.Presentada ? Usuario : null;
                estados[clave] = estado;
                await GuardarPresentacionesAsync(db, estados, ct);
                // Totals are computed after saving, so the returned cell matches what
                // PresentacionesAsync would show for the same period.
                var (cantidad, importe) = TotalDe(o, await TotalesDelRangoAsync(db, desde, hasta, ct));
                r.Celda = ACelda(o, pedido.Periodo, cantidad, importe, estado);
                return r;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImpuestosService.MarcarAsync");
                return Mal(r, "No se pudo guardar.");
            }
        }

        #endregion
    }
}
