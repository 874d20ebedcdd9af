using System.Collections.Concurrent;

using Comunes;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Qué integraciones con Tiendanube están encendidas. Es lo que decide si una
/// base arranca, se engancha a los cambios del ERP y va a buscar los pedidos
/// de su tienda: con la integración apagada no se prende ni el pollo.
///
/// Se guarda en el disco, en una carpeta propia, con un archivo por tienda.
/// No va en los datos de la tienda ni en la configuración del programa: la
/// configuración se pisa con la del release en cada actualización, y uno
/// apaga y no se queda apagada. En el disco se marca una sola vez y queda.
/// </summary>
public sealed class TiendanubeActivas
{
    /// <summary>Un archivo por tienda adentro: nombre de la base sin nada más.</summary>
    private readonly string _raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, "tiendanube", "activas");

    /// <summary>
    /// Case-insensitive so the cached answer matches the lookup regardless of how the alias is
    /// capitalised. Entries are added on first query and overwritten by Marcar, never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _activas = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Si la integración de esa tienda está encendida. La primera vez lee el
    /// disco; después queda en memoria: se consulta en cada cambio que se graba
    /// en el ERP y el disco no aguanta ese ritmo.
    /// </summary>
    public bool Activa(string alias) =>
        _activas.GetOrAdd(alias, a => File.Exists(Path.Combine(_raiz, TiendanubeActividad.NombreSeguro(a))));

    /// <summary>Qué bases tienen la integración prendida. Sirve para volver a arrancarlas.</summary>
    public IEnumerable<string> Todas() =>
        !Directory.Exists(_raiz)
            ? []
            : Directory.GetFiles(_raiz).Select(Path.GetFileName).OfType<string>();

    /// <summary>
    /// Prende o apaga la integración de esa tienda. Queda en memoria y en el
    /// disco: prendida se escribe el archivo de la tienda, apagada se borra.
    /// </summary>
    public void Marcar(string alias, bool activa)
    {
        // Memory is updated before the disk, so even if the write below fails, this process keeps
        // the new state until it restarts.
        _activas[alias] = activa;

        var archivo = Path.Combine(_raiz, TiendanubeActividad.NombreSeguro(alias));
        try
        {
            if (activa)
            {
                Directory.CreateDirectory(_raiz);
                // Only the file's existence counts in Activa and Todas; the timestamp written
                // inside is never read back.
                File.WriteAllText(archivo, DateTime.Now.ToString("O"));
            }
            else if (File.Exists(archivo))
            {
                // Turning off an alias that has no file does nothing; no error is raised.
                File.Delete(archivo);
            }
        }
        catch (IOException ex)
        {
            // Only IOException is caught here; other exceptions, such as access denied, reach the
            // caller.
            MyLogger.logger.Error(ex, "Tiendanube: no se pudo marcar la integración de {Alias} como {Estado}", alias, activa ? "activa" : "apagada");
        }
    }
}
