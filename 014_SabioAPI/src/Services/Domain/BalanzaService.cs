/*
 * Serves a weighbridge client. It reads the tenant's catalogs for the selectors, reports the
 * quantities invoiced, delivered and credited per article for a work site, and records a truck
 * weighing in two steps, tare and then gross, which is later linked to a delivery note. Every
 * public method reads the tenant alias from the caller's claims and opens its own database context
 * for that alias; if the alias is empty, it returns an unauthorized error without touching the
 * database. Errors are logged and returned as a failed response through Fallar instead of being
 * thrown. A weighing normally goes through GrabarTaraAsync, then GrabarBrutoAsync, then
 * VincularRemitoAsync, and once linked it stops being pending and accepts no new gross.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Helpers;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Balanza;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de la báscula (tablet de galpón). Lee los catálogos para armar los selectores
    /// y graba el pesaje de la camioneta que entra: la tara primero, el bruto al volver con el
    /// material cargado.
    /// </summary>
    public partial class BalanzaService : ServiceErrorBase, IBalanzaService
    {
        /// <summary>
        /// Gives access to the current request, so Alias, UserId and UseCase are read again from
        /// the claims and headers each time those properties are used.
        /// </summary>
        private readonly IHttpContextAccessor httpContextAccessor;
        /// <summary>
        /// Creates one database context per call, bound to the tenant alias; each method disposes
        /// its own context when its using block ends.
        /// </summary>
        private readonly ISabioDbContextFactory sabioDbContextFactory;
        /// <summary>
        /// Supplies the next key from the GEN_PESAJES sequence when a new weighing is inserted.
        /// </summary>
        private readonly IPkSequenceService pkSequenceService;
        /// <summary>
        /// Writes the manual-entry audit events in AuditarCargaManualAsync.
        /// </summary>
        private readonly IUseCaseEventLogService useCaseEventLogService;

        /// <summary>Tope de resultados por buscador.</summary>
        private const int TopeBuscador = 200;

        /// <summary>Largo máximo de las obsolmedornes del pesaje.</summary>
        private const int LargoObserv = 100;

        /// <summary>Tabla de los movimientos no contables.</summary>
        private const string TablaNoContables = "MOVNOCONTABLES";

        /// <summary>
        /// Constructor con dependency injection.
        /// </summary>
        public BalanzaService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IPkSequenceService pkSequenceService,
            IUseCaseEventLogService useCaseEventLogService)
        {
            this.httpContextAccessor = httpContextAccessor;
            this.sabioDbContextFactory = sabioDbContextFactory;
            this.pkSequenceService = pkSequenceService;
            this.useCaseEventLogService = useCaseEventLogService;
        }

        /// <summary>
        /// Obtiene el Alias del claim del JWT para las consultas multi-tenant.
        /// </summary>
        private string Alias => httpContextAccessor.HttpContext?
            .User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant()
            ?? string.Empty;

        /// <summary>
        /// Obtiene el UserId del claim del JWT para auditoría.
        /// </summary>
        private short UserId => (short)FuncionesComunes.NNInt32(httpContextAccessor.HttpContext?
            .User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value);

        /// <summary>
        /// Código del caso de uso en curso, normalizado a 10 caracteres.
        /// </summary>
        private string UseCase => ApiUseCaseAuthorization.NormalizeCodigoUseCase10(
            UseCaseHeaderReader.GetUseCaseContextCode(httpContextAccessor.HttpContext));

        // =====================================================================
        // CONFIGURACIÓN: COMPRO / NRO. DE TICKET (por caso, PARAME)
        // =====================================================================

        /// <summary>
        /// Devuelve el código de comprobante de la balanza, el nro. de ticket, el lugar de carga
        /// por defecto y la clave OCC, propios del caso que abrió la sesión.
        /// </summary>
        public async Task<BalanzaConfigResponse> ObtenerConfigAsync()
        {
            // The response is created first, so every early exit, including the unauthorized one,
            // returns the same type filled through Fallar.
            BalanzaConfigResponse response = new BalanzaConfigResponse();
            // Alias is empty when there is no HTTP context or no Alias claim; in that case no
            // context is created.
            if (string.IsNullOrEmpty(Alias))
            {
                return Fallar(response, CreateUnauthorizedError());
            }

            try
            {
                // The context is disposed when the using block ends, including on the early
                // returns inside it in the other methods.
                using (SabioDbContext.SabioDbContext dbContext = sabioDbContextFactory.CreateDbContext(Alias))
                {
                    // Reads the settings of the use case named in the request header; without a
                    // Parame the defaults apply: empty document code, ticket and loading place
                    // zero after conversion, and OCC prefix "OCC".
                    ConfigCaso config = await LeerConfigAsync(dbContext);
                    // The normalized use case code is sent back so the client knows which case
                    // these settings belong to.
                    response.UseCase = UseCase;
                    response.CodCompro = config.CodCompro;
                    response.NroTicket = config.NroTicket;
                    response.LugarCargaDef = config.LugarCargaDef;
                    response.CodOcc = config.CodOcc;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and also passed into the error, so the caller gets a
                // failed response instead of an exception.
                Comunes.MyLogger.logger.Error(ex, "Error en Balanza.ObtenerConfigAsync");
                return Fallar(response, CreateGenericError("No se pudo leer la configuración de la balanza.", ex));
            }

            return response;
        }

        // =====================================================================
        // BUSCADORES
        // =====================================================================

        /// <summary>
        /// Busca en el catálogo que pida el cliente: vacío trae todos hasta el tope, un número
        /// busca por código y el texto libre por contenido; <paramref name="id"/> busca por número.
        /// </summary>
        public async Task<BalanzaBuscarResponse> BuscarAsync(string entidad, string texto, int padre, int id = 0)
        {
            BalanzaBuscarResponse response = new BalanzaBuscarResponse();
            if (string.IsNullOrEmpty(Alias))
            {
                return Fallar(response, CreateUnauthorizedError());
            }

            try
            {
                using (SabioDbContext.SabioDbContext dbContext = sabioDbContextFactory.CreateDbContext(Alias))
                {
                    // An id above zero replaces the typed text with its digits, so the numeric
                    // branches below apply; for example id 42 gives busco "42", esNumero true and
                    // nro 42.
                    string busco = id > 0 ? id.ToString() : (texto ?? "").Trim();
                    // Any text that parses as an int takes the exact-code branch instead of the
                    // text search, so typing "123" never searches for names that contain 123.
                    bool esNumero = int.TryParse(busco, out int nro);
                    // The upper-cased pattern is compared with upper-cased columns, which makes
                    // the text search case-insensitive.
                    string patron = busco.ToUpperInvariant();

                    // The entity name is trimmed and lower-cased, so "Clientes " also selects the
                    // customer search; null becomes empty and falls into the default error.
                    switch ((entidad ?? "").Trim().ToLowerInvariant())
                    {
                        case "clientes":
                            // Customers are restricted to debtor account types in a separate
                            // helper; the last argument tells it that the code came from an id.
                            response.Items = await BuscarClientesAsync(dbContext, busco, esNumero, nro, patron, id > 0);
                            break;

                        case "vehiculos":
                            IQueryable<VehiculosModel> vehiculos = dbContext.Vehiculos.AsNoTracking().AsQueryable();
                            if (esNumero)
                            {
                                // A number only matches the vehicle number, not the plate.
                                vehiculos = vehiculos.Where(v => v.Numero == nro);
                            }
                            else if (busco.Length > 0)
                            {
                                // Free text matches either the plate (Patcha) or the description;
                                // a null description is compared as empty.
                                vehiculos = vehiculos.Where(v => v.Patcha.ToUpper().Contains(patron)
                                    || (v.Descri ?? "").ToUpper().Contains(patron));
                            }
                            // Each branch sorts by the displayed name and keeps at most
                            // TopeBuscador (200) rows, so an empty search returns the first 200 in
                            // alphabetical order.
                            response.Items = await vehiculos.OrderBy(v => v.Descri).Take(TopeBuscador)
                                .Select(v => new BalanzaOpcionDTO
                                {
                                    Id = v.Numero, Numero = v.Numero,
                                    Nombre = v.Descri ?? "", Detalle = v.Patcha
                                }).ToListAsync();
                            break;

                        case "transportes":
                            IQueryable<TransportesModel> transportes = dbContext.Transportes.AsNoTracking().AsQueryable();
                            // A padre above zero is the selected vehicle number; zero or less
                            // lists transports without that restriction.
                            if (padre > 0)
                            {
                                // Transportes habilitados para el vehículo
                                IQueryable<int> ids = dbContext.Vehxtra.AsNoTracking()
                                    .Where(x => x.Numveh == padre).Select(x => x.Numtra);
                                // The list of ids is still a query, so the filter reaches the
                                // database as a subquery instead of being loaded first.
                                transportes = transportes.Where(t => ids.Contains(t.Cuenta));
                            }
                            // The code or text filter is added on top of the vehicle filter, so a
                            // typed code outside the vehicle's allowed transports returns nothing.
                            if (esNumero)
                            {
                                transportes = transportes.Where(t => t.Cuenta == nro);
                            }
                            else if (busco.Length > 0)
                            {
                                transportes = transportes.Where(t => (t.Nombre ?? "").ToUpper().Contains(patron));
                            }
                            response.Items = await transportes.OrderBy(t => t.Nombre).Take(TopeBuscador)
                                .Select(t => new BalanzaOpcionDTO
                                {
                                    Id = t.Cuenta, Numero = t.Cuenta,
                                    Nombre = t.Nombre ?? "", Detalle = t.Cuit ?? ""
                                }).ToListAsync();
                            break;

                        case "choferes":
                            IQueryable<ChoferesModel> choferes = dbContext.Choferes.AsNoTracking().AsQueryable();
                            // Here padre is the selected transport, and only the drivers linked to
                            // it in Choxtra are offered.
                            if (padre > 0)
                            {
                                // Choferes habilitados del transporte
                                IQueryable<short> ids = dbContext.Choxtra.AsNoTracking()
                                    .Where(x => x.Numtra == padre).Select(x => x.Numcho);
                                choferes = choferes.Where(c => ids.Contains(c.Numero));
                            }
                            // When the search comes by id, only the driver number is compared, so
                            // a driver whose DNI equals that number is not returned.
                            if (id > 0)
                            {
                                choferes = choferes.Where(c => c.Numero == nro);
                            }
                            else if (esNumero)
                            {
                                // A typed number can be the driver number or the DNI; the DNI is
                                // compared with the trimmed text exactly as typed.
                                choferes = choferes.Where(c => c.Numero == nro || c.Dni == busco);
                            }
                            else if (busco.Length > 0)
                            {
                                choferes = choferes.Where(c => (c.Nombre ?? "").ToUpper().Contains(patron));
                            }
                            response.Items = await choferes.OrderBy(c => c.Nombre).Take(TopeBuscador)
                                .Select(c => new BalanzaOpcionDTO
                                {
                                    Id = c.Numero, Numero = c.Numero,
                                    Nombre = c.Nombre ?? "", Detalle = c.Dni
                                }).ToListAsync();
                            break;

                        case "lugares":
                            IQueryable<Lugar_CargaModel> lugares = dbContext.Lugar_Carga.AsNoTracking().AsQueryable();
                            // Loading places have no parent; padre is not used in this branch.
                            if (esNumero)
                            {
                                lugares = lugares.Where(l => l.Numero == nro);
                            }
                            else if (busco.Length > 0)
                            {
                                lugares = lugares.Where(l => (l.Nombre ?? "").ToUpper().Contains(patron));
                            }
                            response.Items = await lugares.OrderBy(l => l.Nombre).Take(TopeBuscador)
                                .Select(l => new BalanzaOpcionDTO
                                {
                                    Id = l.Numero, Numero = l.Numero, Nombre = l.Nombre ?? ""
                                }).ToListAsync();
                            break;

                        default:
                            // Any other entity name is a parameter error; returning from inside
                            // the using still disposes the context.
                            return Fallar(response, CreateParameterError($"El buscador {entidad} no existe en la balanza."));
                    }
                }
            }
            catch (Exception ex)
            {
                // The entity name goes into the log so it shows which catalog failed.
                Comunes.MyLogger.logger.Error(ex, "Error en Balanza.BuscarAsync {Entidad}", entidad);
                return Fallar(response, CreateGenericError("No se pudo buscar.", ex));
            }

            return response;
        }

        /// <summary>
        /// Clientes (cuentas deudoras): por número de cuenta cuando se pide el id; un número tecleado
        /// también busca el CUIT, y el texto libre busca por nombre.
        /// </summary>
        private static async Task<List<BalanzaOpcionDTO>> BuscarClientesAsync(SabioDbContext.SabioDbContext db,
            string busco, bool esNumero, int nro, string patron, bool porId)
        {
            // Only accounts whose type in Tipocuenta has Esdeud true are searched, with an
            // existence filter that runs in the database.
            IQueryable<CuentasModel> cuentas = db.Cuentas.AsNoTracking()
                .Where(c => db.Tipocuenta.Any(t => t.Numero == c.Tipo && t.Esdeud == true));
            if (porId)
            {
                // With porId only the internal number is compared, so a CUIT equal to the id is
                // not matched.
                cuentas = cuentas.Where(c => c.Numint == nro);
            }
            else if (esNumero)
            {
                // A typed number matches either the internal account number or the CUIT written
                // exactly as typed.
                cuentas = cuentas.Where(c => c.Numint == nro || c.Cuit == busco);
            }
            else if (busco.Length > 0)
            {
                // Free text only matches the name; an empty busco leaves the list unfiltered
                // except for the debtor rule.
                cuentas = cuentas.Where(c => (c.Nombre ?? "").ToUpper().Contains(patron));
            }
            return await cuentas.OrderBy(c => c.Nombre).Take(TopeBuscador)
                .Select(c => new BalanzaOpcionDTO
                {
                    Id = c.Numint, Numero = c.Numint,
                    Nombre = c.Nombre ?? "", Detalle = c.Cuit ?? ""
                }).ToListAsync();
        }

        /// <summary>
        /// Configuración de la balanza en el PARAME del caso de uso en curso: comprobante de los
        /// documentos, nro. de ticket, lugar de carga por defecto y clave OCC.
        /// </summary>
        private async Task<ConfigCaso> LeerConfigAsync(SabioDbContext.SabioDbContext db)
        {
            // An empty use case code skips the query and leaves parame null, which Parame treats
            // as having no keys.
            string? codigo = UseCase;
            string? parame = string.IsNullOrEmpty(codigo) ? null : await (from u in db.Usecase.AsNoTracking()
                                                                          where u.Codigo == codigo
                                                                          select u.Parame).FirstOrDefaultAsync();

            // Keys are found regardless of case, so "codcompro=..." in the Parame is read as
            // CODCOMPRO.
            Dictionary<string, string> clave = Parame(parame);
            // The document code is trimmed, upper-cased and stripped of apostrophes before
            // cutting; for example " re'm1 " becomes "REM1" and then "REM".
            string compro = clave.GetValueOrDefault("CODCOMPRO", "").Trim().ToUpperInvariant().Replace("'", "");
            compro = compro.Length > 3 ? compro.Substring(0, 3) : compro;
            // Only letters and digits are kept, up to three; for example "o-c-x9" becomes "OCX".
            string codocc = new string(clave.GetValueOrDefault("CODOCC", "").Trim().ToUpperInvariant()
                .Where(char.IsLetterOrDigit).Take(3).ToArray());

            // A missing NROTICKET or LUGARCARGADEF becomes the text "0" before conversion, and a
            // CODOCC with no letters or digits falls back to "OCC".
            return new ConfigCaso(
                compro,
                FuncionesComunes.NNInt32(clave.GetValueOrDefault("NROTICKET", "0")),
                (short)FuncionesComunes.NNInt32(clave.GetValueOrDefault("LUGARCARGADEF", "0")),
                codocc.Length == 0 ? "OCC" : codocc);
        }

        /// <summary>
        /// Configuración del caso en curso leída del PARAME: comprobante, ticket, lugar de carga
        /// por defecto y la clave OCC.
        /// </summary>
        private sealed record ConfigCaso(string CodCompro, int NroTicket, short LugarCargaDef, string CodOcc);

        // =====================================================================
        // OBRAS
        // =====================================================================

        /// <summary>
        /// Obras del cliente: si tiene alguna y cuáles siguen vigentes (sin vencimiento o con
        /// vencimiento desde hoy).
        /// </summary>
        public async Task<BalanzaObrasResponse> ObtenerObrasAsync(int cuenta)
        {
            BalanzaObrasResponse response = new BalanzaObrasResponse();
            if (string.IsNullOrEmpty(Alias))
            {
                return Fallar(response, CreateUnauthorizedError());
            }
            // A non-positive account is not an error: the response comes back with its default
            // values and the database is not queried.
            if (cuenta <= 0)
            {
                return response;
            }

            try
            {
                using (SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(Alias))
                {
                    // Today's local date is taken once so every row is compared against the same
                    // day.
                    DateTime hoy = DateTime.Today;
                    // All of the account's work sites are loaded, expired ones included, because
                    // TieneObras must reflect whether there is any.
                    var obras = await (from o in db.Obras.AsNoTracking()
                                                                    where o.Cuenta == cuenta
                                                                    select new { o.Numint, o.Descri, o.Fecven }).ToListAsync();

                    // TieneObras can be true with Vigentes empty when every work site has expired.
                    response.TieneObras = obras.Count > 0;
                    // The validity filter runs in memory and compares only the date: a site that
                    // expires today stays valid, one that expired yesterday is dropped.
                    response.Vigentes = obras
                        .Where(o => !o.Fecven.HasValue || o.Fecven.Value.Date >= hoy)
                        .OrderBy(o => o.Descri)
                        .Select(o => new BalanzaOpcionDTO { Id = o.Numint, Numero = o.Numint, Nombre = o.Descri ?? "" })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Balanza.ObtenerObrasAsync");
                return Fallar(response, CreateGenericError("No se pudieron leer las obras de la cuenta.", ex));
            }

            return response;
        }

        /// <summary>
        /// Renglón de facturación de la obra por artículo: facturado, remitado y acreditado.
        /// </summary>
        private sealed record RenglonFacturaObra(string Codart, decimal Facturado, decimal Remitado, decimal Acreditado);

        /// <summary>
        /// Entrega de la obra por artículo: lo facturado en la OCC de la obra, lo remitado y lo
        /// acreditado (devuelto), para que el operario vea cuánto le queda por cargar.
        /// </summary>
        public async Task<EntregaObraResponse> ObtenerEntregaObraAsync(int obra, int cuenta)
        {
            EntregaObraResponse response = new EntregaObraResponse();
            if (string.IsNullOrEmpty(Alias))
            {
                return Fallar(response, CreateUnauthorizedError());
            }
            // Unlike ObtenerObrasAsync, a missing work site here is a parameter error.
            if (obra <= 0)
            {
                return Fallar(response, CreateParameterError("Falta la obra."));
            }

            try
            {
                using (SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(Alias))
                {
                    // The work site must belong to the given account; a mismatched pair is
                    // reported as not found instead of returning another customer's figures.
                    if (!await db.Obras.AsNoTracking().AnyAsync(o => o.Numint == obra && o.Cuenta == cuenta))
                    {
                        return Fallar(response, CreateNotFoundError($"La obra {obra} no es de la cuenta {cuenta}."));
                    }

                    // This prefix drives the queries below: movimientos is the still unexecuted
                    // set of Asient values of the non-annulled OCC documents linked to this work
                    // site through Movobras; trasladado loads the Moncmovvigenmple lines of those
                    // entries and remitido loads the Moncmovvigenpple lines whose Prenum points to
                    // one of them.
                    string codOcc = (await LeerConfigAsync(db)).CodOcc;

                    // OCC de la obra sin anular.
                    var movimientos = db.Movnocontables.AsNoTracking()
                        .Where(m => m.Prefijo == codOcc && m.Prenum == 0 && m.Fecanu == null && m.Asient != null)
                        .Join(db.Movobras.AsNoTracking().Where(mo => mo.Numobr == obra), m => m.Numint, mo => mo.Nummov, (m, mo) => m.Asient);

                    // Los renglones de la OCC son lo facturado; los demás, lo devuelto.
                    var trasladado = await db.Moncmovvigenmple.AsNoTracking()
                        .Where(m => m.Prefijo == codOcc && m.Numint == 0 && m.Prenum == 0 && m.Fecanu == null && m.Asient != null
                            && m.Artcod != null && movimientos.Contains(m.Asient.Value))
                        .Select(m => new { Codart = m.Artcod!, EsOcc = m.Grilla2 == "OCC", m.Cantid })
                        .ToListAsync();

                    // Lo entregado en remitos contra la OCC.
                    var remitido = await db.Moncmovvigenpple.AsNoTracking()
                        .Where(m => movimientos.Contains(m.Prenum!.Value) && m.Artcod != null)
                        .Select(m => new { Codart = m.Artcod!, EsOcc = m.Grilla3 == "OCC", m.Cantid })
                        .ToListAsync();

                    // Totals are keyed by article code regardless of case, so "ab1" and "AB1" add
                    // up on the same line.
                    Dictionary<string, RenglonFacturaObra> renglones = new Dictionary<string, RenglonFacturaObra>(StringComparer.OrdinalIgnoreCase);
                    // Renglon trims the code and returns the existing line or inserts one at zero;
                    // the first spelling seen remains as the stored Codart and as the key used
                    // below.
                    RenglonFacturaObra Renglon(string codart) => renglones.TryGetValue(codart.Trim(), out RenglonFacturaObra? r)
                        ? r : renglones[codart.Trim()] = new RenglonFacturaObra(codart.Trim(), 0, 0, 0);
                    // Lines of the OCC entries marked "OCC" in Grilla2 add to Facturado and all
                    // the others add to Acreditado; a null quantity counts as zero.
                    foreach (var t in trasladado)
                    {
                        RenglonFacturaObra r = Renglon(t.Codart);
                        // The records are immutable, so each sum creates a new one with `with` and
                        // stores it under the same key.
                        renglones[r.Codart] = t.EsOcc
                            ? r with { Facturado = r.Facturado + t.Cantid.GetValueOrDefault() }
                            : r with { Acreditado = r.Acreditado + t.Cantid.GetValueOrDefault() };
                    }
                    // Delivery lines marked "OCC" in Grilla3 also add to Facturado and the rest to
                    // Remitado; for example, an OCC line of 10 plus deliveries of 4 and 3 end as
                    // Facturado 10, Remitado 7, Acreditado 0.
                    foreach (var e in remitido)
                    {
                        RenglonFacturaObra r = Renglon(e.Codart);
                        renglones[r.Codart] = e.EsOcc
                            ? r with { Facturado = r.Facturado + e.Cantid.GetValueOrDefault() }
                            : r with { Remitado = r.Remitado + e.Cantid.GetValueOrDefault() };
                    }

                    // Lines are sorted by article code; with no matching entries the list is empty
                    // and the response still succeeds.
                    response.Renglones = renglones.Values.OrderBy(r => r.Codart)
                        .Select(r => new EntregaObraRenglonDTO { Codart = r.Codart, Facturado = r.Facturado, Remitado = r.Remitado, Acreditado = r.Acreditado })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Balanza.ObtenerEntregaObraAsync");
                return Fallar(response, CreateGenericError("No se pudo leer la entrega de la obra.", ex));
            }

            return response;
        }

        // =====================================================================
        // PESAJES: LEER / GRABAR
        // =====================================================================

        /// <summary>
        /// Pesajes abiertos: sin remito vinculado ni anulados, los más viejos primero.
        /// </summary>
        public async Task<PesajesPendientesResponse> ObtenerPendientesAsync()
        {
            PesajesPendientesResponse response = new PesajesPendientesResponse();
            if (string.IsNullOrEmpty(Alias))
            {
                return Fallar(response, CreateUnauthorizedError());
            }

            try
            {
                using (SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(Alias))
                {
                    // A null or zero Numrem means no delivery note is linked, and a null Anulad
                    // counts as not annulled; weighings with only a tare are included, oldest tare
                    // first by date and time, with Numint breaking ties.
                    List<PesajesModel> pesajes = await db.Pesajes.AsNoTracking()
                        .Where(p => (p.Numrem ?? 0) == 0 && p.Anulad != true)
                        .OrderBy(p => p.Fectar).ThenBy(p => p.Hortar).ThenBy(p => p.Numint)
                        .ToListAsync();
                    // ADto replaces null columns with zero, empty or false, so the client never
                    // receives null in those fields.
                    response.Pesajes = pesajes.Select(ADto).ToList();
                }
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Balanza.ObtenerPendientesAsync");
                return Fallar(response, CreateGenericError("No se pudieron leer los pesajes pendientes.", ex));
            }

            return response;
        }

        /// <summary>
        /// Lee un pesaje entero.
        /// </summary>
        public async Task<PesajeResponse> ObtenerPesajeAsync(int numint)
        {
            PesajeResponse response = new PesajeResponse();
            if (string.IsNullOrEmpty(Alias))
            {
                return Fallar(response, CreateUnauthorizedError());
            }

            try
            {
                using (SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(Alias))
                {
                    // Read-only lookup, without change tracking.
                    PesajesModel? pesaje = await db.Pesajes.AsNoTracking().FirstOrDefaultAsync(x => x.Numint == numint);
                    if (pesaje == null)
                    {
                        return Fallar(response, CreateNotFoundError($"No existe el pesaje {numint}."));
                    }

                    response.Pesaje = ADto(pesaje);
                }
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Balanza.ObtenerPesajeAsync");
                return Fallar(response, CreateGenericError("No se pudo leer el pesaje.", ex));
            }

            return response;
        }

        /// <summary>
        /// Graba un pesaje nuevo con la tara: NUMINT = GEN_PESAJES, COMPRO del caso, LUGCAR por
        /// defecto si faltó, TARA y FECTAR/HORTAR del momento.
        /// </summary>
        public async Task<GrabarPesajeResponse> GrabarTaraAsync(GrabarTaraRequest request)
        {
            GrabarPesajeResponse response = new GrabarPesajeResponse();
            if (string.IsNullOrEmpty(Alias))
            {
                return Fallar(response, CreateUnauthorizedError());
            }

            // Transport, driver, work site and loading place are optional; only the vehicle, the
            // customer and the product are required.
            if (request.Vehiculo <= 0 || request.Cuenta <= 0 || string.IsNullOrWhiteSpace(request.Codart))
            {
                return Fallar(response, CreateParameterError("Faltan el vehículo, el cliente o el producto."));
            }

            // A tare of zero or less means nothing was weighed.
            if (request.Tara <= 0)
            {
                return Fallar(response, CreateParameterError("Debe tomar la TARA antes de grabar."));
            }

            try
            {
                using (SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(Alias))
                {
                    // The settings are read before inserting because the document code and the
                    // default loading place are copied into the new row.
                    ConfigCaso config = await LeerConfigAsync(db);

                    // Local server time is split into a date column and a time-of-day column.
                    DateTime ahora = DateTime.Now;
                    // The key comes from GEN_PESAJES before inserting, so the DTO already has it;
                    // a request loading place of zero or less is replaced by the use case default,
                    // and Observ is trimmed and cut to 100 characters.
                    PesajesModel pesaje = new PesajesModel
                    {
                        Numint = await pkSequenceService.GetNextByNameAsync(db, "GEN_PESAJES"),
                        Numveh = request.Vehiculo,
                        Numtra = request.Transporte,
                        Numcho = request.Chofer,
                        Ctacte = request.Cuenta,
                        Codart = request.Codart.Trim(),
                        Lugcar = request.LugarCarga > 0 ? request.LugarCarga : config.LugarCargaDef,
                        Numobr = request.Obra,
                        Observ = Cortar(request.Observ),
                        Tara = request.Tara,
                        Fectar = ahora.Date,
                        Hortar = ahora.TimeOfDay,
                        Compro = config.CodCompro
                    };

                    db.Pesajes.Add(pesaje);
                    await db.SaveChangesAsync();
                    // The DTO is built from the saved entity, so the client receives the assigned
                    // Numint and the tare stamps.
                    response.Pesaje = ADto(pesaje);
                }
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Balanza.GrabarTaraAsync");
                return Fallar(response, CreateGenericError("No se pudo grabar la tara.", ex));
            }

            return response;
        }

        /// <summary>
        /// Completa un pesaje con el bruto al volver cargado, siempre que no tenga remito
        /// vinculado y el bruto supere a la tara.
        /// </summary>
        public async Task<GrabarPesajeResponse> GrabarBrutoAsync(int numint, GrabarBrutoRequest request)
        {
            GrabarPesajeResponse response = new GrabarPesajeResponse();
            if (string.IsNullOrEmpty(Alias))
            {
                return Fallar(response, CreateUnauthorizedError());
            }

            // It is checked before opening the database, so an empty reading costs no query.
            if (request.Bruto <= 0)
            {
                return Fallar(response, CreateParameterError("Debe tomar el BRUTO antes de grabar."));
            }

            try
            {
                using (SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(Alias))
                {
                    // Loaded with tracking, unlike the readers, so the assignments below are
                    // written by SaveChangesAsync.
                    PesajesModel? pesaje = await db.Pesajes.FirstOrDefaultAsync(x => x.Numint == numint);
                    if (pesaje == null)
                    {
                        return Fallar(response, CreateNotFoundError($"No existe el pesaje {numint}."));
                    }

                    // Un pesaje ya vinculado a un remito no admite otro bruto.
                    if ((pesaje.Numrem ?? 0) > 0)
                    {
                        // Once linked, the weighing stays closed; another load needs a new
                        // weighing that starts with its own tare.
                        return Fallar(response, CreateParameterError(
                            $"El pesaje {numint} ya tiene el remito grabado (ID {pesaje.Numrem}). Para otra carga, empezá un pesaje nuevo."));
                    }

                    // The gross must be strictly greater than the tare, with a missing tare taken
                    // as zero; for example, with tare 8000 a gross of 8000 is rejected and 8001 is
                    // accepted.
                    if (request.Bruto <= (pesaje.Tara ?? 0))
                    {
                        return Fallar(response, CreateParameterError("El BRUTO debe ser mayor que la TARA."));
                    }

                    // While no remito is linked, the gross can be recorded again; each call
                    // replaces the gross, its date and its time.
                    DateTime ahora = DateTime.Now;
                    pesaje.Bruto = request.Bruto;
                    pesaje.Fecbru = ahora.Date;
                    pesaje.Horbru = ahora.TimeOfDay;
                    // Work site and Observ are overwritten with the request values, so the client
                    // must send them again even if they did not change.
                    pesaje.Numobr = request.Obra;
                    pesaje.Observ = Cortar(request.Observ);

                    await db.SaveChangesAsync();
                    response.Pesaje = ADto(pesaje);
                }
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Balanza.GrabarBrutoAsync");
                return Fallar(response, CreateGenericError("No se pudo grabar el bruto.", ex));
            }

            return response;
        }

        /// <summary>
        /// Vincula el remito recién generado al pesaje cuyo bruto gatilló su creación, para que
        /// un reingreso de la misma carga retome el remito existente en vez de crear uno nuevo.
        /// </summary>
        /// <remarks>
        /// Si el pesaje ya está vinculado a un Numrem distinto, no pisa el vínculo existente y
        /// devuelve error: es una señal de remito posiblemente duplicado para revisión manual.
        /// </remarks>
        public async Task<GrabarPesajeResponse> VincularRemitoAsync(int numint, VincularRemitoRequest request)
        {
            GrabarPesajeResponse response = new GrabarPesajeResponse();
            if (string.IsNullOrEmpty(Alias))
            {
                return Fallar(response, CreateUnauthorizedError());
            }

            if (request.Numrem <= 0)
            {
                return Fallar(response, CreateParameterError("Falta el número del remito."));
            }

            try
            {
                using (SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(Alias))
                {
                    // Loaded with tracking so that assigning Numrem is saved by SaveChangesAsync.
                    PesajesModel? pesaje = await db.Pesajes.FirstOrDefaultAsync(x => x.Numint == numint);
                    if (pesaje == null)
                    {
                        return Fallar(response, CreateNotFoundError($"No existe el pesaje {numint}."));
                    }

                    // Sending the same number again is accepted and saved, so a retry succeeds;
                    // only a different existing number is rejected. For example, with 55 stored,
                    // 55 passes and 56 fails.
                    if ((pesaje.Numrem ?? 0) > 0 && pesaje.Numrem != request.Numrem)
                    {
                        return Fallar(response, CreateParameterError(
                            $"El pesaje {numint} ya está vinculado al remito ID {pesaje.Numrem}. Revisá si el remito {request.Numrem} está duplicado."));
                    }

                    // From here on the weighing leaves ObtenerPendientesAsync and GrabarBrutoAsync
                    // refuses a new gross.
                    pesaje.Numrem = request.Numrem;
                    await db.SaveChangesAsync();
                    response.Pesaje = ADto(pesaje);
                }
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Balanza.VincularRemitoAsync");
                return Fallar(response, CreateGenericError("No se pudo vincular el remito al pesaje.", ex));
            }

            return response;
        }

        /// <summary>
        /// Deja el rastro de una carga manual de la tara o del bruto en el registro de eventos
        /// del caso de uso. El pesaje ya quedó grabado antes, así que un fallo al auditar no lo
        /// rechaza.
        /// </summary>
        public async Task<GrabarPesajeResponse> AuditarCargaManualAsync(AuditoriaPesajeManualRequest request)
        {
            GrabarPesajeResponse response = new GrabarPesajeResponse();
            if (string.IsNullOrEmpty(Alias))
            {
                return Fallar(response, CreateUnauthorizedError());
            }

            try
            {
                using (SabioDbContext.SabioDbContext db = sabioDbContextFactory.CreateDbContext(Alias))
                {
                    // La clave se acota a 20 caracteres, sin errores.
                    string clave = (request.Clave ?? "").Trim();
                    // For example, a 25-character key keeps its first 20; null becomes empty.
                    clave = clave.Length <= 20 ? clave : clave[..20];

                    // The event code is MANUALBRUT or MANUALTARA, each 10 characters long; the
                    // user comes from the UserId claim and the weighing number is passed as
                    // received, without checking it against Pesajes.
                    await useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                        db,
                        UserId,
                        request.EsBruto ? "MANUALBRUT" : "MANUALTARA",
                        request.Texto ?? "",
                        request.Numint,
                        clave);
                }
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Balanza.AuditarCargaManualAsync");
                return Fallar(response, CreateGenericError("No se pudo registrar la auditoría de la carga manual.", ex));
            }

            // On success the returned response carries no Pesaje.
            return response;
        }

        // =====================================================================
        // AUXILIARES
        // =====================================================================

        /// <summary>Entidad en el DTO del pesaje.</summary>
        private static PesajeDTO ADto(PesajesModel p) => new PesajeDTO
        {
            Numint = p.Numint,
            Numveh = p.Numveh,
            Numtra = p.Numtra,
            Numcho = p.Numcho,
            Ctacte = p.Ctacte,
            Codart = p.Codart ?? "",
            Lugcar = p.Lugcar,
            Numobr = p.Numobr ?? 0,
            Observ = p.Observ ?? "",
            Tara = p.Tara ?? 0m,
            Fectar = p.Fectar,
            Hortar = p.Hortar,
            Bruto = p.Bruto ?? 0m,
            Fecbru = p.Fecbru,
            Horbru = p.Horbru,
            Numrem = p.Numrem ?? 0,
            Anulad = p.Anulad ?? false,
            Compro = p.Compro ?? ""
        };

        /// <summary>Parámetros clave=valor separados por coma del PARAME (UPPER).</summary>
        private static Dictionary<string, string> Parame(string parame)
        {
            // Keys are stored upper-cased and are also looked up regardless of case.
            Dictionary<string, string> resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A null Parame yields an empty dictionary; empty pieces from doubled commas are
            // skipped, and because of the split a value cannot contain a comma.
            foreach (string parte in (parame ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first '=' splits, so "A=B=C" gives key A and value "B=C".
                int corte = parte.IndexOf('=');
                // Pieces without '=' or that begin with '=' are ignored.
                if (corte > 0)
                {
                    // A repeated key keeps the last value; for example "nroticket=5, NROTICKET=7"
                    // leaves NROTICKET as "7".
                    resultado[parte[..corte].Trim().ToUpperInvariant()] = parte[(corte + 1)..].Trim();
                }
            }
            return resultado;
        }

        /// <summary>Recorta las obsolmedornes al largo de columna.</summary>
        private static string Cortar(string texto)
        {
            // Null becomes empty text before trimming.
            string valor = (texto ?? "").Trim();
            // LargoObserv is 100, so a 120-character text keeps its first 100.
            return valor.Length <= LargoObserv ? valor : valor[..LargoObserv];
        }

        /// <summary>Devuelve la respuesta con el error cargado (success=false).</summary>
        private static T Fallar<T>(T response, ErrorModelDTO error) where T : ResponseModelDTO
        {
            // The same instance is returned so callers can write return Fallar(...) in a single
            // statement.
            response.Success = false;
            response.Error = error;
            return response;
        }
    }
}
