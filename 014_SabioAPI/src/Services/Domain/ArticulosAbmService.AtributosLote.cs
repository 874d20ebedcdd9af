/*
 * Builds the attribute-editing view of one article and saves a batch of article rows inside one
 * transaction that the execution strategy may retry. The read side loads active attribute
 * definitions, this article's stored values, all options and the values in use, then builds one
 * edit entry per definition. The batch side saves the rows and, only when something was saved,
 * records a version and a log entry before committing. The counts of a committed attempt are then
 * added to the shared LoteEstado, so the next batch builds on them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.Articulos;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        private async Task<QuataTia.DTOs.Articulos.ArticuloABMAtributosDTO?> ArmarAtributosAsync(SabioDbContext.SabioDbContext db, SabioDbContext.ArticulosModel art, CancellationToken ct)
        {
            // Sort example: an article attribute with Secuencia 2 sorts as 2, while one with
            // Secuencia 0 or any expo substitute attribute sorts as 32767. Those fall after every
            // sequenced attribute and are ordered among themselves by Numero.
            var definiciones = await db.Atributos
                .Where(a => a.Activoart &&
                    (a.Paquete == ObjetoAtributoPaquete
                       && a.Objeto == ObjetoAtributoArticulo
                       && a.Tipoobjeto == TipoAtributoArticulo
                     || a.Paquete == ObjetoAtributoPaquete
                       && a.Objeto == ObjetoAtributoExpo
                       && a.Tipoobjeto == TipoAtributoSustituto))
                .OrderBy(a => a.Paquete == ObjetoAtributoPaquete && a.Objeto == ObjetoAtributoArticulo && a.Tipoobjeto == TipoAtributoArticulo && a.Secuencia > 0 ? a.Secuencia : (short)32767)   // con Secuencia se listan primero, y los de expo abajo
                .ThenBy(a => a.Numero)
                .ToListAsync(ct);
            // Keyed by attribute number for lookup per definition; two rows of this article with
            // the same attribute would make ToDictionaryAsync throw.
            var valores = await db.Atributos_Articulos
                .Where(a => a.Codart == art.Codigo)
                .ToDictionaryAsync(a => a.Atributo, ct);
            // Loaded once and filtered in memory per attribute; ordering by Numero here keeps each
            // attribute's option list in that order.
            var opciones = await db.Atributos_Opciones
                .OrderBy(o => o.Numero)
                .ToListAsync(ct);
            // lo ya cargado alimenta la sugerencia de los atributos de texto:
            // la sugerencia no se graba, solo ayuda a no duplicar
            var usados = await db.Atributos_Articulos
                .Where(a => !a.Baja)
                .Select(a => new { a.Atributo, a.Valor })
                .ToListAsync(ct);
            return new QuataTia.DTOs.Articulos.ArticuloABMAtributosDTO(art.Codigo, art.Descri ?? "",
                [.. definiciones
                .Select(d =>
                {
                    // guardado stays null when the article has no row for this attribute, which
                    // selects the definition's default value and option 0 below.
                    valores.TryGetValue(d.Numero, out var guardado);
                    var opcionesAtributo = opciones
                        .Where(o => o.Atributo == d.Numero)
                        .Select(o => new QuataTia.DTOs.Articulos.ArticuloABMOpcionDTO { Numero = o.Numero, Nombre = o.Valor ?? "" })
                        .ToList();
                    // A text attribute counts as multiple only when it has at least one option;
                    // without options it stays free text.
                    var multiple = d.Tipoctrl == TipoAtributoTexto && opcionesAtributo.Count > 0;
                    return new QuataTia.DTOs.Articulos.ArticuloABMAtributoEdicionDTO
                    {
                        Atributo = d.Numero,
                        Nombre = d.Nombre ?? "",
                        TipoCtrl = d.Tipoctrl,
                        // lo guardado, y si no hay nada, el valor por defecto de la definición
                        Valor = guardado != null ? guardado.Valor : d.Valdef,
                        Opcion = guardado?.Opcion ?? 0,
                        Opciones = opcionesAtributo,
                        Multiple = multiple,
                        Sugerencias = d.Tipoctrl == TipoAtributoTexto
                            ? SugerenciasDeTexto(usados.Where(u => u.Atributo == d.Numero).Select(u => u.Valor), opcionesAtributo, multiple)
                            : []
                    };
                })])
                {
                    LargoMaximo = LargoValorAtributo,
                    EnProceso = art.ArtEnProces
                };
        }
        public async Task<LoteResultado> AltaArticulosLoteAsync(SabioDbContext.SabioDbContext db, IReadOnlyList<ArticuloLoteFila> filas, LoteEstado estado, bool puedePrecios, (long ArticulosStamp, long PrecioStamp, string HashPrecios, List<int> Listas) bloqueo, string permisoAlta, string permisoModi, string? alias, short usuari, CancellationToken cancellationToken)
        {
            var resultado = new LoteResultado();
            (int Altas, int Cambios, int? Version)? hecho = null;
            // The execution strategy may rerun this whole delegate after a transient failure, so
            // each attempt first drops tracked entities and the results of the previous attempt.
            await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                db.ChangeTracker.Clear();
                resultado.Grabados.Clear();
                resultado.Fallas.Clear();
                var tx = await db.Database.BeginTransactionAsync(cancellationToken);
                try
                {
                    var (altas, cambios) = await GrabarFilasLoteAsync(db, filas, puedePrecios, bloqueo, resultado, cancellationToken);
                    // With nothing saved the transaction is rolled back and no version or log is
                    // written; hecho stays null, so estado is left unchanged.
                    if (altas + cambios == 0) { await tx.RollbackAsync(cancellationToken); return; }
                    var version = new VersionEnCurso { Tipo = "ARTICULOS", CasoDeUso = permisoModi, Usuario = usuari };
                    version.Tablas.UnionWith(new[] { "ARTICULOS", "ARTICULOS_X_PROVEEDOR", "PRECIOS_X_LISTAPRE", "ATRIBUTOS_ARTICULOS" });
                    version.Anotar(db);
                    await db.SaveChangesAsync(cancellationToken);
                    // Title and count use the batch totals so far: with estado at 3 altas and 1
                    // cambio and this call adding 2 and 4, the title gets 5 and 5 and Cantidad is
                    // 10.
                    version.Titulo = TituloDelLote(estado.Altas + altas, estado.Cambios + cambios);
                    version.Cantidad = estado.Altas + altas + estado.Cambios + cambios;
                    // estado.Version is passed in with the batch's current version; numero may be
                    // null, and then the log text carries no version and estado keeps its old one.
                    var numero = await _versiones.SumarAsync(alias, db, estado.Version, version, cancellationToken);
                    // The log uses the modify permission code whenever any row was changed,
                    // otherwise the add code.
                    await _logService.AppendLogWithUseCaseCodeAsync(db, usuari, cambios > 0 ? permisoModi : permisoAlta,
                        $"Lote de artículos: {altas} altas y {cambios} cambios" + (numero is int n ? $" (versión {n})" : ""), numero, null, cancellationToken);
                    await db.SaveChangesAsync(cancellationToken);
                    await tx.CommitAsync(cancellationToken);
                    // Set only after the commit and applied to estado outside the delegate, so a
                    // retried attempt cannot add its counts twice.
                    hecho = (altas, cambios, numero);
                }
                finally { if (tx != null) await tx.DisposeAsync(); }
            });
            // Lo grabado suma al estado del lote, para el título y la versión de la tanda siguiente.
            if (hecho is { } h) { estado.Altas += h.Altas; estado.Cambios += h.Cambios; estado.Version = h.Version ?? estado.Version; }
            // resultado holds only the last attempt's entries, since each attempt clears both
            // lists.
            return resultado;
        }
    }
}
