using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia;
using SabioDbContext;

namespace SabioAPI.Services.Agenda;

/// <summary>
/// Se conoce con las otras APIs que envían la agenda de la MISMA empresa.
///
/// Los avisos se guardan en la tabla Parámetros bajo un código propio
/// (<c>AGSRV</c>), y los teléfonos de WhatsApp vinculados bajo <c>HKWA</c>.
/// </summary>
public static class AgendaServidores
{
    // Primer tramo del código en la tabla de los avisos de cada API.
    private const string PrefijoSenal = "AGSRV";
    private const string PrefijoWhatsApp = "HKWA";

    /// <summary>El identificador de esta API (un guid sin guiones, en mayúsculas).</summary>
    public static string Id
    {
        get
        {
            return IdGuardado.Value;
        }
    }

    /// <summary>
    /// El código en la tabla: el tramo común más los cinco primeros caracteres
    /// del id de esta API.
    /// </summary>
    private static string CodigoSenal
    {
        get
        {
            // The code is "AGSRV" plus the first five characters of the id, so an id of "3F9A1C…"
            // gives "AGSRV3F9A1". Two APIs whose ids share those five characters would write to
            // the same row.
            return PrefijoSenal + Id.Substring(0, 5);
        }
    }

    /// <summary>Código legible del usuario dueño del teléfono, zero-padded a 6.</summary>
    private static string CodigoWhatsApp(short usuario)
    {
        return $"{PrefijoWhatsApp}{usuario:000000}";
    }

    // Cada cuánto se vuelve a grabar el aviso de esta API en una empresa.
    private static readonly TimeSpan CadaSenal = TimeSpan.FromMinutes(2);

    // Los avisos de otras APIs más viejos que esto se borran de la tabla.
    private static readonly TimeSpan Olvidar = TimeSpan.FromDays(7);

    /// <summary>
    /// Última vez que avisó cada empresa. Acota la escritura: sin esto se
    /// escribiría una fila por ciclo aunque nada haya cambiado. En el
    /// reinicio vuelve a empezar y avisa una vez de más, que no pasa nada.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> UltimaSenal =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly Lazy<string> IdGuardado = new(LeerOCrearId);

    /// <summary>
    /// El id de esta API se escribe una sola vez en PUBLIC_PATH y se lee el
    /// resto de las veces.
    ///
    /// De no poder guardarlo (carpeta sin permiso, disco lleno) se sigue con un
    /// id nuevo mientras corra. No se tira abajo el inicio por el id.
    /// </summary>
    private static string LeerOCrearId()
    {
        var archivo = Path.Combine(FuncionesComunes.PUBLIC_PATH, "agenda-servidor.id");
        try
        {
            if (File.Exists(archivo))
            {
                var guardado = File.ReadAllText(archivo).Trim();
                // A saved id shorter than 8 characters is replaced with a new one. This also
                // guarantees that the Substring(0, 5) in CodigoSenal has enough characters.
                if (guardado.Length >= 8)
                {
                    return guardado;
                }
            }

            var nuevo = Guid.NewGuid().ToString("N").ToUpperInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
            File.WriteAllText(archivo, nuevo);
            return nuevo;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MyLogger.logger.Warning(ex,
                "Agenda · no se pudo guardar el id de esta API en {Archivo}; vale mientras corra",
                archivo);
            // This id is not saved, so it changes on every restart. The row written under the
            // previous id is then seen as another live API for up to 12 minutes, and it is deleted
            // only once it is more than 7 days old.
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }

    public static readonly TimeSpan Margen = TimeSpan.FromMinutes(2);

    // Un aviso de otra API más viejo que esto ya no la cuenta como viva.
    private static readonly TimeSpan Viva = TimeSpan.FromMinutes(12);

    /// <summary>
    /// Si hay otra API viva mandando la agenda de esta empresa, sin contar esta.
    /// </summary>
    public static async Task<bool> HayOtrasAsync(
        ISabioDbContextFactory dbFactory,
        string alias,
        string? urlPublica,
        CancellationToken ct)
    {
        try
        {
            var ahora = DateTime.UtcNow;

            await using var db = dbFactory.CreateDbContext(alias);
            var senales = await db.Parametros
                .AsNoTracking()
                .Where(p => p.Codigo.StartsWith(PrefijoSenal))
                .Select(p => new { p.Codigo, p.Texto1 })
                .ToListAsync(ct);

            var propio = CodigoSenal;

            // No se graba en cada ciclo, solo cuando pasó el plazo desde el último aviso.
            if (!UltimaSenal.TryGetValue(alias, out var ultima) || ahora - ultima >= CadaSenal)
            {
                await GuardarAsync(db, propio, "Agenda: API viva",
                    Fecha(ahora), Equipo(urlPublica), ct);

                // Poda de los avisos de otras APIs que llevan demasiado tiempo quietos.
                var viejas = senales
                    .Where(s => s.Codigo.Trim() != propio && Leer(s.Texto1) is { } valor && ahora - valor > Olvidar)
                    .Select(s => s.Codigo)
                    .ToList();
                if (viejas.Count > 0)
                {
                    // The codes in viejas are taken untrimmed from the table, so they match the
                    // stored values exactly.
                    await db.Parametros.Where(p => viejas.Contains(p.Codigo)).ExecuteDeleteAsync(ct);
                }

                // This is set only after the write and the pruning succeed. If either fails, the
                // exception skips this line and the next cycle tries again.
                UltimaSenal[alias] = ahora;
            }

            // Viva (12 minutes) is six times CadaSenal (2 minutes), so another API counts as dead
            // only after several missed signals.
            return senales.Any(s => s.Codigo.Trim() != propio && Leer(s.Texto1) is { } valor && ahora - valor < Viva);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex,
                "Agenda · no se pudo ver qué otras APIs avisan en la empresa {Alias}", alias);
            // When the check fails, it reports that no other API is live.
            return false;
        }
    }

    /// <summary>
    /// Qué usuario tiene vinculado cada teléfono de la empresa, con el id de
    /// la API que lo vinculó.
    /// </summary>
    public static async Task<Dictionary<short, string>> DuenosWhatsAppAsync(
        ISabioDbContextFactory dbFactory,
        string alias,
        CancellationToken ct)
    {
        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var filas = await db.Parametros
                .AsNoTracking()
                .Where(p => p.Codigo.StartsWith(PrefijoWhatsApp))
                .Select(p => new { p.Codigo, p.Texto1 })
                .ToListAsync(ct);

            var duenos = new Dictionary<short, string>();
            foreach (var fila in filas)
            {
                var codigo = fila.Codigo.Trim();
                var resto = codigo[PrefijoWhatsApp.Length..];
                // NumberStyles.None rejects signs and spaces. "HKWA000012" gives user 12, and a
                // number above short.MaxValue is skipped.
                if (short.TryParse(resto, NumberStyles.None, CultureInfo.InvariantCulture, out var usuario)
                    && !string.IsNullOrWhiteSpace(fila.Texto1))
                {
                    // If two rows give the same user, the last one read wins.
                    duenos[usuario] = fila.Texto1.Trim();
                }
            }

            return duenos;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex,
                "Agenda · no se pudo leer quién tiene los WhatsApp vinculados en la empresa {Alias}", alias);
            return new Dictionary<short, string>();
        }
    }

    /// <summary>
    /// Marca en Parámetros que este usuario dejó el teléfono vinculado desde
    /// esta API. Persistente, sin caducidad. Los errores se registran y no se
    /// propagan.
    /// </summary>
    public static async Task AnotarWhatsAppAsync(
        ISabioDbContextFactory dbFactory,
        string alias,
        short usuario,
        CancellationToken ct)
    {
        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            // For WhatsApp rows, Texto1 holds the API id and Texto2 the date. Signal rows are the
            // other way round: Texto1 holds the date and Texto2 the machine.
            await GuardarAsync(db, CodigoWhatsApp(usuario), "Selrovik: WhatsApp vinculado",
                Id, Fecha(DateTime.UtcNow), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex,
                "Agenda · no se pudo anotar el WhatsApp vinculado del usuario {Usuario} (empresa {Alias})",
                usuario, alias);
        }
    }

    /// <summary>
    /// Borra la marca del teléfono vinculado desde esta API, para que el
    /// número quede libre.
    /// </summary>
    public static async Task QuitarWhatsAppAsync(
        ISabioDbContextFactory dbFactory,
        string alias,
        short usuario,
        CancellationToken ct)
    {
        try
        {
            await using var db = dbFactory.CreateDbContext(alias);
            var codigo = CodigoWhatsApp(usuario);
            var id = Id;

            // The row is deleted only if this API linked it. A phone linked from another API stays
            // in place.
            await db.Parametros
                .Where(p => p.Codigo == codigo && p.Texto1 == id)
                .ExecuteDeleteAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Warning(ex,
                "Agenda · no se pudo borrar el WhatsApp vinculado del usuario {Usuario} (empresa {Alias})",
                usuario, alias);
        }
    }

    private static async Task GuardarAsync(SabioDbContext.SabioDbContext db, string codigo, string descri,
                                            string texto1, string texto2, CancellationToken ct)
    {
        // The row is updated first and inserted only if no row had that code. Once the row exists,
        // Descri is never changed.
        var actualizados = await db.Parametros
            .Where(p => p.Codigo == codigo)
            .ExecuteUpdateAsync(u => u
                .SetProperty(p => p.Texto1, texto1)
                .SetProperty(p => p.Texto2, texto2), ct);
        if (actualizados > 0)
        {
            return;
        }

        // La fila nueva lleva el número de la primera empresa, o 1 si no hay ninguna.
        var empres = await db.Empresas
            .AsNoTracking()
            .Select(e => (short?)e.Numero)
            .FirstOrDefaultAsync(ct) ?? 1;
        db.Parametros.Add(new ParametrosModel
        {
            Empres = empres,
            Codigo = codigo,
            Descri = descri,
            Texto1 = texto1,
            Texto2 = texto2,
        });
        await db.SaveChangesAsync(ct);
    }

    // Las fechas se escriben en formato fijo para poder leerlas de vuelta sin
    // depender de cuál sea la forma de fecha de cada máquina.
    private static string Fecha(DateTime utc)
    {
        // The round-trip format "O" keeps the full precision, and Leer can read it back the same
        // way on any machine.
        return utc.ToString("O", CultureInfo.InvariantCulture);
    }

    private static DateTime? Leer(string texto)
    {
        // AssumeUniversal together with AdjustToUniversal returns a value in UTC. That value can
        // then be subtracted directly from DateTime.UtcNow.
        if (DateTime.TryParse(texto, CultureInfo.InvariantCulture,
                              DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                              out var valor))
        {
            return valor;
        }

        return null;
    }

    /// <summary>El nombre de la máquina (y la dirección pública) de cada API, para distinguirlas.</summary>
    private static string Equipo(string? url)
    {
        var texto = string.IsNullOrWhiteSpace(url)
                        ? Environment.MachineName
                        : $"{Environment.MachineName} · {url.Trim()}";
        // The text is cut to 500 characters.
        return texto.Length > 500 ? texto[..500] : texto;
    }
}
