/*
 * Checks an article form for the first problem to report, and deletes or copies an article inside
 * one database transaction per request. Delete and copy both resolve the company alias from the
 * caller, check a permission code and open a context for that alias. They then run their work
 * through the context's execution strategy, so the transaction lives inside the delegate that a
 * retry would rerun. Delete removes the article's rows in seven related tables before the article
 * itself. Copy inserts a clone of the article, then duplicates its supplier costs and list prices,
 * plus its composition and images when asked. On success, each writes a log entry before commit
 * and then invalidates the cached listing for the alias.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        /// <summary>
        /// Returns the message for the first failed rule, or null when the form passes. The order
        /// of checks decides which single message the user sees: header fields first, then the rows
        /// of each tab. For numeric selections, zero or a negative value means "not chosen".
        /// </summary>
        private static string? ValidarFicha(ArticuloABMFichaDTO f)
        {
            if (string.IsNullOrWhiteSpace(f.Codigo))
            {
                return "El código interno es obligatorio: es la clave con la que se identifica el artículo en todo el sistema.";
            }
            if (f.Codigo.Length > LargoMaximoCodigo)
            {
                return $"El código interno admite hasta {LargoMaximoCodigo} caracteres.";
            }
            if (string.IsNullOrWhiteSpace(f.Descri))
            {
                return "La descripción es obligatoria.";
            }
            if (f.Modelo <= 0)
            {
                return "Seleccione marca y modelo.";
            }
            if (f.Subrub <= 0)
            {
                return "Seleccione rubro y sub-rubro.";
            }
            if (f.Perfil <= 0)
            {
                return "Seleccione el perfil.";
            }
            if (f.Unidad <= 0)
            {
                return "Seleccione la unidad de medida.";
            }
            if (f.Tippro <= 0)
            {
                return "Seleccione el tipo de producto.";
            }
            if (f.Presen <= 0)
            {
                return "Seleccione la presentación.";
            }
            if (f.Tipmov <= 0)
            {
                return "Seleccione el tipo contable.";
            }
            if (f.Ubicac <= 0)
            {
                return "Seleccione la ubicación.";
            }

            // Componentes sin artículo o, en un compuesto, el propio
            // artículo dentro de su composición.
            if (f.Composicion.Any(c => string.IsNullOrWhiteSpace(c.CodArt)))
            {
                return "Hay componentes sin artículo en la solapa Composición: elegí el artículo o quitá la fila.";
            }
            // This check runs only when Escomp is set and compares codes ignoring case, so a
            // component "abc" inside article "ABC" is rejected.
            if (f.Escomp && f.Composicion.Any(c => string.Equals(c.CodArt, f.Codigo, StringComparison.OrdinalIgnoreCase)))
            {
                return "El artículo no se puede componer de sí mismo.";
            }

            if (f.Listas.Any(l => l.Lista <= 0))
            {
                return "Hay precios sin lista elegida en la solapa Listas: seleccioná la lista o quitá la fila.";
            }

            // Prices collide when they are for the same list and their Fecvig falls on the same
            // calendar day, since only the date part is grouped. For example, list 3 at 10:00 and
            // list 3 at 17:30 on the same day form one group of two, and the message names list 3
            // and that date.
            var listaRepetida = f.Listas
                .GroupBy(l => new { l.Lista, Fec = l.Fecvig.Date })
                .FirstOrDefault(g => g.Count() > 1);
            if (listaRepetida != null)
            {
                return $"La lista {listaRepetida.Key.Lista} tiene dos precios con la misma vigencia ({listaRepetida.Key.Fec:dd/MM/yyyy}). Dejá uno solo o cambiá la fecha.";
            }

            if (f.Aplicaciones.Any(a => a.Modelo <= 0))
            {
                return "Hay filas sin modelo en la solapa Aplicaciones: elegí el modelo o quitá la fila.";
            }
            // Unlike the Listas check, models are grouped by value alone, so any model appearing
            // twice fails regardless of the other fields of the rows.
            if (f.Aplicaciones.GroupBy(a => a.Modelo).Any(g => g.Count() > 1))
            {
                return "Hay un modelo repetido en Aplicaciones; cada modelo va una sola vez.";
            }
            if (f.Proveedores.Any(p => p.Provee <= 0))
            {
                return "Hay costos sin proveedor en la solapa Precios: elegí el proveedor o quitá la fila.";
            }
            // A Proces of 0 is grouped as 1, so one supplier loaded once with process 0 and once
            // with process 1 counts as repeated. The short cast gives both branches of the
            // conditional the same key type.
            if (f.Proveedores.GroupBy(p => new { p.Provee, Proc = (short)(p.Proces == 0 ? 1 : p.Proces) }).Any(g => g.Count() > 1))
            {
                return "Hay un proveedor repetido con el mismo proceso; cargalo una sola vez.";
            }
            return null;
        }

        /// <summary>
        /// Guards run in order before any database work: alias, then code, then permission. Every
        /// outcome, including an exception, comes back as a response rather than being thrown.
        /// </summary>
        public async Task<ArticuloABMGuardarResponseDTO> EliminarAsync(ArticuloABMEliminarRequestDTO request)
        {
            var response = new ArticuloABMGuardarResponseDTO();
            var alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            // A null code becomes empty and surrounding spaces are trimmed, so "  A1 " deletes
            // "A1". Blank input stops here without opening a context.
            var cod = (request.Codigo ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(cod))
            {
                response.Success = false;
                response.Error = CreateParameterError("Indique el código del artículo a eliminar.");
                return response;
            }

            // The permission code is derived from the "ELIM" action and the request's use case
            // code, and the same value is later written to the log.
            var permiso = await ResolverPermisoAsync(alias, "ELIM", request.UseCaseCodigo);
            if (!await _sistemaConfig.TienePermisoAsync(alias, permiso))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("Su usuario no tiene permiso para eliminar artículos (" + permiso + ").");
                return response;
            }

            try
            {
                await using var db = _dbFactory.CreateDbContext(alias);
                var usuari = TryGetUsuari();

                // With a retrying strategy, EF Core requires a user transaction to be started
                // inside ExecuteAsync. A retry reruns the whole delegate, including the lookup and
                // a new transaction.
                var strategy = db.Database.CreateExecutionStrategy();

                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();

                    // The lookup happens inside the transaction, so a row deleted meanwhile by
                    // another user yields a not-found response instead of a failed delete.
                    var entity = await db.Articulos.FirstOrDefaultAsync(a => a.Codigo == cod);
                    if (entity == null)
                    {
                        await tx.RollbackAsync();
                        response.Success = false;
                        response.Error = CreateNotFoundError("El artículo " + cod + " ya no existe: puede que otro usuario lo haya eliminado. Recargá el listado.");
                        return response;
                    }

                    // The log text is built before removal, while entity still holds every value
                    // being deleted.
                    var observ = "Se eliminó: " + entity.Codigo + "\r\n" + DescribirEntidad(entity);

                    // Primero los hijos, después el artículo.
                    db.Grupo_Art.RemoveRange(db.Grupo_Art.Where(g => g.Padre == cod));
                    db.Precios_X_Listapre.RemoveRange(db.Precios_X_Listapre.Where(p => p.Codart == cod));
                    db.Articulos_Aplicaciones.RemoveRange(db.Articulos_Aplicaciones.Where(a => a.Codart == cod));
                    db.Familias_Articulos.RemoveRange(db.Familias_Articulos.Where(f => f.Origen == cod));
                    db.Atributos_Articulos.RemoveRange(db.Atributos_Articulos.Where(a => a.Codart == cod));
                    db.Articulos_X_Proveedor.RemoveRange(db.Articulos_X_Proveedor.Where(p => p.Articu == cod));
                    db.Img_Art.RemoveRange(db.Img_Art.Where(i => i.Codart == cod));
                    // The child rows are saved in their own SaveChangesAsync before the article is
                    // removed, so they are gone when the article row is deleted. Both saves share
                    // the transaction, so a failure in either leaves nothing deleted.
                    await db.SaveChangesAsync();

                    db.Articulos.Remove(entity);
                    await db.SaveChangesAsync();

                    // The log call gets the same context and runs before commit, so the entry
                    // commits or rolls back with the delete. The numeric argument is capped at
                    // int.MaxValue before the cast, so a large value from ValLegacy cannot exceed
                    // the int range.
                    await _logService.AppendLogWithUseCaseCodeAsync(db, usuari, permiso, observ, (int)Math.Min(ValLegacy(cod), int.MaxValue), cod);
                    await tx.CommitAsync();
                    // Cache invalidation runs only after commit, so a rolled-back delete leaves
                    // the listing as it was.
                    await InvalidarListadoAsync(alias);
                    response.Codigo = cod;
                    response.Mensaje = "¡Artículo eliminado con éxito!";
                    return response;
                });
            }
            catch (Exception ex)
            {
                // Any exception, including one that escapes the strategy after its retries, is
                // logged with the code and turned into a failed response. The text from
                // MensajeRaiz is appended to the user message.
                MyLogger.logger.Error(ex, "ArticulosAbmService.EliminarAsync {Codigo}", cod);
                response.Success = false;
                response.Mensaje = "No se pudo eliminar el artículo. " + MensajeRaiz(ex);
                response.Error = CreateGenericError(response.Mensaje, ex, TopeSugerenciasPorAtributo);
                return response;
            }
        }

        /// <summary>
        /// Creates a new article from an existing one under the "ALTA" permission, since copying
        /// adds an article. Supplier costs and list prices are always copied; composition and
        /// images are copied only when their request flags are set.
        /// </summary>
        public async Task<ArticuloABMGuardarResponseDTO> CopiarAsync(ArticuloABMCopiarRequestDTO request)
        {
            var response = new ArticuloABMGuardarResponseDTO();
            var alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            var origen = (request.CodigoOrigen ?? string.Empty).Trim();
            var nuevo = (request.CodigoNuevo ?? string.Empty).Trim();
            // Both codes are trimmed first, so input made only of spaces counts as missing.
            if (string.IsNullOrEmpty(origen) || string.IsNullOrEmpty(nuevo))
            {
                return Fallo(response, "Indique el artículo de origen y el nuevo código.");
            }
            if (nuevo.Length > LargoMaximoCodigo)
            {
                return Fallo(response, $"El nuevo código admite hasta {LargoMaximoCodigo} caracteres.");
            }
            // The comparison is ordinal, so codes that differ only in letter case pass here; the
            // existence query inside the transaction decides whether the new code is free.
            if (string.Equals(origen, nuevo, StringComparison.Ordinal))
            {
                return Fallo(response, "El nuevo código debe ser distinto del original.");
            }

            var permiso = await ResolverPermisoAsync(alias, "ALTA", request.UseCaseCodigo);
            if (!await _sistemaConfig.TienePermisoAsync(alias, permiso))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("Su usuario no tiene permiso para copiar artículos (" + permiso + ").");
                return response;
            }

            try
            {
                await using var db = _dbFactory.CreateDbContext(alias);
                var usuari = TryGetUsuari();
                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();

                    // The original is read without tracking, so the clone is added as a new entity
                    // instead of the tracked original being modified.
                    var viejo = await db.Articulos.AsNoTracking().FirstOrDefaultAsync(a => a.Codigo == origen);
                    if (viejo == null)
                    {
                        await tx.RollbackAsync();
                        return Fallo(response, "No se pudo obtener la información del artículo de origen.");
                    }
                    // Checking the new code inside the transaction makes an existing article a
                    // readable failure rather than an insert error.
                    if (await db.Articulos.AsNoTracking().AnyAsync(a => a.Codigo == nuevo))
                    {
                        await tx.RollbackAsync();
                        return Fallo(response, "Ya existe un artículo con el código " + nuevo + ".");
                    }

                    // El alta parte de un clon del original; se reinician
                    // el id web y las fechas.
                    var copia = ClonarEntidad(viejo);
                    copia.Codigo = nuevo;
                    copia.Wooid = 0;
                    copia.Fecalt = null;
                    copia.Fecmod = null;
                    copia.Fecweb = null;
                    db.Articulos.Add(copia);
                    // The article row is saved before the rows that refer to it by code.
                    await db.SaveChangesAsync();

                    // Costos por proveedor y precios.
                    var proveedores = await db.Articulos_X_Proveedor.AsNoTracking().Where(p => p.Articu == origen).ToListAsync();
                    foreach (var p in proveedores)
                    {
                        // Only these five columns are carried over to the new supplier row; any
                        // other column keeps its default.
                        db.Articulos_X_Proveedor.Add(new Articulos_X_ProveedorModel
                        {
                            Articu = nuevo,
                            Provee = p.Provee,
                            Proces = p.Proces,
                            Precio = p.Precio,
                            Strdes = p.Strdes
                        });
                    }

                    var precios = await db.Precios_X_Listapre.AsNoTracking().Where(p => p.Codart == origen).ToListAsync();
                    foreach (var p in precios)
                    {
                        // Each price keeps its list, validity date and discount and margin fields;
                        // only Codart changes to the new code.
                        db.Precios_X_Listapre.Add(new Precios_X_ListapreModel
                        {
                            Lista = p.Lista,
                            Codart = nuevo,
                            Fecvig = p.Fecvig,
                            Precio = p.Precio,
                            Comisi = p.Comisi,
                            Maxbon = p.Maxbon,
                            Strbon = p.Strbon,
                            Bonifi = p.Bonifi,
                            Struti = p.Struti,
                            Poruti = p.Poruti
                        });
                    }

                    // Composición del origen (solapa Composición del ABM).
                    if (request.CopiarComposicion)
                    {
                        var comp = await db.Grupo_Art.AsNoTracking().Where(g => g.Padre == origen).ToListAsync();
                        foreach (var c in comp)
                        {
                            // Each component keeps its child code and quantity; only the parent
                            // becomes the new code.
                            db.Grupo_Art.Add(new Grupo_ArtModel { Padre = nuevo, Hijo = c.Hijo, Cantid = c.Cantid });
                        }
                    }

                    // Imágenes del origen.
                    if (request.CopiarImagenes)
                    {
                        // Only the Imagen column is read, and each value is added again under the
                        // new code.
                        var imgs = await db.Img_Art.AsNoTracking().Where(i => i.Codart == origen).Select(i => i.Imagen).ToListAsync();
                        foreach (var img in imgs)
                        {
                            db.Img_Art.Add(new Img_ArtModel { Codart = nuevo, Imagen = img });
                        }
                    }

                    // One save writes all copied rows. If this save or the log fails, the article
                    // inserted earlier is rolled back with them.
                    await db.SaveChangesAsync();
                    await _logService.AppendLogWithUseCaseCodeAsync(db, usuari, permiso, "Se agregó: " + nuevo + " copia desde " + origen, (int)Math.Min(ValLegacy(nuevo), int.MaxValue), nuevo);
                    await tx.CommitAsync();
                    await InvalidarListadoAsync(alias);
                    response.Codigo = nuevo;
                    response.Mensaje = "Artículo copiado con éxito.";
                    return response;
                });
            }
            catch (Exception ex)
            {
                // Failures are logged with both codes and returned as a failed response, built the
                // same way as in EliminarAsync.
                MyLogger.logger.Error(ex, "ArticulosAbmService.CopiarAsync {Origen} -> {Nuevo}", origen, nuevo);
                response.Success = false;
                response.Mensaje = "No se pudo copiar el artículo. " + MensajeRaiz(ex);
                response.Error = CreateGenericError(response.Mensaje, ex, TopeSugerenciasPorAtributo);
                return response;
            }
        }
    }
}
