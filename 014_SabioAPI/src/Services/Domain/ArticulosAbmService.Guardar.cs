/*
 * Creates (operation "A") or modifies (operation "M") an article for the company resolved from the
 * current alias. GuardarAsync first checks the alias, the operation, the normalized and validated
 * ficha and the user's permission. It then runs one transaction under the context's execution
 * strategy. Inside it, it inserts or updates the article row, re-keys dependent rows through
 * RenombrarCodigoAsync when the code changes, and syncs price lists, providers, composition,
 * applications, families and attributes. It then writes the log, commits and invalidates the
 * cached listing. Rejected input and exceptions raised inside the transaction block come back as a
 * response with Success false; Fallo builds the parameter-error variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        /// <inheritdoc />
        public async Task<ArticuloABMGuardarResponseDTO> GuardarAsync(ArticuloABMGuardarRequestDTO request)
        {
            // The same response object is filled by every early return, including those inside the
            // strategy lambda.
            var response = new ArticuloABMGuardarResponseDTO();
            var alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            // A null operation becomes empty and " m " becomes "M", so only a trimmed,
            // case-insensitive A or M passes.
            var operacion = (request.Operacion ?? string.Empty).Trim().ToUpperInvariant();
            if (operacion != "A" && operacion != "M")
            {
                response.Success = false;
                response.Error = CreateParameterError("Las operaciones permitidas son A (alta) o M (modificación).");
                return response;
            }

            // A missing ficha is replaced by an empty DTO so normalization and validation always
            // receive an object.
            var ficha = request.Ficha ?? new ArticuloABMFichaDTO();
            NormalizarFicha(ficha);
            var errorValidacion = ValidarFicha(ficha);
            if (errorValidacion != null)
            {
                response.Success = false;
                response.Error = CreateParameterError(errorValidacion);
                return response;
            }

            // The permission code comes from "ALTA" or "MODI" plus the optional use case code. The
            // same value is later passed to list saving and to the log entry.
            var permiso = await ResolverPermisoAsync(alias, operacion == "A" ? "ALTA" : "MODI", request.UseCaseCodigo);
            var tienePermiso = await _sistemaConfig.TienePermisoAsync(alias, permiso);
            if (!tienePermiso)
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError($"Su usuario no tiene permiso para {(operacion == "A" ? "dar de alta" : "modificar")} artículos ({permiso}).");
                return response;
            }

            // Without the price permission, price fields are taken from stored values instead of
            // the request, and price lists and providers are not synced.
            var puedePrecios = await _sistemaConfig.TienePermisoAsync(alias, PermisoPrecios);

            try
            {
                await using var db = _dbFactory.CreateDbContext(alias);
                var usuari = TryGetUsuari();
                // The whole transaction runs inside the execution strategy, so a retrying strategy
                // replays it from BeginTransactionAsync with fresh reads.
                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();
                    var listasDef = new List<Precios_X_ListapreModel>();
                    ArticulosModel entity;
                    string observLog;

                    if (operacion == "A")
                    {
                        // Duplicate check for new articles. Each rejection inside the lambda rolls
                        // back before returning.
                        var existe = await db.Articulos.AsNoTracking().AnyAsync(a => a.Codigo == ficha.Codigo);
                        if (existe)
                        {
                            await tx.RollbackAsync();
                            return Fallo(response, $"Ya existe un artículo con el código {ficha.Codigo}. Elegí otro código o modificá el existente.");
                        }

                        entity = new ArticulosModel { Codigo = ficha.Codigo };
                        // For a new article, CopiarPrecios receives a fresh model as its source;
                        // on modification it receives the stored article.
                        if (!puedePrecios)
                            CopiarPrecios(new ArticulosModel(), ficha);
                        MapFichaOntoEntity(ficha, entity);
                        db.Articulos.Add(entity);
                        await db.SaveChangesAsync();
                        // Built after SaveChangesAsync so the description reflects what was
                        // stored.
                        observLog = $"Se agregó: {entity.Codigo}\r\n{DescribirEntidad(entity)}";
                    }
                    else
                    {
                        // A blank CodigoOriginal means the code is unchanged; a different value
                        // lets a modification rename the article.
                        var codigoOriginal = string.IsNullOrWhiteSpace(request.CodigoOriginal) ? ficha.Codigo : request.CodigoOriginal!.Trim();
                        var anterior = await db.Articulos.AsNoTracking().FirstOrDefaultAsync(a => a.Codigo == codigoOriginal);
                        if (anterior == null)
                        {
                            await tx.RollbackAsync();
                            response.Success = false;
                            response.Error = CreateNotFoundError($"El artículo {codigoOriginal} ya no existe: puede que otro usuario lo haya eliminado o renombrado. Recargá el listado.");
                            return response;
                        }

                        // The lock applies only when Desde > 0, Hasta > Desde and the numeric
                        // value of the stored code lies in [Desde, Hasta] inclusive. For example,
                        // with Desde 1000 and Hasta 2000, a code valued 1500 is locked.
                        var bloqueo = await LeerBloqueoAsync(alias);
                        // Read before any rename, so the comparison uses the lists stored under
                        // the original code.
                        listasDef = await db.Precios_X_Listapre.AsNoTracking().Where(p => p.Codart == codigoOriginal).ToListAsync();
                        var valAnterior = ValLegacy(anterior.Codigo);
                        if (bloqueo.Desde > 0 && bloqueo.Hasta > bloqueo.Desde && valAnterior >= bloqueo.Desde && valAnterior <= bloqueo.Hasta)
                        {
                            // When the stored Tippro is in RubrosBloqueados, both lock checks
                            // below are skipped.
                            var soloPrecios = bloqueo.RubrosBloqueados.Contains(anterior.Tippro);
                            // Compares the stored code, description (null as ""), type, unit and
                            // IVA (null as 0) against the normalized ficha.
                            var camposBloqueados = !soloPrecios && (anterior.Codigo != ficha.Codigo
                                || (anterior.Descri ?? "") != ficha.Descri
                                || anterior.Tippro != ficha.Tippro
                                || anterior.Unidad != ficha.Unidad
                                || (anterior.Iva ?? 0) != ficha.Iva);
                            // On a locked article, a user with price permission may not change
                            // lists at all, not even with the key.
                            if (puedePrecios && !soloPrecios && ListasDifieren(listasDef, ficha.Listas, ficha.ListasQuitadas ?? new List<ArticuloABMListaClaveDTO>()))
                            {
                                await tx.RollbackAsync();
                                return Fallo(response, $"El artículo está bloqueado (códigos {bloqueo.Desde} a {bloqueo.Hasta}): los precios por lista son de solo lectura.");
                            }

                            if (camposBloqueados)
                            {
                                // With no key configured, the locked fields cannot be changed at
                                // all.
                                if (string.IsNullOrEmpty(bloqueo.Clave))
                                {
                                    await tx.RollbackAsync();
                                    return Fallo(response, $"El código del artículo está bloqueado. Los códigos bloqueados son desde {bloqueo.Desde} hasta {bloqueo.Hasta}.");
                                }

                                // The comparison is ordinal, so it is case-sensitive.
                                // RequiereClaveBloqueo tells the caller to ask for the key and
                                // resend it in ClaveBloqueo.
                                if (!string.Equals(request.ClaveBloqueo ?? string.Empty, bloqueo.Clave, StringComparison.Ordinal))
                                {
                                    await tx.RollbackAsync();
                                    response.Success = false;
                                    response.RequiereClaveBloqueo = true;
                                    response.Mensaje = $"El código del artículo está bloqueado (códigos {bloqueo.Desde} a {bloqueo.Hasta}). Ingrese la clave para modificar código, descripción, tipo de producto, unidad o IVA.";
                                    response.Error = CreateUnauthorizedError(response.Mensaje!);
                                    return response;
                                }
                            }
                        }

                        // A rename happens only when the codes differ ordinally, and the target
                        // code must not already be in use.
                        if (!string.Equals(codigoOriginal, ficha.Codigo, StringComparison.Ordinal))
                        {
                            var ocupado = await db.Articulos.AsNoTracking().AnyAsync(a => a.Codigo == ficha.Codigo);
                            if (ocupado)
                            {
                                await tx.RollbackAsync();
                                return Fallo(response, $"No se puede cambiar el código a {ficha.Codigo}: ya lo usa otro artículo.");
                            }

                            await RenombrarCodigoAsync(db, codigoOriginal, ficha.Codigo);
                        }

                        // The entity is re-read as tracked under the final code because
                        // RenombrarCodigoAsync cleared the tracker. If the row is missing,
                        // FirstAsync throws and the catch below reports it.
                        entity = await db.Articulos.FirstAsync(a => a.Codigo == ficha.Codigo);
                        if (!puedePrecios)
                            CopiarPrecios(anterior, ficha);
                        MapFichaOntoEntity(ficha, entity);
                        await db.SaveChangesAsync();
                        // The log compares the untracked snapshot taken before the changes with
                        // the saved entity.
                        observLog = ArmarLogModificacion(anterior, entity);
                    }

                    if (puedePrecios)
                    {
                        // A null ListasQuitadas is treated as an empty list here, as it was in the
                        // lock comparison.
                        await GuardarListasPrecioAsync(db, entity, ficha.Listas, ficha.ListasQuitadas ?? new List<ArticuloABMListaClaveDTO>(), usuari, permiso);
                        await SincronizarProveedoresAsync(db, entity.Codigo, ficha.Proveedores);
                    }

                    // When the article is not composite, an empty list is passed instead of
                    // ficha.Composicion.
                    await SincronizarComposicionAsync(db, entity.Codigo, ficha.Escomp ? ficha.Composicion : new List<ArticuloABMComponenteEdicionDTO>());
                    await SincronizarAplicacionesAsync(db, entity.Codigo, ficha.Aplicaciones);
                    await SincronizarFamiliasAsync(db, entity.Codigo, ficha.Familias);
                    await GuardarAtributos(db, entity.Codigo, ficha.Atributos);
                    await db.SaveChangesAsync();
                    // The numeric log key is clamped to int.MaxValue so the cast to int cannot
                    // overflow for large codes.
                    await _logService.AppendLogWithUseCaseCodeAsync(db, usuari, permiso, observLog, (int)Math.Min(ValLegacy(entity.Codigo), int.MaxValue), entity.Codigo);
                    await tx.CommitAsync();
                    // The listing cache is invalidated only after the commit, so a failed save
                    // leaves it untouched.
                    await InvalidarListadoAsync(alias);
                    response.Codigo = entity.Codigo;
                    response.Mensaje = "¡Artículo grabado con éxito!";
                    return response;
                });
            }
            catch (Exception ex)
            {
                // Any exception inside the block is logged and turned into a failure response. Its
                // message combines the operation with MensajeRaiz(ex).
                MyLogger.logger.Error(ex, "ArticulosAbmService.GuardarAsync {Operacion} {Codigo}", operacion, ficha.Codigo);
                response.Success = false;
                response.Mensaje = (operacion == "A" ? "No se pudo dar de alta el artículo. " : "No se pudieron guardar los cambios. ") + MensajeRaiz(ex);
                response.Error = CreateGenericError(response.Mensaje!, ex, TopeSugerenciasPorAtributo);
                return response;
            }
        }

        /// <summary>
        /// Renames an article's code. It snapshots every dependent row that references the old
        /// code, deletes them and saves, then updates the key in SQL and re-inserts copies that
        /// point to the new code. It must run inside the caller's transaction so a failure leaves
        /// nothing half renamed.
        /// </summary>
        private static async Task RenombrarCodigoAsync(SabioDbContext.SabioDbContext db, string viejo, string nuevo)
        {
            var proveedores = await db.Articulos_X_Proveedor.Where(x => x.Articu == viejo).ToListAsync();
            var listas = await db.Precios_X_Listapre.Where(x => x.Codart == viejo).ToListAsync();
            // Grupo_Art rows are matched on both Padre and Hijo, and Familias_Articulos rows on
            // both Origen and Destino, so relations in either direction follow the rename.
            var hijos = await db.Grupo_Art.Where(x => x.Padre == viejo || x.Hijo == viejo).ToListAsync();
            var aplicaciones = await db.Articulos_Aplicaciones.Where(x => x.Codart == viejo).ToListAsync();
            var familias = await db.Familias_Articulos.Where(x => x.Origen == viejo || x.Destino == viejo).ToListAsync();
            var atributos = await db.Atributos_Articulos.Where(x => x.Codart == viejo).ToListAsync();
            var imagenes = await db.Img_Art.Where(x => x.Codart == viejo).ToListAsync();

            db.Articulos_X_Proveedor.RemoveRange(proveedores);
            db.Precios_X_Listapre.RemoveRange(listas);
            db.Grupo_Art.RemoveRange(hijos);
            db.Articulos_Aplicaciones.RemoveRange(aplicaciones);
            db.Familias_Articulos.RemoveRange(familias);
            db.Atributos_Articulos.RemoveRange(atributos);
            db.Img_Art.RemoveRange(imagenes);
            // The deletions are saved first, so no dependent row still points at the old code when
            // the key changes.
            await db.SaveChangesAsync();

            // The tracker is cleared so the loaded rows are just value copies. ExecuteUpdateAsync
            // then changes the key directly in SQL, bypassing change tracking.
            db.ChangeTracker.Clear();
            await db.Articulos.Where(a => a.Codigo == viejo).ExecuteUpdateAsync(s => s.SetProperty(a => a.Codigo, nuevo));

            foreach (var x in proveedores)
                db.Articulos_X_Proveedor.Add(new Articulos_X_ProveedorModel { Articu = nuevo, Provee = x.Provee, Proces = x.Proces, Precio = x.Precio, Strdes = x.Strdes });
            foreach (var x in listas)
                db.Precios_X_Listapre.Add(new Precios_X_ListapreModel { Lista = x.Lista, Codart = nuevo, Fecvig = x.Fecvig, Precio = x.Precio, Comisi = x.Comisi, Maxbon = x.Maxbon, Strbon = x.Strbon, Bonifi = x.Bonifi, Struti = x.Struti, Poruti = x.Poruti });
            // Only the side equal to the old code is replaced; a row where both sides equal it
            // gets both replaced.
            foreach (var x in hijos)
                db.Grupo_Art.Add(new Grupo_ArtModel { Padre = x.Padre == viejo ? nuevo : x.Padre, Hijo = x.Hijo == viejo ? nuevo : x.Hijo, Cantid = x.Cantid });
            foreach (var x in aplicaciones)
                db.Articulos_Aplicaciones.Add(new Articulos_AplicacionesModel { Codart = nuevo, Modelo = x.Modelo, Orden = x.Orden });
            foreach (var x in familias)
                db.Familias_Articulos.Add(new Familias_ArticulosModel { Tipo = x.Tipo, Origen = x.Origen == viejo ? nuevo : x.Origen, Destino = x.Destino == viejo ? nuevo : x.Destino, Orden = x.Orden, Descri = x.Descri });
            foreach (var x in atributos)
                db.Atributos_Articulos.Add(new Atributos_ArticulosModel { Codart = nuevo, Atributo = x.Atributo, Valor = x.Valor, Opcion = x.Opcion });
            foreach (var x in imagenes)
                db.Img_Art.Add(new Img_ArtModel { Codart = nuevo, Imagen = x.Imagen });

            await db.SaveChangesAsync();
            // Cleared again so the caller's FirstAsync loads the renamed article fresh from the
            // database.
            db.ChangeTracker.Clear();
        }

        /// <summary>
        /// Marks the response as failed and sets both Mensaje and a parameter error from the same
        /// text.
        /// </summary>
        private static ArticuloABMGuardarResponseDTO Fallo(ArticuloABMGuardarResponseDTO response, string mensaje)
        {
            response.Success = false;
            response.Mensaje = mensaje;
            response.Error = CreateParameterError(mensaje);
            return response;
        }

        /// <summary>
        /// Mutates the ficha in place before validation and comparison. Codigo and Descri become
        /// trimmed non-null strings, and optional texts become trimmed or null when blank.
        /// </summary>
        private static void NormalizarFicha(ArticuloABMFichaDTO f)
        {
            f.Codigo = (f.Codigo ?? string.Empty).Trim();
            f.Descri = (f.Descri ?? string.Empty).Trim();
            f.Codbar = Vaciar(f.Codbar);
            f.Codabr = Vaciar(f.Codabr);
            f.Observ = Vaciar(f.Observ);
            f.Codpro = Vaciar(f.Codpro);
            f.Nropack1 = Vaciar(f.Nropack1);
            f.Nropack2 = Vaciar(f.Nropack2);
            f.Nropack3 = Vaciar(f.Nropack3);
            f.Strbon = Vaciar(f.Strbon);
            f.Struti = Vaciar(f.Struti);
            f.Percep = Vaciar(f.Percep);
            f.Codmtx = Vaciar(f.Codmtx);
            f.Codafi = Vaciar(f.Codafi);
            f.Remcar = Vaciar(f.Remcar);
            // A Moneda of zero is replaced by 1.
            if (f.Moneda == 0) f.Moneda = 1;
            // Tipcom is reset to 0 when the article is not marked as composite.
            if (!f.Escomp) f.Tipcom = 0;
            // Component and family codes are trimmed so later lookups and comparisons see clean
            // codes.
            foreach (var c in f.Composicion)
                c.CodArt = (c.CodArt ?? string.Empty).Trim();
            foreach (var fa in f.Familias)
                fa.Destino = (fa.Destino ?? string.Empty).Trim();
        }

        /// <summary>
        /// For example, "  ab " becomes "ab", while "   " or null becomes null.
        /// </summary>
        private static string? Vaciar(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
