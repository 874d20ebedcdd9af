using System.Data.Common;

using Comunes;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

using QuataTia;

using static SabioDbContext.SabioDbContext;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Lo que graba el ERP (artículos, precios, imágenes, movimientos) se manda
/// solo a Tiendanube: el mismo sirve para el programa y para el Agente IA, que
/// graba por la misma capa.
///
/// Lo tocado en cada grabado se junta en <see cref="Juntar"/>. Si lo que se graba
/// afecta a todos los artículos (descuentos, listas de precios, cotizaciones), se
/// manda la tienda entera (<see cref="TiendanubeSalida.EncolarTodo(string)"/>).
///
/// <b>Nada se manda hasta que se confirma lo grabado.</b> «Firme» lo decide
/// <see cref="Confirmar"/>: si hay transacción, cuando esta se confirma
/// (<see cref="TiendanubeConfirmacionErp.TransactionCommitted"/>); si no, al primer
/// SaveChanges que sale bien. Si el grabado falla, lo juntado se desecha.
/// </summary>
public sealed class TiendanubeCambiosErp : SaveChangesInterceptor
{
    private TiendanubeSalida _salida;
    private TiendanubeEnviosErp _envios;
    private string _alias;

    public TiendanubeCambiosErp(TiendanubeSalida salida, TiendanubeEnviosErp envios, string alias)
    {
        _salida = salida;
        _envios = envios;
        _alias = alias;
    }

    /// <summary>
    /// Article codes, trimmed, plus references of the form "~A:5". Case-insensitive, so "ab1" and
    /// "AB1" count as one entry.
    /// </summary>
    private readonly HashSet<string> _tocados = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Estado nuevo de lo grabado, por movimiento.</summary>
    private readonly Dictionary<int, short> _estados = new();
    /// <summary>
    /// Line numbers that went from state 0 to 1 in this save, passed to Avisar together with
    /// _estados.
    /// </summary>
    private readonly HashSet<int> _enPreparacion = new();
    /// <summary>
    /// Once set, Confirmar sends the whole store and ignores _tocados; cleared only by Descartar.
    /// </summary>
    private bool _todo;

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // Collects the changes before the save, while the tracker still holds the original states
        // and values; afterwards they are accepted and lost.
        Revisar(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Revisar(eventData.Context);
        return ValueTask.FromResult(result);
    }

    // Si hay transacción se confirma cuando esta se confirma (el interceptor de la transacción),
    // que es cuando lo grabado queda firme de verdad. Si no hay transacción, lo grabado ya quedó:
    // se confirma en el grabado que sale bien.
    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        // With an open transaction nothing is sent here; TiendanubeConfirmacionErp sends it on
        // commit, or Descartar drops it.
        SiNoHayTransaccion(eventData.Context);
        return result;
    }

    public override ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        SiNoHayTransaccion(eventData.Context);
        return ValueTask.FromResult(result);
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        // Clears what was collected so a failed save does not leak into the next successful one.
        Descartar();
    }

    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        Descartar();
        return Task.CompletedTask;
    }

    private void SiNoHayTransaccion(DbContext? db)
    {
        if (db?.Database.CurrentTransaction is null)
        {
            Confirmar();
        }
    }

    public void Confirmar()
    {
        try
        {
            if (_todo)
            {
                // Cambió algo que toca a todos los artículos: se encola la tienda entera.
                _salida.EncolarTodo(_alias);
            }
            else if (_tocados.Count > 0)
            {
                _salida.Encolar(_alias, _tocados);
            }

            // Called even when nothing was touched and _todo is false; with empty collections it
            // still receives the alias.
            _envios.Avisar(_alias, _estados, _enPreparacion);
        }
        catch (Exception ex)
        {
            // Confirmar se llama desde un interceptor del grabado y desde la transacción:
            // si lanzara, se rompe lo que se acababa de guardar en el ERP.
            MyLogger.logger.Error(ex, "Tiendanube: no se pudo encolar lo grabado en el ERP de {Alias} para la tienda", _alias);
        }
        finally
        {
            // Clears in every case, even if sending failed, so the next commit does not send this
            // batch again.
            Descartar();
        }
    }

    public void Descartar()
    {
        _tocados.Clear();
        _estados.Clear();
        _enPreparacion.Clear();
        _todo = false;
    }

    private void Revisar(DbContext? db)
    {
        try
        {
            // Juntar may have left part of the changes collected before it threw; what it managed
            // to note is still sent on commit.
            Juntar(db);
        }
        catch (Exception ex)
        {
            // Lee el tracker en cada grabado del programa: si esto lanza, se rompe el
            // guardado de la factura que se estaba grabando.
            MyLogger.logger.Error(ex, "Tiendanube: no se pudo revisar lo que graba el ERP de {Alias}", _alias);
        }
    }

    private void Juntar(DbContext? db)
    {
        if (db is null)
        {
            return;
        }

        foreach (var e in db.ChangeTracker.Entries())
        {
            // Unchanged or Detached entries carry nothing new for the store.
            if (e.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
            {
                continue;
            }

            switch (e.Entity)
            {
                case DetmovcontablesModel detmov:
                    Anotar(detmov.Codart);
                    break;

                case DetmovnoconartModel detmovnoconart:
                    Anotar(detmovnoconart.Codart);

                    // Un renglón modificado que pasa del estado 0 al 1 queda en preparación.
                    if (e.State == EntityState.Modified && detmovnoconart.Estado == 1 && (e.OriginalValues["Estado"] as short?).GetValueOrDefault() == 0)
                    {
                        _enPreparacion.Add(detmovnoconart.Numero);
                    }

                    break;

                case Det_Mov_ArticulosModel detmovartsalida:
                    Anotar(detmovartsalida.Articu);
                    break;

                // El alta o el cambio de un artículo (el programa y el Agente IA).
                case ArticulosModel articulo:
                    Anotar(articulo.Codigo);
                    break;

                // El precio de un artículo grabado: se manda el artículo entero con
                // precio y stock frescos.
                case Precios_X_ListapreModel precio:
                    Anotar(precio.Codart);
                    break;

                // Las imágenes de un artículo: se mandan de nuevo.
                case Img_ArtModel img:
                    Anotar(img.Codart);
                    break;

                case MovcontablesModel mov:
                    // Only modifications; adding or deleting the header does not add a reference.
                    if (e.State == EntityState.Modified)
                    {
                        Referencia('A', mov.Asient);
                    }

                    break;

                case MovnocontablesModel mov:
                    if (e.State != EntityState.Modified)
                    {
                        break;
                    }

                    Referencia('N', mov.Numint);

                    object? estadoMov = e.OriginalValues["Estado"];
                    // Records the new state only if the original is a short and differs; a later
                    // save in the same batch overwrites it for the same Numint.
                    if (estadoMov is short estadoAnt && estadoAnt != mov.Estado)
                    {
                        // Example: Numint 120 going from 0 to 2 leaves _estados[120] = 2.
                        _estados[mov.Numint] = mov.Estado;
                    }

                    break;

                case Mov_ArticulosModel movPaso:
                    if (e.State == EntityState.Modified)
                    {
                        Referencia('M', movPaso.Nroint);
                    }

                    break;

                // Estos los lee el sync que corre todo entero: él los aplica cuando
                // le toca.
                case Descuentos_X_VtaModel or Tipos_DescuentosModel or ListapreciosModel or CotizacionesModel:
                    // Entity type alone decides; the entry's state is not checked beyond Added,
                    // Modified or Deleted.
                    _todo = true;
                    break;
            }
        }
    }

    private void Anotar(string? codigo)
    {
        if (!string.IsNullOrWhiteSpace(codigo))
        {
            // Blank or whitespace codes are dropped; " AB1 " and "AB1" end up as one entry.
            _tocados.Add(codigo.Trim());
        }
    }

    // Lo que no tiene código va entre los tocados como referencia (los que llevan ~).
    private void Referencia(char tipo, int numero)
    {
        // Example: tipo 'N' and numero 42 give "~N:42". The '~' keeps these apart from article
        // codes.
        _tocados.Add($"~{tipo}:{numero}");
    }
}
