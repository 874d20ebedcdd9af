using Comunes;
using System.Text.Json;

using static Comunes.FuncionesComunes;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Lo que el servidor recuerda de las cuentas de Mercado Pago, en archivos de este servidor:
/// <c>cuentas</c>, el correo de cada cuenta por su identificación, y <c>central</c>, el servidor
/// de cada cuenta por su identificación.
///
/// Cada lectura y cada cambio van bajo el mismo candado, para que un cambio no pise a otro.
/// </summary>
public sealed class MercadoPagoCuentas
{
    /// <summary>
    /// One lock covers both files; since Monitor locks are reentrant, Cambiar can call Leer while
    /// already holding it.
    /// </summary>
    readonly object _lock = new();

    // ---- Por identificación: el correo ----

    /// <summary>
    /// El correo que Mercado Pago dio a esta cuenta, si alguna vez nos lo dio.
    /// </summary>
    public string Alias
        (long usuarioId)
    {
        // Returns null when the account was never recorded or the file could not be read.
        return Leer("cuentas").GetValueOrDefault(usuarioId.ToString());
    }

    /// <summary>
    /// Anota el correo de una cuenta, borrando lo que antes dijera ese correo de otra.
    ///
    /// El correo identifica a una sola cuenta: sin esto apuntaría para siempre a quien ya no lo usa.
    /// </summary>
    public void Anotar
        (long usuarioId,
        string alias)
    {
        Cambiar("cuentas", d =>
        {
            // The keys are copied with ToList before removing, because removing from a Dictionary
            // while enumerating it throws.
            foreach (var anterior in d.Where(x
                => string.Equals(x.Value, alias, StringComparison.OrdinalIgnoreCase)).Select(x
                => x.Key).ToList())
            {
                d.Remove(anterior);
            }

            // The value is stored trimmed and lowercased, while matching above is case-insensitive
            // only; an alias that differs just by surrounding spaces will not clear the earlier
            // owner.
            d[usuarioId.ToString()] = alias.Trim().ToLowerInvariant();
        });
    }

    /// <summary>
    /// Borra a quien usaba este correo.
    /// </summary>
    public void Olvidar
        (string alias)
    {
        Cambiar("cuentas", d =>
        {
            foreach (var anterior in d.Where(x
                => string.Equals(x.Value, alias, StringComparison.OrdinalIgnoreCase)).Select(x
                => x.Key).ToList())
            {
                d.Remove(anterior);
            }
        });
    }

    // ---- Por identificación: el servidor de cada cuenta ----

    /// <summary>
    /// El servidor anotado para esta cuenta.
    /// </summary>
    public string Servidor
        (long usuarioId)
    {
        return Leer("central").GetValueOrDefault(usuarioId.ToString());
    }

    public void AnotarServidor
        (long usuarioId,
        string servidor)
    {
        // No uniqueness rule applies here: several accounts may share one server.
        Cambiar("central", d => d[usuarioId.ToString()] = servidor.TrimEnd('/'));
    }

    // ---- La tienda ----

    Dictionary<string, string> Leer
        (string archivo)
    {
        lock (this._lock)
        {
            try
            {
                var ruta = Ruta(archivo);

                // A missing file means nothing is recorded yet; a file containing JSON null also
                // yields an empty dictionary.
                return System.IO.File.Exists(ruta)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(ruta)) ?? []
                    : [];
            }
            catch (Exception ex) when (ex is System.IO.IOException or JsonException)
            {
                // Si no se pudo leer, se sigue sin lo recordado.
                MyLogger.logger.Warning(ex,
                "[CRM-Cobros] No se pudieron leer las cuentas de Mercado Pago ({Archivo})", archivo);

                // A read failure looks the same as empty; if Cambiar then saves, the file on disk
                // is replaced with only the new entry.
                return [];
            }
        }
    }

    void Cambiar
        (string archivo,
        Action<Dictionary<string, string>> cambio)
    {
        lock (this._lock)
        {
            // Reading and writing happen under the same lock, so two concurrent changes cannot
            // each start from the same old contents.
            var d = Leer(archivo);
            cambio(d);

            try
            {
                var ruta = Ruta(archivo);

                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ruta));
                // Writing to a temporary file and moving it over the real one keeps a crash
                // mid-write from leaving a truncated JSON file.
                System.IO.File.WriteAllText(ruta + ".tmp", JsonSerializer.Serialize(d));
                System.IO.File.Move(ruta + ".tmp", ruta, overwrite: true);
            }
            catch (System.IO.IOException ex)
            {
                // A failed save is only logged; the change is lost and the caller is not told.
                MyLogger.logger.Warning(ex,
                "[CRM-Cobros] No se pudieron guardar las cuentas de Mercado Pago ({Archivo})", archivo);
            }
        }
    }

    /// <summary>
    /// En la carpeta pública del servidor, bajo <c>mercadopago</c>.
    /// </summary>
    static string Ruta
    (string archivo) => System.IO.Path.Combine(PUBLIC_PATH, "mercadopago", $"{archivo}.json");
}
