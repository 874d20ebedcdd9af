/*
 * Records cash and payment drafts as pending rows in Contables_Provisorios, with their attachments
 * in Contables_Provisorios_Img, and serves them back for listing, detail, cancellation and
 * application. GrabarAsync validates the snapshot and totals its payment means through Desglosar.
 * It then stores the snapshot as camelCase JSON in Datos, without images, and writes the header
 * and the images in one transaction. The list, summary and detail methods read that JSON back,
 * rebuild totals, counts or labels per means, and join image counts or image bytes from the image
 * table. State moves from 'P' to 'C' on cancel or to 'A' on apply, and both updates touch only
 * rows still in 'P'.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Comunes;
using QuataTia.DTOs.CobrosPagos;
using SabioDbContext;
using SabioAPI.Interfaces;
using System.Data;
using System.Text.Json;

namespace SabioAPI.Services.Domain {
    // Encola cobros/pagos escritos desde POS en la p\u00e1gina sat\u00e9lite.
    // Las filas quedan en estado 'P' (pendiente) hasta que el usuario del
    // programa de escritorio las liste, verifique y aplique via el flujo
    // normal de CobranzasService.GuardarAsync/PagosService.GuardarAsync.
    //
    // Al aplicar un pendiente, el caller debe llamar a MarcarAplicadoAsync
    // con el id del provisorio y el nro de asiento que se acaba de generar;
    // eso deja el rastro de vinculo entre ambos asientos.

    public class ProvisoriosService : IProvisoriosService {
        /// <summary>
        /// Read only for claims: Alias selects the company database, and TipoUsuario and UserId
        /// resolve the user number.
        /// </summary>
        private readonly IHttpContextAccessor _http;
        private readonly ISabioDbContextFactory _dbFactory;
        /// <summary>
        /// Supplies the Numero keys for both tables; GrabarAsync requests them inside its
        /// transaction.
        /// </summary>
        private readonly IPkSequenceService _pkSequence;
        /// <summary>
        /// VendedorLogueado() returns a vendor number when the session is limited to one vendor; a
        /// null result removes the vendor restriction from the queries below.
        /// </summary>
        private readonly IAlcanceCuentaService _alcanceCuenta;

        public ProvisoriosService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IPkSequenceService pkSequenceService,
            IAlcanceCuentaService alcanceCuentaService) {
            _http = httpContextAccessor;
            _dbFactory = sabioDbContextFactory;
            _pkSequence = pkSequenceService;
            _alcanceCuenta = alcanceCuentaService;
        }

        /// <summary>
        /// Returns the Alias claim, or an empty string when there is no HTTP context, user or
        /// claim. Every method that opens its own context stops with an empty, false or null result
        /// when this is empty.
        /// </summary>
        private string GetAlias() {
            return _http.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value ?? string.Empty;
        }

        /// <summary>
        /// Maps the session to a user number by user type. Type 0 uses UserId itself. Types 1 and 3
        /// read Permiso from the Cuentas row whose Numint is UserId, and type 2 reads Permiso from
        /// the Vendedores row whose Numero is UserId. A missing row yields 0 from
        /// FirstOrDefaultAsync, and any other type returns 0; callers treat 0 as unresolved and
        /// stop.
        /// </summary>
        private async Task<short> ObtenerNumeroUsuarioAsync(SabioDbContext.SabioDbContext db) {
            int tipo = FuncionesComunes.NNInt32(_http.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value);
            int userId = FuncionesComunes.NNInt32(_http.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "UserId")?.Value);
            if (tipo == 0) return (short)userId;
            if (tipo == 1) {
                short perm = await db.Cuentas.AsNoTracking().Where(c => c.Numint == userId).Select(c => c.Permiso).FirstOrDefaultAsync();
                return perm;
            }
            if (tipo == 2) {
                short perm = await db.Vendedores.AsNoTracking().Where(v => v.Numero == (short)userId).Select(v => v.Permiso).FirstOrDefaultAsync();
                return perm;
            }
            if (tipo == 3) {
                short perm = await db.Cuentas.AsNoTracking().Where(c => c.Numint == userId).Select(c => c.Permiso).FirstOrDefaultAsync();
                return perm;
            }
            return 0;
        }

        /// <summary>
        /// Validation runs before any write, in this order: alias, selected account, positive
        /// total, existing account, vendor scope, assigned vendor and resolvable user. Each failure
        /// returns Success=false with a Detail message. On success response.Id holds the new
        /// provisorio number; any exception is logged and its message returned as Detail.
        /// </summary>
        public async Task<GrabarProvisorioResponseDTO> GrabarAsync(GrabarProvisorioRequestDTO dto) {
            var response = new GrabarProvisorioResponseDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias)) {
                response.Success = false;
                response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "Alias de empresa no disponible." };
                return response;
            }
            // The 'is null or 0' pattern rejects both a missing account number and a zero one.
            if (dto.Snapshot.CuentaSeleccionada is null or 0) {
                response.Success = false;
                response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "El provisorio requiere una cuenta seleccionada." };
                return response;
            }
            // The total comes from the payment means, not from Snapshot.MontoTotal, and this
            // computed value is what gets stored in Imptot. For example, one Efectivo line with
            // Pesos 0, Monto 100 and Tasa 1.5 gives 150; a snapshot with no means gives 0 and is
            // rejected.
            var desglose = Desglosar(dto.Snapshot);
            if (desglose.Total <= 0m) {
                response.Success = false;
                response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "El importe del provisorio debe ser mayor a 0 (sin medios de pago cargados)." };
                return response;
            }
            try {
                using var db = _dbFactory.CreateDbContext(alias);
                // Only Vended is projected; a null result means no account has that Numint.
                var cuenta = await db.Cuentas.AsNoTracking().Where(c => c.Numint == dto.Snapshot.CuentaSeleccionada!.Value).Select(c => new { c.Vended }).FirstOrDefaultAsync();
                if (cuenta == null) {
                    response.Success = false;
                    response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "Cuenta no encontrada." };
                    return response;
                }
                var vended = cuenta.Vended;
                // Repartidor: no puede cargarse un provisorio a una cuenta que el
                // sistema asigna a otro vendedor (tiene rutas mas que de venta).
                var vendLogP = _alcanceCuenta.VendedorLogueado();
                // Checked before the zero-vendor test, so a restricted session gets the portfolio
                // message for any account whose vendor differs from its own.
                if (vendLogP.HasValue && vended != vendLogP.Value) {
                    response.Success = false;
                    response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "La cuenta no pertenece a tu cartera de clientes: no pod\u00e9s cargarle un provisorio." };
                    return response;
                }
                if (vended == 0) {
                    // Sin vendedor (USUARIOS.VENDCOB=0) el provisorio quedaria
                    // huerfano: el CRM lo filtra por VENDED y nadie mas podria escucharlo.
                    response.Success = false;
                    response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "La cuenta no tiene vendedor asignado; el provisorio no puede grabarse." };
                    return response;
                }
                // A null code becomes empty and surrounding spaces are removed before the
                // Comprobantes lookup.
                var codigoKey = (dto.CodigoComprobante ?? string.Empty).Trim();
                // Estado del comprobante: P=presupuesto, A=comprobante de venta.
                // FN_GEN_ASIENTO procesa solo PRESUP=0, asi que el CRM puede escuchar
                // comprobantes de venta. Fallback al heuristico por codigo.
                short? pres = await db.Comprobantes.AsNoTracking().Where(c => c.Codigo == codigoKey).Select(c => c.Presup).FirstOrDefaultAsync();
                // The second lookup runs only when the exact code found nothing; it retries with
                // the upper-cased code, so 'fc' can match a stored 'FC'. An empty code skips it
                // and ends with espres 0.
                if (pres == null && codigoKey.Length > 0) {
                    var codigoUpper = codigoKey.ToUpperInvariant();
                    pres = await db.Comprobantes.AsNoTracking().Where(c => c.Codigo == codigoUpper).Select(c => c.Presup).FirstOrDefaultAsync();
                }
                // Collapses Presup to a flag: no match or 0 gives 0, and any other value gives 1.
                short espres = (short)((pres ?? 0) != 0 ? 1 : 0);

                // Copies the listed snapshot fields into a fresh object, so Datos carries them
                // with an empty image list.
                var snapshotJson = new CobPagDraftSnapshot {
                    Version = dto.Snapshot.Version,
                    SavedAtUtc = dto.Snapshot.SavedAtUtc,
                    CodigoComprobante = dto.Snapshot.CodigoComprobante,
                    CuentaSeleccionada = dto.Snapshot.CuentaSeleccionada,
                    Fecha = dto.Snapshot.Fecha,
                    MontoTotal = dto.Snapshot.MontoTotal,
                    Obsolmedorn = dto.Snapshot.Obsolmedorn,
                    TalonarioClave = dto.Snapshot.TalonarioClave,
                    CajaSeleccionada = dto.Snapshot.CajaSeleccionada,
                    Efectivo = dto.Snapshot.Efectivo,
                    Cheques = dto.Snapshot.Cheques,
                    Transferencias = dto.Snapshot.Transferencias,
                    Retenciones = dto.Snapshot.Retenciones,
                    Aplicaciones = dto.Snapshot.Aplicaciones,
                    NroComprobanteManual = dto.Snapshot.NroComprobanteManual,
                    Imagenes = new List<ImagenAdjuntaDTO>(), // las imagenes viajan por separado en Contables_Provisorios_Img
                };
                // Every reader uses the same _jsonOpts, so the camelCase names written here are
                // the names ObtenerAsync, DesglosarJson and ResumirMedios expect.
                var json = JsonSerializer.Serialize(snapshotJson, _jsonOpts);

                // USUCAR: usuario real segun el tipo de usuario logueado, no 1.
                short usuCar = await ObtenerNumeroUsuarioAsync(db);
                // Rejecting 0 here keeps Usucar from being stored with an unresolved user number.
                if (usuCar == 0) {
                    response.Success = false;
                    response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "No se pudo determinar el usuario (USUCAR) para el tipo de usuario actual." };
                    return response;
                }
                // Under a retrying execution strategy, a user-started transaction has to run
                // inside ExecuteAsync. That way key allocation, inserts and commit are replayed
                // together on a transient failure.
                var strategy = db.Database.CreateExecutionStrategy();
                await strategy.ExecuteAsync(async () => {
                    await using var transaction = await db.Database.BeginTransactionAsync();
                    try {
                        // Each attempt of the lambda calls GetNextAsync again, so a replayed
                        // attempt requests its own number.
                        var idProv = await _pkSequence.GetNextAsync<Contables_ProvisoriosModel>(db);
                        // The header starts in state 'P' with the apply and cancel audit columns
                        // empty; MarcarAplicadoAsync and AnularAsync fill them later.
                        var prov = new Contables_ProvisoriosModel {
                            Numero = idProv,
                            Compro = dto.CodigoComprobante,
                            Ctacte = dto.Snapshot.CuentaSeleccionada!.Value,
                            Vended = vended,
                            Feccar = DateTime.Now,
                            Usucar = usuCar,
                            Turcaj = null, // se completa cuando el escritorio lo aplique y resuelva caja
                            // Divisa siempre pesos (1) y cotizacion 1: la cuenta corriente
                            // del CRM ya viene unificada en $ y el clearing tambien.
                            Moneda = 1,
                            Tasa = 1m,
                            Imptot = desglose.Total,
                            Espres = espres,
                            Observ = string.IsNullOrWhiteSpace(dto.Snapshot.Obsolmedorn)
                                ? null
                                : dto.Snapshot.Obsolmedorn,
                            Datos = json,
                            Estado = "P",
                            Asient = null,
                            Usuuso = null,
                            Usuanu = null,
                        };
                        db.Contables_Provisorios.Add(prov);
                        // The header is saved first, so its row exists before the image rows that
                        // reference idProv through Provis.
                        await db.SaveChangesAsync();

                        // Images are stored as raw bytes, one row per non-empty attachment.
                        if (dto.Imagenes.Count > 0) {
                            short orden = 0;
                            foreach (var img in dto.Imagenes) {
                                // Invalid base64 throws FormatException here, which rolls back the
                                // header as well and ends in the outer catch.
                                var binario = string.IsNullOrEmpty(img.Base64) ? Array.Empty<byte>() : Convert.FromBase64String(img.Base64);
                                // Empty attachments are skipped before orden is incremented, so
                                // stored Orden values have no gaps; for example, images [a, empty,
                                // b] become Orden 0 and 1.
                                if (binario.Length == 0) continue;
                                var idImg = await _pkSequence.GetNextAsync<Contables_Provisorios_ImgModel>(db);
                                db.Contables_Provisorios_Img.Add(new Contables_Provisorios_ImgModel {
                                    Numero = idImg,
                                    Provis = idProv,
                                    Orden = orden++,
                                    Mimetype = string.IsNullOrWhiteSpace(img.ContentType) ? null : img.ContentType,
                                    Imagen = binario,
                                });
                            }
                            // A single save writes all the image rows added in the loop.
                            await db.SaveChangesAsync();
                        }

                        // Id is set only after commit, so an attempt that fails earlier leaves
                        // response.Id unset.
                        await transaction.CommitAsync();
                        response.Id = idProv;
                    } catch {
                        // Rolling back and then rethrowing lets the execution strategy decide on a
                        // retry, and otherwise lets the outer catch report the error.
                        await transaction.RollbackAsync();
                        throw;
                    }
                });
            } catch (Exception ex) {
                // The log keeps the comprobante code and account; the caller only sees ex.Message.
                MyLogger.logger.Error(ex, "Error grabando provisorio {Compro} cta={Cta}", dto.CodigoComprobante, dto.Snapshot.CuentaSeleccionada);
                response.Success = false;
                response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = ex.Message };
            }
            return response;
        }

        /// <summary>
        /// Returns pending rows for one account, newest Feccar first, capped at 500. Rows are
        /// limited to the logged vendor when there is one, and to the given comprobante codes when
        /// the CSV is non-empty. A non-positive numint or a missing alias returns an empty list
        /// without opening a context.
        /// </summary>
        public async Task<List<ProvisorioListItemDTO>> ListarPendientesAsync(int numint, string? codigosAceptadosCsv) {
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias) || numint <= 0) return new List<ProvisorioListItemDTO>();
            using var db = _dbFactory.CreateDbContext(alias);

            // Filtro por codigos de comprobante. CSV vacio = sin filtro.
            var codigos = ParseCodigos(codigosAceptadosCsv);
            var vendedorLogueado = _alcanceCuenta.VendedorLogueado();

            // Vnombre is a correlated subquery; when no vendor matches it comes back null and
            // becomes an empty name below.
            var rows = await db.Contables_Provisorios
                .AsNoTracking()
                .Where(p => p.Ctacte == numint && p.Estado == "P"
                            && (vendedorLogueado == null || p.Vended == vendedorLogueado.Value)
                            && (codigos.Length == 0 || codigos.Contains(p.Compro)))
                .OrderByDescending(p => p.Feccar)
                .Select(p => new {
                    p.Numero,
                    p.Compro,
                    p.Feccar,
                    p.Vended,
                    Vnombre = db.Vendedores.Where(v => v.Numero == p.Vended).Select(v => v.Nombre).FirstOrDefault(),
                    p.Imptot,
                    p.Moneda,
                    p.Observ,
                    p.Datos,
                })
                .Take(500)
                .ToListAsync();

            // Image counts are fetched in a second query keyed by the listed ids, as a map from
            // provisorio number to count. Provisorios without images are absent from the map and
            // get 0.
            var ids = rows.Select(r => r.Numero).ToList();
            var conteos = await db.Contables_Provisorios_Img
                .AsNoTracking()
                .Where(i => ids.Contains(i.Provis))
                .GroupBy(i => i.Provis)
                .Select(g => new { Id = g.Key, Cant = g.Count() })
                .ToDictionaryAsync(x => x.Id, x => x.Cant);

            return rows.Select(r => new ProvisorioListItemDTO {
                Id = r.Numero,
                Compro = r.Compro,
                FecCar = r.Feccar,
                Vendedor = r.Vended,
                VendedorNombre = r.Vnombre ?? "",
                ImpTot = r.Imptot,
                Moneda = r.Moneda,
                ObsolmedornResumen = TrimObserv(r.Observ),
                CantImagenes = conteos.TryGetValue(r.Numero, out var n) ? n : 0,
                MediosResumen = ResumirMedios(r.Datos),
            }).ToList();
        }

        /// <summary>
        /// Returns null for a missing alias, a non-positive id, an unknown id, or another vendor's
        /// row in a restricted session, so callers cannot tell these cases apart. The row is
        /// returned in any Estado, not only 'P'.
        /// </summary>
        public async Task<ProvisorioDetalleDTO?> ObtenerAsync(int id) {
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias) || id <= 0) return null;
            using var db = _dbFactory.CreateDbContext(alias);
            var row = await db.Contables_Provisorios
                .AsNoTracking()
                .Where(p => p.Numero == id)
                .Select(p => new { p.Numero, p.Compro, p.Ctacte, p.Vended, p.Feccar, p.Imptot, p.Moneda, p.Estado, p.Datos })
                .FirstOrDefaultAsync();
            if (row == null) return null;
            var vendedorLogueado = _alcanceCuenta.VendedorLogueado();
            if (vendedorLogueado != null && row.Vended != vendedorLogueado.Value) return null;
            CobPagDraftSnapshot snap;
            // A null Datos is read as '{}' and a JSON null as an empty snapshot; unparsable JSON
            // is logged and replaced by an empty snapshot instead of failing the request.
            try {
                snap = JsonSerializer.Deserialize<CobPagDraftSnapshot>(row.Datos ?? "{}", _jsonOpts) ?? new CobPagDraftSnapshot();
            } catch (Exception ex) {
                MyLogger.logger.Error(ex, "Snapshot corrupto en CONTABLES_PROVISORIOS {Id}", id);
                snap = new CobPagDraftSnapshot();
            }
            // Las imágenes viven en Contables_Provisorios_Img. El snapshot que se guarda en
            // DATOS tiene Imagenes vacío (ver GrabarAsync); acá las re-hidratamos a base64
            // para que los consumidores (CRM, escritorio) las vean igual que antes.
            snap.Imagenes = new List<ImagenAdjuntaDTO>();
            // Images are read in Orden order, so the list follows the order of the non-empty
            // attachments sent to GrabarAsync.
            var imgsBin = await db.Contables_Provisorios_Img
                .AsNoTracking()
                .Where(i => i.Provis == id)
                .OrderBy(i => i.Orden)
                .Select(i => new { i.Mimetype, i.Imagen })
                .ToListAsync();
            // A null Imagen becomes an empty base64 string; file names are not stored, so
            // NombreArchivo is null for every image.
            var imgs = imgsBin.Select(i => new ImagenAdjuntaDTO {
                Base64 = Convert.ToBase64String(i.Imagen ?? Array.Empty<byte>()),
                ContentType = i.Mimetype,
                NombreArchivo = null,
            }).ToList();
            // The rebuilt images are returned in Imagenes, while Datos.Imagenes is the empty list
            // assigned above.
            return new ProvisorioDetalleDTO {
                Id = row.Numero,
                Compro = row.Compro,
                Ctacte = row.Ctacte,
                Vendedor = row.Vended,
                FecCar = row.Feccar,
                ImpTot = row.Imptot,
                Moneda = row.Moneda,
                Estado = row.Estado,
                Datos = snap,
                Imagenes = imgs,
            };
        }

        /// <summary>
        /// Cancels a pending provisorio by moving it to 'C' with user, date and reason. Returns
        /// true only when a row matched the id, state 'P' and, in a restricted session, the logged
        /// vendor. Already applied, already cancelled, unknown or out-of-portfolio rows return
        /// false, and repeating the call changes nothing.
        /// </summary>
        public async Task<bool> AnularAsync(int id, string? motivo) {
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias) || id <= 0) return false;
            using var db = _dbFactory.CreateDbContext(alias);
            var usuAnu = await ObtenerNumeroUsuarioAsync(db);
            if (usuAnu == 0) return false; // sin usuario resoluble no se anula (invisible para Control Pendientes)
            // The reason is trimmed and null becomes an empty string, so Motanu is not null after
            // a cancel.
            var motivoSan = (motivo ?? string.Empty).Trim();
            if (motivoSan.Length > 250) motivoSan = motivoSan.Substring(0, 250); // MOTANU VARCHAR2(250)
            // Repartidor: solo puede anular provisorios de clientes de su cartera.
            var vendedorLogueado = _alcanceCuenta.VendedorLogueado();
            // ExecuteUpdateAsync issues one UPDATE without loading the entity, so the 'P' check
            // and the change happen in the same statement.
            var filas = await db.Contables_Provisorios
                .Where(p => p.Numero == id && p.Estado == "P" && (vendedorLogueado == null || p.Vended == vendedorLogueado.Value))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(p => p.Estado, "C")
                    .SetProperty(p => p.Usuanu, usuAnu) // auditoria heterogenea: numero de USUARIOS segun tipo de usuario logueado
                    .SetProperty(p => p.Fecanu, (DateTime?)DateTime.Now) // FECANU es DATE en Oracle
                    .SetProperty(p => p.Motanu, motivoSan));
            return filas > 0;
        }

        /// <summary>
        /// Runs on the caller's context, so the update joins whatever transaction the caller has
        /// open on it. Only a row still in 'P' moves to 'A' with asiento number, user and date. The
        /// result is the number of rows changed: 0 for a non-positive id, an unknown id, or a row
        /// no longer pending. No vendor scope is checked here.
        /// </summary>
        public async Task<int> MarcarAplicadoAsync(SabioDbContext.SabioDbContext db, int idProvisorio, int asiNumero, short usuUso) {
            if (idProvisorio <= 0) return 0;
            return await db.Contables_Provisorios
                .Where(p => p.Numero == idProvisorio && p.Estado == "P")
                .ExecuteUpdateAsync(s => s
                    .SetProperty(p => p.Estado, "A")
                    .SetProperty(p => p.Asient, asiNumero)
                    .SetProperty(p => p.Usuuso, usuUso)
                    .SetProperty(p => p.Fecuso, (DateTime?)DateTime.Now)); // FECUSO es DATE en Oracle
        }

        // Resumen para Tesoreria: todos los provisorios pendientes de la cuenta, con el
        // desglose de medios y un conteo por tipo, y los codigos de comprobante aceptados.
        // Faltantes/Sobrantes (COD_FALTANTE / COD_SOBRANTE) quedan EXCLUIDOS aca: jamas
        // aplican a AP_ASIENTOS; se gestionan en la pagina de caja (caja-diferencias.html).
        public async Task<List<ProvisorioResumenItemDTO>> ListarPendientesResumenAsync(string? codigosCsv, int vendedor) {
            // A vendedor of 0 or less means all vendors. A restricted session asking for another
            // vendor gets an empty list, and one asking for 0 still sees only its own rows through
            // the query filter.
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias)) return new List<ProvisorioResumenItemDTO>();
            using var db = _dbFactory.CreateDbContext(alias);

            // Codes are upper-cased; an empty CSV means no code filter.
            var codigos = ParseCodigos(codigosCsv);
            // Repartidor: solo provisorios de clientes de su cartera; anula cualquier
            // vendedor que mande el cliente para listar fuera de cartera.
            var vendedorLogueado = _alcanceCuenta.VendedorLogueado();
            if (vendedorLogueado != null && vendedor > 0 && vendedor != vendedorLogueado.Value) return new List<ProvisorioResumenItemDTO>();

            // Same 500-row cap and Feccar ordering as ListarPendientesAsync, but across every
            // account. Cnombre and Vnombre are correlated subqueries that return null when the
            // account or vendor is missing.
            var rows = await db.Contables_Provisorios
                .AsNoTracking()
                .Where(p => p.Estado == "P"
                            && !p.Compro.Equals("COD_FALTANTE")
                            && !p.Compro.Equals("COD_SOBRANTE")
                            && (vendedorLogueado == null || p.Vended == vendedorLogueado.Value)
                            && (vendedor <= 0 || p.Vended == vendedor)
                            && (codigos.Length == 0 || codigos.Contains(p.Compro)))
                .OrderByDescending(p => p.Feccar)
                .Select(p => new {
                    p.Numero,
                    p.Compro,
                    p.Feccar,
                    p.Ctacte,
                    Cnombre = db.Cuentas.Where(c => c.Numint == p.Ctacte).Select(c => c.Nombre).FirstOrDefault(),
                    p.Vended,
                    Vnombre = db.Vendedores.Where(v => v.Numero == p.Vended).Select(v => v.Nombre).FirstOrDefault(),
                    p.Imptot,
                    p.Moneda,
                    p.Observ,
                    p.Datos,
                })
                .Take(500)
                .ToListAsync();

            var ids = rows.Select(r => r.Numero).ToList();
            var conteos = await db.Contables_Provisorios_Img
                .AsNoTracking()
                .Where(i => ids.Contains(i.Provis))
                .GroupBy(i => i.Provis)
                .Select(g => new { Id = g.Key, Cant = g.Count() })
                .ToDictionaryAsync(x => x.Id, x => x.Cant);

            return rows.Select(r => {
                // Totals are recomputed from Datos, so an empty or unreadable snapshot shows zero
                // totals while ImpTot still shows the stored header amount.
                var desglose = DesglosarJson(r.Datos);
                var cantImg = conteos.TryGetValue(r.Numero, out var n) ? n : 0;
                return new ProvisorioResumenItemDTO {
                    Id = r.Numero,
                    Compro = r.Compro,
                    FecCar = r.Feccar,
                    ClienteNumint = r.Ctacte,
                    ClienteNombre = r.Cnombre ?? "",
                    Vendedor = r.Vended,
                    VendedorNombre = r.Vnombre ?? "",
                    ImpTot = r.Imptot,
                    Moneda = r.Moneda,
                    TotalEfectivo = desglose.Efectivo,
                    TotalCheques = desglose.Cheques,
                    TotalTransferencias = desglose.Transferencias,
                    TotalRetenciones = desglose.Retenciones,
                    CantEfectivo = desglose.CantEfectivo,
                    CantCheques = desglose.CantCheques,
                    CantTransferencias = desglose.CantTransferencias,
                    CantRetenciones = desglose.CantRetenciones,
                    CantImagenes = cantImg,
                    Obsolmedorn = TrimObserv(r.Observ),
                };
            }).ToList();
        }

        // -------- helpers --------

        private static string[] ParseCodigos(string? csv) {
            // Splits on commas and semicolons, trims, drops blanks, upper-cases and removes
            // duplicates. For example, ' fc, nc;;FC' gives ['FC','NC'], and null or '' gives an
            // empty array, which callers read as no filter.
            return (csv ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(c => c.ToUpperInvariant())
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Holds the pesos amount per means and the number of lines that contributed to each;
        /// default is all zeros, used for missing or unreadable snapshots.
        /// </summary>
        private readonly record struct DesgloseMedios(
            decimal Efectivo, int CantEfectivo,
            decimal Cheques, int CantCheques,
            decimal Transferencias, int CantTransferencias,
            decimal Retenciones, int CantRetenciones)
        {
            /// <summary>
            /// Sums the four amounts; GrabarAsync rejects a total of 0 or less.
            /// </summary>
            public decimal Total => Efectivo + Cheques + Transferencias + Retenciones;
        }

        /// <summary>
        /// Converts each line to pesos and keeps lines with a non-zero result, so negative lines
        /// are added and counted too. For cash and transfers a non-zero Pesos wins; otherwise Monto
        /// times Tasa is used, with Tasa 0 read as 1. Monto 100 with Tasa 0 gives 100, Monto 100
        /// with Tasa 1.5 gives 150, and Pesos 120 gives 120 whatever Monto is. Cheques use Monto
        /// times Tasa, and retentions add their Total as is.
        /// </summary>
        private static DesgloseMedios Desglosar(CobPagDraftSnapshot snap) {
            decimal ef = 0m; int cEf = 0;
            foreach (var e in snap.Efectivo) {
                var ars = e.Pesos != 0 ? e.Pesos : e.Monto * (e.Tasa == 0 ? 1 : e.Tasa);
                if (ars != 0) { ef += ars; cEf++; }
            }
            decimal ch = 0m; int cCh = 0;
            foreach (var c in snap.Cheques) {
                var ars = c.Monto * (c.Tasa == 0 ? 1 : c.Tasa);
                if (ars != 0) { ch += ars; cCh++; }
            }
            decimal tr = 0m; int cTr = 0;
            foreach (var t in snap.Transferencias) {
                var ars = t.Pesos != 0 ? t.Pesos : t.Monto * (t.Tasa == 0 ? 1 : t.Tasa);
                if (ars != 0) { tr += ars; cTr++; }
            }
            decimal re = 0m; int cRe = 0;
            foreach (var rt in snap.Retenciones) {
                if (rt.Total != 0) { re += rt.Total; cRe++; }
            }
            return new DesgloseMedios(ef, cEf, ch, cCh, tr, cTr, re, cRe);
        }

        /// <summary>
        /// Null, blank, JSON-null or unparsable Datos all yield the zero breakdown instead of an
        /// exception, so one bad row does not break the summary list.
        /// </summary>
        private static DesgloseMedios DesglosarJson(string? datos) {
            if (string.IsNullOrWhiteSpace(datos)) return default;
            try {
                var snap = JsonSerializer.Deserialize<CobPagDraftSnapshot>(datos, _jsonOpts);
                return snap is null ? default : Desglosar(snap);
            } catch { return default; }
        }

        /// <summary>
        /// Line breaks become spaces and the text is trimmed. Past 120 characters it is cut to 120
        /// and '...' is added, for 123 in all; null or blank gives ''.
        /// </summary>
        private static string TrimObserv(string? observ) {
            if (string.IsNullOrWhiteSpace(observ)) return string.Empty;
            var s = observ.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > 120 ? s.Substring(0, 120) + "..." : s;
        }

        /// <summary>
        /// Builds a label such as 'Efectivo x2 + Transf. x1' from Datos. Unlike Desglosar, it
        /// counts lines with a positive Pesos or Monto, cheques with a positive Monto and
        /// retentions with a positive Total. Missing or unreadable JSON, or no counted lines, gives
        /// ''.
        /// </summary>
        private static string ResumirMedios(string? datos) {
            if (string.IsNullOrWhiteSpace(datos)) return string.Empty;
            try {
                var snap = JsonSerializer.Deserialize<CobPagDraftSnapshot>(datos, _jsonOpts);
                if (snap is null) return string.Empty;
                int cEf = snap.Efectivo.Count(e => e.Pesos > 0 || e.Monto > 0);
                int cCh = snap.Cheques.Count(c => c.Monto > 0);
                int cTr = snap.Transferencias.Count(t => t.Pesos > 0 || t.Monto > 0);
                int cRe = snap.Retenciones.Count(r => r.Total > 0);
                var parts = new List<string>();
                if (cEf > 0) parts.Add($"Efectivo x{cEf}");
                if (cCh > 0) parts.Add($"Cheques x{cCh}");
                if (cTr > 0) parts.Add($"Transf. x{cTr}");
                if (cRe > 0) parts.Add($"Retenc. x{cRe}");
                return string.Join(" + ", parts);
            } catch { return string.Empty; }
        }

        /// <summary>
        /// The writer in GrabarAsync and every reader share these options. Changing the naming
        /// policy would stop existing Datos rows from mapping onto CobPagDraftSnapshot properties.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new JsonSerializerOptions {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
        };
    }
}
