using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Versiones;
using SabioDbContext;
using Npgsql;

namespace SabioAPI.Services.Versiones;

/// <summary>
/// Las versiones son instantáneas del estado de los precios antes de cada
/// aplicación. <para/>
/// Cada operación abre su propio contexto, sin reutilizar la instancia de la
/// request.
/// </summary>
public sealed partial class VersionesService : ServiceErrorBase, IVersionesService
{
    /// <summary>
    /// Copia una tanda de movimientos a Versiones/Versiones_Arc/DetVersiones.
    /// Re-lee los renglones y los archivos por Nummov para cada tanda:
    /// acumularlos en memoria se come el heap a escala real. Toda la tanda se
    /// graba dentro de una sola transacción.
    /// </summary>
    private async Task<int> CopiarTandaAsync(SabioDbContext.SabioDbContext db, List<MovpreciosModel> movs, CancellationToken ct)
    {
        var ids = movs.Select(m => m.Numero).ToList();

        // La lectura y la transacción van ADENTRO de la estrategia de
        // ejecución, para que un reintento vuelva a traer renglones y archivos
        // frescos y repita la tanda completa.
        var ejecucionCopia = db.Database.CreateExecutionStrategy();
        return await ejecucionCopia.ExecuteAsync(async () => {
        // El reintento vuelve con el contador de cambios barrido: sin esto las
        // cabeceras ya agregadas en un intento fallido se confunden con lo
        // recién leído.
        db.ChangeTracker.Clear();
        // Rows are read ordered by Numero, so each movement's rows keep that order when filtered
        // below.
        var renglones = await db.Detmovprecios.AsNoTracking()
            .Where(d => ids.Contains(d.Nummov))
            .OrderBy(d => d.Numero)
            .ToListAsync(ct);
        var archivos = await db.Movprecios_Arc.AsNoTracking()
            .Where(a => ids.Contains(a.Nummov))
            .OrderBy(a => a.Orden)
            .ToListAsync(ct);

        // Each movement keeps the name of its lowest-Orden file, trimmed. A null name becomes
        // empty, so the title falls back to the version number.
        var primerArchivo = archivos
            .GroupBy(a => a.Nummov)
            .ToDictionary(g => g.Key, g => (g.First().Nombre ?? "").Trim());

        // Todos los movimientos de la tanda van en una transacción: si algo
        // falla a la mitad se vuelve atrás todo.
        var tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            foreach (var mov in movs)
            {
                // Only origin "MAPEO" becomes IMPORTA. Any other value, including null, is stored
                // as SELROVIK. Only "REVIERTE" is kept as an action; anything else is APLICA.
                db.Versiones.Add(new VersionesModel
                {
                    Numero = mov.Numero,
                    Fecha = mov.Fecha,
                    Hora = Recortar(mov.Hora, 16),
                    Usuari = mov.Usuari,
                    Origen = string.Equals((mov.Origen ?? "").Trim(), "MAPEO", StringComparison.OrdinalIgnoreCase)
                        ? "IMPORTA"
                        : "SELROVIK",
                    Tipo = "PRECIOS",
                    Accion = string.Equals((mov.Accion ?? "").Trim(), "REVIERTE", StringComparison.OrdinalIgnoreCase)
                        ? "REVIERTE"
                        : "APLICA",
                    Revierte = mov.Revierte,
                    Revertido = mov.Revertido,
                    Casous = "VERPRECIOS",
                    Numimp = mov.Numimp,
                    Titulo = TituloPrecios(mov.Numero, mov.Proveed, primerArchivo.GetValueOrDefault(mov.Numero) ?? "", mov.Campo),
                    Campos = Recortar(mov.Campo, 250),
                    Proveed = Recortar(mov.Proveed, 40),
                    Rubro = mov.Rubro,
                    Pedido = Recortar(mov.Pedido, 10000),
                    Borrador = Recortar(mov.Borrador, 40),
                    Cantid = mov.Cantid
                });
            }
            // Headers are saved first, so they are written before the rows and files that carry
            // their number.
            await db.SaveChangesAsync(ct);

            foreach (var mov in movs)
            {
                var registros = new List<VersionRenglon>();
                foreach (var det in renglones.Where(r => r.Nummov == mov.Numero))
                {
                    // The field is upper-cased so the PORUTI test below does not depend on case.
                    var campo = (det.Campo ?? "").Trim().ToUpperInvariant();
                    var articu = (det.Articu ?? "").Trim();
                    registros.Add(new VersionRenglon
                    {
                        Tabla = "ARTICULOS",
                        Clave = articu,
                        Operac = "MODI",
                        Campo = campo,
                        AntNum = det.Antes,
                        DesNum = det.Despues
                    });
                    // Si el renglón trae texto, agregamos una entrada adicional
                    // para mostrar el texto plano en la sección "Movimientos de
                    // cada registro".
                    if (det.Texant != null || det.Texdes != null)
                    {
                        // Mapeo campo → campo de texto: PORUTI → STRUTI (Utilidad);
                        // el resto → STRBON (Bonif.).
                        var campoTex = campo == "PORUTI" ? "STRUTI" : "STRBON";
                        registros.Add(new VersionRenglon
                        {
                            Tabla = "ARTICULOS",
                            Clave = articu,
                            Operac = "MODI",
                            Campo = campoTex,
                            AntTex = det.Texant,
                            DesTex = det.Texdes
                        });
                    }
                }

                AgregarRenglones(db, mov.Numero, registros, 0);

                // Files with no data are skipped, so a version can have fewer files than its
                // movement.
                foreach (var arc in archivos.Where(x => x.Nummov == mov.Numero && x.Data is not null && x.Data.Length > 0))
                {
                    db.Versiones_Arc.Add(new Versiones_ArcModel
                    {
                        Numver = mov.Numero,
                        Orden = arc.Orden,
                        Nombre = Recortar(arc.Nombre, 250) ?? "lista.xlsx",
                        Tipo = Recortar(arc.Tipo, 20) ?? "EXCEL",
                        Data = arc.Data
                    });
                }
            }
            await db.SaveChangesAsync(ct);

            await tx.CommitAsync(ct);
            // The count is of movements copied, even when one had no rows or files.
            return movs.Count;
        }
        finally
        {
            // Disposing without a commit rolls back both saves of the batch.
            if (tx is not null) await tx.DisposeAsync();
        }
        });
    }

    /// <summary>
    /// La versión de precios guarda en el TÍTULO el proveedor o, si no hay, el
    /// nombre del archivo de la carga (o el número de versión), seguido del
    /// campo modificado. El archivo es el dato pedido para validar que la lista
    /// importada sea la esperada.
    /// </summary>
    public static string TituloPrecios(int numero, string proveedor, string archivo, string campo)
    {
        // Fallback order is supplier, then the file name without extension, then "Versión N".
        // "Precios" is used when the number is zero or less. For example, archivo "Lista
        // Mayo.xlsx" gives "Lista Mayo".
        var primero = !string.IsNullOrWhiteSpace(proveedor)
            ? proveedor.Trim()
            : !string.IsNullOrWhiteSpace(archivo)
                ? System.IO.Path.GetFileNameWithoutExtension(archivo.Trim())
                : numero > 0 ? "Versión " + numero : "Precios";
        var segundo = string.IsNullOrWhiteSpace(campo) ? "Varios" : VersionesEtiquetas.Campo(null, campo);
        var titulo = primero + " · " + segundo;
        // The title is capped at 120 characters, which can cut the field label. For example, a
        // 150-character title keeps only its first 120.
        return titulo.Length > 120 ? titulo[..120] : titulo;
    }

    /// <summary>Qué pasaría si se aplica la reversión, sin tocar la base.</summary>
    public async Task<VersionVistaPreviaDTO> VistaPreviaAsync(int numero, VersionRevertirRequestDTO pedido, CancellationToken cancellationToken = default)
    {
        var alias = Alias();
        var salida = new VersionVistaPreviaDTO { Numero = numero };
        if (string.IsNullOrEmpty(alias))
        {
            salida.Motivo = "No se identificó la empresa.";
            return salida;
        }

        var db = _dbFactory.CreateDbContext(alias);
        try
        {
            var (version, motivo, decisiones) = await PrepararAsync(alias, db, numero, pedido, cancellationToken);
            if (version == null)
            {
                salida.Motivo = motivo;
                return salida;
            }
            salida.Titulo = (version.Titulo ?? "").Trim();
            Resumir(salida, decisiones);
            salida.TotalRegistros = decisiones.Count;

            // TotalRegistros informa el universo completo; la lista se corta
            // en el tope.
            salida.Registros = decisiones.Take(TopeRegistros).Select(Previa).ToList();

            // Only groups that return are passed in.
            salida.NoVuelven = NoVuelven(db, decisiones.Where(d => d.Vuelve).Select(d => d.Grupo).ToList());

            // It can be applied only with no blocking reason and at least one record that returns.
            salida.Puede = motivo == null && salida.Vuelven > 0;
            salida.Motivo = motivo ?? (salida.Vuelven == 0 && decisiones.Count > 0
                ? "No vuelve nada: todos los registros cambiaron después o ya se revirtieron."
                : null);
            return salida;
        }
        finally
        {
            if (db is not null) await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Vuelve los registros a lo que eran antes de la versión <paramref name="numero"/>.<para/>
    /// Lo que no volvió a como estaba queda como está; el resultado informa cuántos
    /// fueron y cuántos no.
    /// </summary>
    public async Task<VersionRevertirDTO> RevertirAsync(int numero, VersionRevertirRequestDTO pedido, CancellationToken cancellationToken = default)
    {
        var alias = Alias();
        var usuari = Usuari();
        if (string.IsNullOrEmpty(alias))
            return new VersionRevertirDTO { Mensaje = "No se identificó la empresa." };
        // Without a user nothing is undone, and the version is never locked.
        if (usuari <= 0)
            return new VersionRevertirDTO { Mensaje = "No se identificó el usuario. No se revirtió nada." };

        var clave = alias + ":" + numero.ToString(CultureInfo.InvariantCulture);
        // The key is alias plus version number, so the same version can be undone at once in
        // different companies but not twice in one. The guard only covers this process's static
        // dictionary; it does not reach other instances.
        if (!Revirtiendo.TryAdd(clave, 0))
            return new VersionRevertirDTO { Mensaje = "Esa versión ya se está revirtiendo. Esperá el resultado." };

        try
        {
            var db = _dbFactory.CreateDbContext(alias);
            try
            {
                // Con una estrategia de reintentos, la transacción tiene que
                // abrirse adentro de ExecuteAsync.
                VersionRevertirDTO resultado = null;
                var estrategiaReversion = db.Database.CreateExecutionStrategy();
                await estrategiaReversion.ExecuteAsync(async () => {
                // El reintento vuelve a leer y revertir con todo fresco: sin
                // esto un segundo intento decide sobre los renglones ya
                // revertidos.
                db.ChangeTracker.Clear();

                // La operación vive en UNA transacción: o se vuelve todo o nada.
                var tx = await db.Database.BeginTransactionAsync(cancellationToken);
                try
                {
                    resultado = await RevertirEnTxAsync(alias, db, numero, pedido, usuari, cancellationToken);
                    // Commit happens only when the result is Ok. Returning early with a message
                    // leaves the transaction to roll back on dispose.
                    if (resultado.Ok)
                        await tx.CommitAsync(cancellationToken);
                    // Si no, el Dispose de tx devuelve todo.
                }
                finally
                {
                    if (tx is not null) await tx.DisposeAsync();
                }
                });

                // Caches are cleared after the retry block, so only a committed undo clears them
                // and a retry does not clear them twice.
                if (resultado?.Ok == true)
                    await InvalidarCachesAsync(alias);

                return resultado ?? new VersionRevertirDTO { Mensaje = "No se pudo revertir." };
            }
            finally
            {
                if (db is not null) await db.DisposeAsync();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Error(ex, "No se pudo revertir la versión {Numero} en {Alias}", numero, alias);
            return new VersionRevertirDTO { Mensaje = "No se revirtió nada: " + ErrorBaseDatos.Describir(ex) };
        }
        finally
        {
            // Removing in finally frees the key on success, on failure and on cancellation, so a
            // failed undo can be tried again.
            Revirtiendo.TryRemove(clave, out _);
        }
    }

    /// <summary>
    /// A cache failure is only logged, because the undo is already committed and must still be
    /// reported as done.
    /// </summary>
    private async Task InvalidarCachesAsync(string alias)
    {
        try { await _config.InvalidarConfiguracionAsync(alias); }
        catch (Exception exCach)
        {
            MyLogger.logger.Warning(exCach, "Se revirtió en {Alias}, pero no se pudieron tirar las cachés", alias);
        }
    }

    private async Task<VersionRevertirDTO> RevertirEnTxAsync(string alias, SabioDbContext.SabioDbContext db, int numero, VersionRevertirRequestDTO pedido, short usuari, CancellationToken ct)
    {
        var (version, motivo, decisiones) = await PrepararAsync(alias, db, numero, pedido, ct);
        // A reason is enough to refuse even when the version was found. The preview still shows
        // the records in that case, but the undo does not go ahead.
        if (version == null || motivo != null)
            return new VersionRevertirDTO { Mensaje = motivo ?? "Esa versión no está." };

        var vuelven = decisiones.Where(d => d.Vuelve).ToList();
        // Omitted means every decision that will not return: changed later or already undone.
        var omitidos = decisiones.Count - vuelven.Count;
        if (vuelven.Count == 0)
            return new VersionRevertirDTO { Omitidos = omitidos, Mensaje = "No revertí nada: esos registros cambiaron después o ya se revirtieron." };

        // Orden: primero lo que se agrega (un renglón que vuelve antes que su padre
        // rompe la clave foránea), después lo que se modifica, y al final lo que se
        // saca (un padre que cae antes que sus hijos rompe la clave foránea).
        foreach (var grupo in vuelven.Where(d => d.Grupo.Operac == "BAJA").OrderBy(Profundidad).GroupBy(Profundidad).OrderBy(g => g.Key))
        {
            foreach (var decision in grupo)
                db.Add(decision.Nuevo!);
            await db.SaveChangesAsync(ct);
        }

        // Modified records take back their saved values on the tracked entity. One save writes
        // them all.
        foreach (var decision in vuelven.Where(d => d.Grupo.Operac == "MODI"))
        {
            foreach (var (prop, valor) in decision.Valores)
                prop.PropertyInfo!.SetValue(decision.Actual, valor);
        }
        await db.SaveChangesAsync(ct);

        // Records the version added are removed deepest level first, saving after each level.
        // Children go before the parent they hang from.
        foreach (var grupo in vuelven.Where(d => d.Grupo.Operac == "ALTA").OrderBy(Profundidad).GroupBy(Profundidad).OrderByDescending(g => g.Key))
        {
            foreach (var decision in grupo)
                db.Remove(decision.Actual!);
            await db.SaveChangesAsync(ct);
        }

        // La reversión graba su propia versión, con los registros invertidos.
        var en = new VersionEnCurso
        {
            Tipo = (version.Tipo ?? "").Trim(),
            Titulo = "Reversión de #" + version.Numero + " · " + (version.Titulo ?? "").Trim(),
            CasoDeUso = version.Casous?.Trim(),
            Importacion = version.Numimp,
            Proveedor = version.Proveed,
            Rubro = version.Rubro,
            Borrador = pedido.Borrador,
            Usuario = usuari
        };
        foreach (var decision in vuelven)
            Invertir(en, decision.Grupo);

        // The undo is stored as a new version with action REVIERTE, pointing back at the original
        // number.
        var nuevo = await GrabarCabeceraAsync(alias, db, en, "REVIERTE", version.Numero, ct);

        // ¿Ya se revirtieron todos los registros de esta versión? Contarlo una
        // vez y guardarlo en el registro deja leer la marca sin recontar cada vez.
        var pendientes = await QuedanSinRevertirAsync(db, version.Numero, ct);

        // The original is marked as undone with the new version's number only when no record of it
        // is left to undo. A partial undo leaves it unmarked.
        if (pendientes == 0)
        {
            var revirtio = await db.Versiones.FirstAsync(v => v.Numero == version.Numero, ct);
            revirtio.Revertido = nuevo;
        }

        await _log.AgregarPendientesAsync(db, usuari,
            version.Tipo?.Trim() == "PRECIOS" ? "VERPRECIOS" : "VERVERSION",
            [new LogAuditoriaFila(
                $"Revirtió la versión {version.Numero} ({(version.Titulo ?? "").Trim()}). " +
                $"Volvieron {vuelven.Count} registros; {omitidos} quedaron como estaban.",
                nuevo, version.Numero.ToString(CultureInfo.InvariantCulture), null, null)],
            ct);
        // This save writes the undone mark and the audit entry inside the same transaction as the
        // restored records.
        await db.SaveChangesAsync(ct);

        var mensaje = vuelven.Count == 1
            ? $"Volvió 1 registro a como estaba antes de la versión #{version.Numero}."
            : $"Volvieron {Registros(vuelven.Count)} a como estaban antes de la versión #{version.Numero}.";
        if (omitidos > 0)
            mensaje += omitidos == 1
                ? " 1 registro quedó como está: cambió después o ya se había revertido."
                : " " + Registros(omitidos) + " quedaron como están: cambiaron después o ya se habían revertido.";

        return new VersionRevertirDTO { Ok = true, Mensaje = mensaje, Revertidos = vuelven.Count, Omitidos = omitidos, Numero = nuevo };
    }

    /// <summary>
    /// Depth is the number of '|' in the key. For example, "A|B|C" has depth 2 and "A" has depth 0.
    /// </summary>
    private static int Profundidad(Decision d) => d.Grupo.Clave.Count(c => c == '|');
}
