using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

/// El termómetro del ERP: mira todo lo que se guarda en la base y revisa si
/// alguno de esos cambios tiene que ver con Mercado Libre.
///
/// Mira las entidades del cambio, no sus propiedades. Anota los artículos
/// tocados, o la lista entera cuando cambia algo que mueve todos los precios.
///
/// Los avisos se anotan y el envío se confirma una sola vez, al terminar el
/// guardado. Si el guardado falla, lo anotado se descarta.
public sealed class MercadoLibreCambiosErp : SaveChangesInterceptor
{
    /// Cuando cambia un descuento, cuánto después se programa otra revisión
    /// de la lista entera.
    private static readonly TimeSpan CacheDescuentos = TimeSpan.FromMinutes(31);

    public MercadoLibreCambiosErp(MercadoLibreSalida salida, string alias)
    {
        _salida = salida;
        _alias = alias;
        // Item codes are compared without regard to case, so the same code in different case is
        // queued once.
        _tocados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // Must run before the save: after it, added and deleted entries are no longer in their
        // pending state.
        Revisar(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Revisar(eventData.Context);
        return ValueTask.FromResult(result);
    }

    // El guardado salió bien.
    //
    // Si corre dentro de una transacción, lo guardado todavía se puede deshacer:
    // confirmar queda a cargo de quien la abrió.
    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        // Inside a transaction, nothing is sent here. What was noted stays pending until the owner
        // calls Confirmar, or Descartar on rollback.
        SiNoHayTransaccion(eventData.Context);
        return result;
    }

    public override ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        SiNoHayTransaccion(eventData.Context);
        return ValueTask.FromResult(result);
    }

    // El guardado falló: lo anotado se retira, para no avisar por un cambio que
    // nunca quedó.
    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        Descartar();
    }

    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        Descartar();
        return Task.CompletedTask;
    }

    /// Avisa lo anotado: la lista entera si cambió algo general, o si no los
    /// artículos tocados. Si cambió un descuento, además programa otra revisión
    /// completa para más adelante.
    public void Confirmar()
    {
        if (_descuentos)
        {
            // The later review is scheduled in addition to the immediate one. It runs after the
            // discount cache window has passed.
            _salida.ProgramarTodo(_alias, DateTime.Now + CacheDescuentos);
        }

        // A full-list send already covers the touched items, so they are not queued as well.
        if (_todo)
        {
            _salida.EncolarTodo(_alias);
        }
        else if (_tocados.Count > 0)
        {
            _salida.Encolar(_alias, _tocados);
        }

        // Clears the state so the next save starts empty. Without this, items would be sent twice.
        Descartar();
    }

    public void Descartar()
    {
        _tocados.Clear();
        _todo = false;
        _descuentos = false;
    }

    private void SiNoHayTransaccion(DbContext db)
    {
        if (db?.Database.CurrentTransaction is null)
        {
            Confirmar();
        }
    }

    private void Revisar(DbContext db)
    {
        if (db is null)
        {
            return;
        }

        foreach (var entrada in db.ChangeTracker.Entries())
        {
            // Unchanged and detached entries are skipped.
            if (entrada.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
            {
                continue;
            }

            switch (entrada.Entity)
            {
                // El detalle de un comprobante, contable o no.
                case DetmovcontablesModel det:
                    Anotar(det.Codart);
                    break;
                case DetmovnoconartModel det:
                    Anotar(det.Codart);
                    break;

                // El detalle de un movimiento de artículos.
                case Det_Mov_ArticulosModel det:
                    Anotar(det.Articu);
                    break;

                // El artículo de catálogo.
                case ArticulosModel art:
                    Anotar(art.Codigo);
                    break;

                // Una fila de precio de lista: el precio.
                case Precios_X_ListapreModel pre:
                    Anotar(pre.Codart);
                    break;

                // La imagen que se muestra.
                case Img_ArtModel img:
                    Anotar(img.Codart);
                    break;

                // La cabecera de un movimiento: solo se anota su referencia cuando
                // se modifica; al crearla, los renglones del detalle ya se anotan.
                case MovcontablesModel mov when entrada.State == EntityState.Modified:
                    // Markers use the form "~type:number" and share the set with item codes. The
                    // '~' prefix keeps them apart from item codes.
                    Referencia('A', mov.Asient);
                    break;
                case MovnocontablesModel mov when entrada.State == EntityState.Modified:
                    Referencia('N', mov.Numint);
                    break;
                case Mov_ArticulosModel mov when entrada.State == EntityState.Modified:
                    Referencia('M', mov.Nroint);
                    break;

                // Un descuento: revisión de la lista entera, y otra programada
                // para más adelante.
                case Descuentos_X_VtaModel:
                    // Both flags are set: the full list goes out now and again later.
                    _todo = _descuentos = true;
                    break;

                // La lista de precios y las cotizaciones mueven todos los precios.
                case ListapreciosModel:
                case CotizacionesModel:
                    _todo = true;
                    break;
            }
        }
    }

    private void Anotar(string codigo)
    {
        if (!string.IsNullOrWhiteSpace(codigo))
        {
            // Codes are trimmed so that padded and unpadded values count once. Blank codes are
            // dropped.
            _tocados.Add(codigo.Trim());
        }
    }

    private void Referencia(char tipo, int numero)
    {
        _tocados.Add($"~{tipo}:{numero}");
    }

    private readonly HashSet<string> _tocados;
    private MercadoLibreSalida _salida;
    private readonly string _alias;
    private bool _todo;
    private bool _descuentos;
}
