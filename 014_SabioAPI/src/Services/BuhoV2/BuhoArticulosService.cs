using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

using SabioAPI.Interfaces;
using SabioAPI.Interfaces.BuhoV2;

using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;

using SabioDbContext;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SabioAPI.Services.BuhoV2
{
    /// <summary>
    /// Ficha de un artículo del maestro y su modificación.
    /// </summary>
    public class BuhoArticulosService : BuhoServiceBase, IBuhoArticulosService
    {
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly IArticulosAbmService _abm;
        private readonly IImagenesService _imagenes;
        private readonly IUseCaseEventLogService _logs;
        private readonly ICacheService _cache;
        private readonly IBuhoEnVivo _enVivo;

        /// <summary>
        /// El caso de uso con el que queda asentada en el legado la modificación
        /// de la navegación de artículos.
        /// </summary>
        private const string CasoModificar = "MODIARTICU";

        /// <summary>
        /// El largo de cada código en la navegación. Se valida antes que dejar
        /// que el servidor lo corte en silencio.
        /// </summary>
        private const int LargoCodigo = 20;

        /// <summary>
        /// El tipo de foto en la tabla <c>IMAGENES</c> que corresponde a un
        /// artículo.
        /// </summary>
        private const short TipoFoto = 3;

        public BuhoArticulosService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory dbFactory,
            IArticulosAbmService abm,
            IImagenesService imagenes,
            IUseCaseEventLogService logs,
            ICacheService cache,
            IBuhoEnVivo enVivo)
            : base(httpContextAccessor)
        {
            _dbFactory = dbFactory;
            _abm = abm;
            _imagenes = imagenes;
            _logs = logs;
            _cache = cache;
            _enVivo = enVivo;
        }

        public async Task<ArticuloBuhoDTO> ObtenerAsync(string codigo)
        {
            if (SinSesion(out var error))
            {
                return new ArticuloBuhoDTO { Success = false, Error = error };
            }

            try
            {
                await using var db = _dbFactory.CreateDbContext(Alias);

                var fila = await BuscarAsync(db, codigo);

                if (fila is null)
                {
                    return Falla<ArticuloBuhoDTO>("ARTICULO_INEXISTENTE", $"No hay ningún artículo con el código {codigo?.Trim()}.", 404);
                }

                // El permiso se lee aparte y la ficha igual se entrega si falta.
                ArticuloABMConfigDTO config = await _abm.ObtenerConfigAsync();

                // Las fotos salen por su Orden y guardan su Numero, que es lo que
                // se manda al quitar una.
                var numeros = await db.Img_Art.AsNoTracking()
                    .Where(x => x.Codart == fila.Codigo)
                    .Join(db.Imagenes.AsNoTracking(), x => x.Imagen, i => i.Numero, (x, i) => new { x, i })
                    .OrderBy(h => h.i.Orden).ThenBy(h => h.i.Numero)
                    .Select(h => h.i.Numero)
                    .ToListAsync();

                // Empty pack slots are still listed, with a null code and quantity 0, so the
                // record always shows three packs.
                var packs = new List<PackBuhoDTO>(3)
                {
                    new PackBuhoDTO { Codigo = Limpio(fila.Nropack1), Cantidad = fila.Cantxpack1 ?? 0 },
                    new PackBuhoDTO { Codigo = Limpio(fila.Nropack2), Cantidad = fila.Cantxpack2 ?? 0 },
                    new PackBuhoDTO { Codigo = Limpio(fila.Nropack3), Cantidad = fila.Cantxpack3 ?? 0 },
                };

                return new ArticuloBuhoDTO
                {
                    Codigo = fila.Codigo.Trim(),
                    Descri = (fila.Descri ?? string.Empty).Trim(),
                    Codbar = Limpio(fila.Codbar),
                    Codabr = Limpio(fila.Codabr),
                    Packs = packs,
                    Fotos = numeros,
                    PuedeModificar = config.Success && config.PuedeModificar,
                    PuedeFotos = config.Success && config.PuedeImagenes,
                };
            }
            catch (Exception ex)
            {
                return FallaInesperada<ArticuloBuhoDTO>(ex, $"Artículo {codigo}", "leer el artículo");
            }
        }

        public async Task<ArticuloBuhoDTO> ModificarAsync(string codigo, ArticuloCambioBuhoRequest cambio)
        {
            if (SinSesion(out var error))
            {
                return new ArticuloBuhoDTO { Success = false, Error = error };
            }

            try
            {
                // Sin MODIARTICU se rechaza acá y no se llega a tocar nada.
                ArticuloABMConfigDTO config = await _abm.ObtenerConfigAsync();

                // The permission check runs before any database work, so an unauthorised request
                // opens no context.
                if (!(config.Success && config.PuedeModificar))
                {
                    return Falla<ArticuloBuhoDTO>("SIN_PERMISO", "Tu usuario no puede modificar artículos (MODIARTICU).", 403);
                }

                // Ninguna cadena en blanco: la navegación vacía queda en nulo y
                // no en cadena vacía.
                string codbar = Limpio(cambio.Codbar);
                string codabr = Limpio(cambio.Codabr);

                // At most three packs are kept; extra entries in the request are dropped without
                // an error.
                var packs = (cambio.Packs ?? new List<PackBuhoDTO>())
                    .Take(3)
                    .Select(p => new PackBuhoDTO { Codigo = Limpio(p.Codigo), Cantidad = p.Cantidad })
                    .ToList();

                // Pad to exactly three entries, because Validar and the writes below index
                // packs[0] to packs[2] directly. A padded entry has no code, so it counts as an
                // empty slot.
                while (packs.Count < 3)
                {
                    packs.Add(new PackBuhoDTO());
                }

                // Validation runs before the context is created, so a 422 never touches the
                // database.
                string problema = Validar(codbar, codabr, packs);
                if (problema is not null)
                {
                    return Falla<ArticuloBuhoDTO>("DATOS_INVALIDOS", problema, 422);
                }

                await using var db = _dbFactory.CreateDbContext(Alias);

                string real = null;

                var guardado = await EnTransaccionAsync(db, async tx =>
                {
                    // Con seguimiento: la modificación va por EF Core, así que
                    // las columnas que la pantalla no toca no se mencionan.
                    var fila = await BuscarAsync(db, codigo, seguir: true);

                    if (fila is null)
                    {
                        return Falla<ArticuloBuhoDTO>("ARTICULO_INEXISTENTE", $"No hay ningún artículo con el código {codigo?.Trim()}.", 404);
                    }

                    real = fila.Codigo;

                    // Ningún código puede repetirse contra otro artículo: se
                    // corta antes con un mensaje.
                    var nuevos = new[] { codbar, packs[0].Codigo, packs[1].Codigo, packs[2].Codigo }
                        .Where(c => c is not null).Cast<string>().ToList();

                    if (nuevos.Count > 0)
                    {
                        // This excludes the article itself, so re-sending its own current codes is
                        // not reported as a conflict.
                        var ajeno = await db.Articulos.AsNoTracking()
                            .Where(o => o.Codigo != fila.Codigo)
                            .Select(o => new { o.Codigo, o.Descri, o.Codbar, o.Nropack1, o.Nropack2, o.Nropack3 })
                            .FirstOrDefaultAsync(o => nuevos.Contains(o.Codbar) || nuevos.Contains(o.Nropack1)
                                || nuevos.Contains(o.Nropack2) || nuevos.Contains(o.Nropack3));

                        if (ajeno is not null)
                        {
                            // This finds which of the requested codes collided, so the message can
                            // name it. Stored values go through Limpio so they compare equal to
                            // the trimmed request values.
                            string estorbe = nuevos.First(c => c == Limpio(ajeno.Codbar) || c == Limpio(ajeno.Nropack1)
                                || c == Limpio(ajeno.Nropack2) || c == Limpio(ajeno.Nropack3));

                            return Falla<ArticuloBuhoDTO>(
                                "CODIGO_REPETIDO",
                                $"El código {estorbe} ya lo usa {ajeno.Codigo.Trim()} {(ajeno.Descri ?? string.Empty).Trim()}.",
                                409);
                        }
                    }

                    string antes = Describir(fila.Codbar, fila.Codabr,
                        fila.Nropack1, fila.Cantxpack1, fila.Nropack2, fila.Cantxpack2, fila.Nropack3, fila.Cantxpack3);

                    fila.Codbar = codbar;
                    fila.Codabr = codabr;
                    fila.Nropack1 = packs[0].Codigo;
                    // A slot without a code always stores quantity 0, whatever quantity the
                    // request sent. This keeps an empty pack from leaving a stray count in the
                    // row.
                    fila.Cantxpack1 = packs[0].Codigo is null ? 0 : packs[0].Cantidad;
                    fila.Nropack2 = packs[1].Codigo;
                    fila.Cantxpack2 = packs[1].Codigo is null ? 0 : packs[1].Cantidad;
                    fila.Nropack3 = packs[2].Codigo;
                    fila.Cantxpack3 = packs[2].Codigo is null ? 0 : packs[2].Cantidad;

                    string despues = Describir(fila.Codbar, fila.Codabr,
                        fila.Nropack1, fila.Cantxpack1, fila.Nropack2, fila.Cantxpack2, fila.Nropack3, fila.Cantxpack3);

                    // Both descriptions come from the same Describir call, so equal text means no
                    // column the screen edits has changed.
                    if (antes == despues)
                    {
                        // Guardar lo mismo de nuevo no es un cambio: la bitácora
                        // sólo recuerda lo que de verdad se tocó.
                        return null;
                    }

                    // The log entry is written on the same context inside the transaction, so the
                    // change and its log entry are committed together.
                    await db.SaveChangesAsync();

                    await _logs.AppendLogWithUseCaseCodeAsync(
                        db,
                        Usuario,
                        CasoModificar,
                        $"Se modificó: {fila.Codigo.Trim()} (desde Búho)\r\nDatos Anteriores:\r\n{antes}\r\nDatos Nuevos:\r\n{despues}",
                        int.TryParse(fila.Codigo.Trim(), out var numero) ? numero : (int?)null,
                        Recortar(fila.Codigo.Trim()));

                    // Commit happens only after the save and the log append have both succeeded.
                    // An exception before this point leaves nothing committed.
                    await tx.CommitAsync();
                    // The cast gives the lambda a concrete result type, so EnTransaccionAsync is
                    // inferred as returning ArticuloBuhoDTO.
                    return (ArticuloBuhoDTO)null;
                });

                // A non-null result is a 404 or 409 built inside the transaction, and it is
                // returned unchanged.
                if (guardado is not null)
                {
                    return guardado;
                }

                // Afuera de la transacción: el aviso y el borrado del caché no
                // tienen por qué ir adentro.
                await CambiadoAsync();

                // The updated record is read back fresh, so the response reflects what was stored,
                // including the zeroed quantities.
                return await ObtenerAsync(real ?? codigo);
            }
            catch (Exception ex)
            {
                return FallaInesperada<ArticuloBuhoDTO>(ex, $"Modificar artículo {codigo}", "guardar el artículo");
            }
        }

        public async Task<ArticuloBuhoDTO> AgregarFotoAsync(string codigo, IFormFile archivo)
        {
            if (SinSesion(out var error))
            {
                return new ArticuloBuhoDTO { Success = false, Error = error };
            }

            try
            {
                ArticuloABMConfigDTO config = await _abm.ObtenerConfigAsync();

                if (!(config.Success && config.PuedeImagenes))
                {
                    return Falla<ArticuloBuhoDTO>("SIN_PERMISO", "Tu usuario no puede cambiar las fotos de los artículos.", 403);
                }

                // El código se resuelve contra la tabla en vez de confiar en lo
                // que mandó el navegador: puede ser una navegación, y la foto
                // tiene que colgar del artículo que está guardado.
                string real;

                // The context is disposed before the upload, so no connection stays open while the
                // image service works.
                await using (var db = _dbFactory.CreateDbContext(Alias))
                {
                    var fila = await BuscarAsync(db, codigo);

                    if (fila is null)
                    {
                        return Falla<ArticuloBuhoDTO>("ARTICULO_INEXISTENTE", $"No hay ningún artículo con el código {codigo?.Trim()}.", 404);
                    }

                    // This is the stored key with its padding as stored. The photo service and the
                    // re-read both receive that exact value.
                    real = fila.Codigo;
                }

                // Only the image work runs after the lookup; an upload failure is caught below and
                // nothing else is rolled back.
                await _imagenes.SubirImagenesArticuloAsync(real, TipoFoto, new List<IFormFile> { archivo });
                await CambiadoAsync();

                return await ObtenerAsync(real);
            }
            catch (ArgumentException ex)
            {
                // La validación del archivo es problema del llamador.
                return Falla<ArticuloBuhoDTO>("FOTO_INVALIDA", ex.Message, 422);
            }
            catch (Exception ex)
            {
                return FallaInesperada<ArticuloBuhoDTO>(ex, $"Foto del artículo {codigo}", "guardar la foto");
            }
        }

        public async Task<ArticuloBuhoDTO> QuitarFotoAsync(string codigo, int foto)
        {
            if (SinSesion(out var error))
            {
                return new ArticuloBuhoDTO { Success = false, Error = error };
            }

            try
            {
                ArticuloABMConfigDTO config = await _abm.ObtenerConfigAsync();

                if (!(config.Success && config.PuedeImagenes))
                {
                    return Falla<ArticuloBuhoDTO>("SIN_PERMISO", "Tu usuario no puede cambiar las fotos de los artículos.", 403);
                }

                // Lo mismo que para agregar: por el código resuelto.
                string real;

                await using (var db = _dbFactory.CreateDbContext(Alias))
                {
                    var fila = await BuscarAsync(db, codigo);

                    if (fila is null)
                    {
                        return Falla<ArticuloBuhoDTO>("ARTICULO_INEXISTENTE", $"No hay ningún artículo con el código {codigo?.Trim()}.", 404);
                    }

                    real = fila.Codigo;
                }

                // The photo is removed by its Numero, the same value ObtenerAsync lists in Fotos.
                await _imagenes.EliminarImagenArticuloAsync(real, foto);
                await CambiadoAsync();

                return await ObtenerAsync(real);
            }
            catch (InvalidOperationException ex)
            {
                return Falla<ArticuloBuhoDTO>("FOTO_INEXISTENTE", ex.Message, 404);
            }
            catch (Exception ex)
            {
                return FallaInesperada<ArticuloBuhoDTO>(ex, $"Quitar foto del artículo {codigo}", "quitar la foto");
            }
        }

        /// <summary>
        /// Trae la línea de un código, sin espacios alrededor, por su CODIGO o
        /// por cualquiera de sus navegaciones, o <c>null</c> si no hay ninguna.
        /// </summary>
        private static async Task<ArticulosModel> BuscarAsync(SabioDbContext.SabioDbContext db, string codigo, bool seguir = false)
        {
            // Null or blank input never queries the table, and callers report it as a 404.
            string buscado = (codigo ?? string.Empty).Trim();

            if (buscado.Length == 0)
            {
                return null;
            }

            // Tracking is requested only by ModificarAsync, which edits the returned entity in
            // place and saves it.
            var articulos = seguir ? db.Articulos : db.Articulos.AsNoTracking();

            // Primero por la llave; el resto de las columnas sólo entra a jugar
            // cuando el código era una navegación de venta y no un CODIGO.
            ArticulosModel fila = await articulos.FirstOrDefaultAsync(a => a.Codigo == buscado);

            // If several articles share a navigation code, FirstOrDefaultAsync returns whichever
            // one the database yields first.
            fila ??= await articulos.FirstOrDefaultAsync(a => a.Codbar == buscado || a.Codabr == buscado
                || a.Nropack1 == buscado || a.Nropack2 == buscado || a.Nropack3 == buscado);

            return fila;
        }

        /// <summary>
        /// Qué no deja pasar el pedido: el largo de cada código, la cantidad de
        /// cada pack y los códigos repetidos entre sí.
        /// </summary>
        private static string Validar(string codbar, string codabr, List<PackBuhoDTO> packs)
        {
            var codigos = new List<(string campo, string valor)>
            {
                ("código de barras", codbar),
                ("abreviado", codabr),
            };

            for (int i = 0; i < packs.Count; i++)
            {
                codigos.Add(($"pack {i + 1}", packs[i].Codigo));
            }

            foreach ((string campo, string valor) in codigos)
            {
                // Lengths are checked after trimming, so surrounding spaces do not count toward
                // the 20-character limit.
                if (valor is not null && valor.Length > LargoCodigo)
                {
                    return $"El {campo} admite hasta {LargoCodigo} caracteres.";
                }
            }

            for (int i = 0; i < packs.Count; i++)
            {
                // A coded pack needs a quantity of 2 or more. A pack of one unit is rejected, and
                // so are zero and negative quantities.
                if (packs[i].Codigo is not null && packs[i].Cantidad <= 1)
                {
                    return $"Indicá cuántas unidades trae el pack {i + 1} (más de una).";
                }
            }

            // The short code is left out here too, so it may equal the barcode or a pack code.
            var no_repetidos = new[] { codbar, packs[0].Codigo, packs[1].Codigo, packs[2].Codigo }
                .Where(c => c is not null).ToList();

            // Example: barcode "123" and pack 2 "123" give a count of 2 against 1 distinct value,
            // so the request is rejected.
            if (no_repetidos.Count != no_repetidos.Distinct().Count())
            {
                return "El código de barras y los packs tienen que ser distintos entre sí.";
            }

            return null;
        }

        /// <summary>
        /// La navegación tal como la ve el dueño, en líneas sueltas.
        /// </summary>
        private static string Describir(string codbar, string codabr,
            string p1, int? c1, string p2, int? c2, string p3, int? c3)
        {
            var sb = new StringBuilder();
            // Sample output: "CODBAR = 779", "CODABR = ", "NROPACK1 = 779A CANTXPACK1 = 6", and so
            // on. A null code prints as nothing after "=" and a null quantity prints as 0.
            sb.AppendLine($"CODBAR = {codbar?.Trim()}");
            sb.AppendLine($"CODABR = {codabr?.Trim()}");
            sb.AppendLine($"NROPACK1 = {p1?.Trim()} CANTXPACK1 = {c1 ?? 0}");
            sb.AppendLine($"NROPACK2 = {p2?.Trim()} CANTXPACK2 = {c2 ?? 0}");
            sb.Append($"NROPACK3 = {p3?.Trim()} CANTXPACK3 = {c3 ?? 0}");
            return sb.ToString();
        }

        /// <summary>
        /// Lo que hay que decirle al resto del backoffice cuando cambia el
        /// maestro.
        /// </summary>
        private async Task CambiadoAsync()
        {
            // The cache key includes the alias, so only this database's catalogue is cleared.
            await _cache.RemoveAsync("buho:maestro:productos:" + Alias);
            // The live notice goes to users of the same alias. It carries only the type and the
            // user, not the article that changed.
            _enVivo.Publicar(Alias, new EventoPedidoBuhoDTO { Tipo = "actividad", Usuario = Usuario });
        }

        /// <summary>
        /// Una cadena vacía no se guarda: el legado usa nulo para "sin código",
        /// y es lo que después devuelve la ficha.
        /// </summary>
        private static string Limpio(string texto) =>
            string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

        /// <summary>
        /// El código que se le pasa a la bitácora, recortado a
        /// <see cref="LargoCodigo"/> caracteres.
        /// </summary>
        private static string Recortar(string texto) =>
            texto.Length <= LargoCodigo ? texto : texto[..LargoCodigo];
    }
}
