/*
 * Turns rows that an EF Core save adds, modifies or deletes in the tables the company listener
 * watches into automation events, and publishes them only once the write is final. SavingChanges
 * reads the change tracker and buffers one event per row in _juntados. SavedChanges publishes
 * straight away when no transaction is open; otherwise AutomatizacionConfirmacionErp publishes on
 * commit or empties the buffer on rollback, so both interceptors must be built over the same
 * instance. A failed save also empties the buffer. DeLog builds a comparable event from a log row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using SabioAPI.Services.Cubos;

namespace SabioAPI.Services.Agenda.Automatizaciones;

public sealed class AutomatizacionCambiosErp : SaveChangesInterceptor
{
    private readonly AutomatizacionEscuchas escuchas;
    private readonly AutomatizacionEscuchaEmpresa escucha;
    private readonly string alias;
    private readonly short usuarioSesion;
    /// <summary>
    /// Events gathered by Revisar, held until Confirmar publishes them or Descartar empties the
    /// list.
    /// </summary>
    private readonly List<AutomatizacionEvento> _juntados = new();

    /// <summary>
    /// Longest observation text, in characters, copied into a log event; longer text keeps only its
    /// first 3000 characters.
    /// </summary>
    private const int MaxTexto = 3000;

    public AutomatizacionCambiosErp(AutomatizacionEscuchas escuchas, AutomatizacionEscuchaEmpresa escucha, string alias, short usuarioSesion)
    {
        this.escuchas = escuchas;
        this.escucha = escucha;
        this.alias = alias;
        this.usuarioSesion = usuarioSesion;
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // This has to run before the save, because EF then accepts the changes, leaving entries
        // Unchanged or detached, and the states read here would be gone.
        Revisar(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Revisar(eventData.Context);
        return ValueTask.FromResult(result);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        // With an open transaction nothing is published here; the commit hook in the transaction
        // interceptor does it.
        SiNoHayTransaccion(eventData.Context);
        return result;
    }

    public override ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        SiNoHayTransaccion(eventData.Context);

        return ValueTask.FromResult(result);
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData)
        => Descartar();

    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        Descartar();
        return Task.CompletedTask;
    }

    public void Confirmar()
    {
        // Errors are logged, not thrown, so a save that already succeeded is not reported as
        // failed. If one event fails, it and the ones after it are not published, and the finally
        // still clears them all.
        try
        {
            // Solo quedó guardado con la transacción confirmada: ahora se puede despertar a los demás
            // procesos para que se enteren de este cambio.
            foreach (var evento in _juntados)
                escuchas.Publicar(evento);
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Automatizaciones: no se pudo encolar lo grabado en {Alias}", alias);
        }
        finally
        {
            _juntados.Clear();
        }
    }

    public void Descartar() => _juntados.Clear();


    private void SiNoHayTransaccion(DbContext? db)
    {
        // Sin transacción el guardado ya quedó firme y se puede confirmar de una. Dentro de una transacción
        // lo confirma el interceptor de transacciones.
        if (db?.Database.CurrentTransaction is null)
            Confirmar();
    }

    // Anota lo que se está por guardar en las tablas observadas. Es sincrónico y el contexto todavía
    // conserva las entidades; por eso acá no va nada asíncrono.
    private void Revisar(DbContext? db)
    {
        if (db is null) return;
        try
        {
            foreach (var e in db.ChangeTracker.Entries())
            {
                // Unchanged and Detached entries produce no event.
                if (e.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted)) continue;
                // Log rows never become table events, even when their table is watched.
                if (e.Entity is SabioDbContext.LogsModel) continue;
                var nombreTabla = e.Metadata.GetTableName();
                // Entities with no mapped table, where the name is null, are skipped.
                if (nombreTabla is null || !escucha.Tablas.Contains(nombreTabla)) continue;

                _juntados.Add(DeFila(e, nombreTabla.ToUpperInvariant()));
            }
        }
        catch (Exception ex)
        {
            // An error part-way keeps the events already added, and the save itself goes on.
            Comunes.MyLogger.logger.Error(ex, "Automatizaciones: no se pudo revisar lo que graba {Alias}", alias);
        }
    }

    // -------- hacia el log ---------------------------------------------------

    public static AutomatizacionEvento DeLog(string alias, SabioDbContext.LogsModel log)
    {
        var casous = log.Casous?.Trim() ?? string.Empty;
        // A Casous equal to "FALLOGRABA", in any case, marks a failed save: the kind becomes
        // "falla" and the subject is the trimmed Pktext instead of Casous.
        var falla = string.Equals(casous, "FALLOGRABA", StringComparison.OrdinalIgnoreCase);
        // Trimmed once and used for both OBSERV and Texto. If Hora does not parse as a TimeSpan,
        // the instant is midnight of Fecha.
        var observ = log.Observ?.Trim() ?? string.Empty;

        // El log guarda fecha y hora por separado; las juntamos en un único instante.
        DateTime fecha = log.Fecha.Date + (TimeSpan.TryParse(log.Hora, out var hora) ? hora : TimeSpan.Zero);

        var datos = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["NUMERO"] = log.Numero,
            ["CASOUS"] = casous,
            ["USUARIO"] = log.Usuari,
            ["PKNUME"] = log.Pknume,
            ["PKTEXT"] = log.Pktext?.Trim(),
            ["OBSERV"] = observ.Length <= MaxTexto ? observ : observ[..MaxTexto],
            ["FECHA"] = fecha
        };

        // Clave is "LOG" plus the log number, so log 512 gives "LOG512".
        return new(alias, fecha,
            falla ? "falla" : "grabacion", log.Usuari,
            falla ? log.Pktext?.Trim() : casous,
            Clave: $"LOG{log.Numero}",
            Texto: observ.Length <= MaxTexto ? observ : observ[..MaxTexto],
            Datos: datos);
    }

    // -------- hacia la tabla -------------------------------------------------

    private AutomatizacionEvento DeFila(EntityEntry e, string tabla)
    {
        // Revisar only passes Added, Deleted or Modified, so "cambio" means Modified.
        var operacion = e.State == EntityState.Added ? "alta" : e.State == EntityState.Deleted ? "baja" : "cambio";

        // Keys ignore case, so a column written below under one of these three names replaces that
        // entry.
        var datos = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["TABLA"] = tabla,
            ["OPERACION"] = operacion,
            ["USUARIO"] = usuarioSesion
        };
        var cambiaron = new List<string>();

        foreach (PropertyEntry p in e.Properties)
        {
            var columna = p.Metadata.GetColumnName().ToUpperInvariant();
            // Una baja trae los valores originales en todas las columnas; el "actual" de las altas es el que va.
            datos[columna] = e.State == EntityState.Deleted ? p.OriginalValue : p.CurrentValue;

            // A column counts as changed only when EF marks it modified and the value really
            // differs. For example, PRECIO going from 10 to 12 adds ANTES_PRECIO=10 next to
            // PRECIO=12, while setting it to the same value adds nothing.
            if (e.State == EntityState.Modified && p.IsModified
                && !Equals(p.OriginalValue, p.CurrentValue))
            {
                datos["ANTES_" + columna] = p.OriginalValue;
                cambiaron.Add(columna);
            }
        }
        // This is empty for additions, for deletions, and for modifications with no real
        // difference.
        datos["CAMBIARON"] = string.Join(",", cambiaron);

        // Clave del registro: alcanza para entender y seguir la pista sin reconstruir la entidad entera.
        var pk = e.Metadata.FindPrimaryKey();
        // Each key part uses the current value, or the original one when that is null, and the
        // parts are joined with "|". A key (5, "A") gives "5|A". With no primary key the result is
        // empty, so the title has no parentheses and Clave ends in ":".
        var clave = pk?.Properties.Select(k => Convert.ToString(
            e.Property(k.Name).CurrentValue ?? e.Property(k.Name).OriginalValue, CultureInfo.InvariantCulture)) ?? [];
        var clavePk = string.Join("|", clave);

        var operacionTexto = operacion;
        // The title names at most the first ten changed columns; CAMBIARON keeps all of them.
        var titulo = operacionTexto + " en " + tabla + (clavePk.Length > 0 ? " (" + clavePk + ")" : string.Empty)
            + (cambiaron.Count > 0 ? ": cambió " + string.Join(", ", cambiaron.Take(10)) : string.Empty);

        // The event time is CubosService.AhoraArgentina applied to the current UTC time, whereas
        // DeLog uses the log's own date and hour.
        return new(
            alias,
            CubosService.AhoraArgentina(DateTime.UtcNow),
            "tabla",
            usuarioSesion,
            Tabla: tabla,
            Operacion: operacionTexto,
            Clave: $"{tabla}:{clavePk}",
            Texto: titulo,
            Datos: datos);
    }
}

/// <summary>
/// Acompaña a la transacción: cuando esta confirma, se publican los eventos que se habían juntado
/// durante el SaveChanges de dentro; si se revierte, se descartan.
/// </summary>
public sealed class AutomatizacionConfirmacionErp : DbTransactionInterceptor
{
    private readonly AutomatizacionCambiosErp cambios;

    public AutomatizacionConfirmacionErp(AutomatizacionCambiosErp cambios) => this.cambios = cambios;

    /// <summary>
    /// Publishes everything the saves inside the committed transaction buffered.
    /// </summary>
    public override void TransactionCommitted(DbTransaction transaction, TransactionEndEventData eventData)
        => cambios.Confirmar();

    public override Task TransactionCommittedAsync(DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        cambios.Confirmar();
        return Task.CompletedTask;
    }

    /// <summary>
    /// After a rollback nothing was kept, so the buffered events are dropped.
    /// </summary>
    public override void TransactionRolledBack(DbTransaction transaction, TransactionEndEventData eventData)
        => cambios.Descartar();

    public override Task TransactionRolledBackAsync(DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        cambios.Descartar();
        return Task.CompletedTask;
    }
}
