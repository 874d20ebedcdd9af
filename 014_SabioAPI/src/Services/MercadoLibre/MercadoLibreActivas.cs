using System.Collections.Concurrent;

namespace SabioAPI.Services.MercadoLibre;

/// Qué integraciones están activas.
///
/// El estado de cada una no se guarda en la base: vive en archivos, uno por
/// integración activa, y se recuerda en memoria la primera vez que se consulta.
public sealed class MercadoLibreActivas
{
    public bool Activa(string @alias)
    {
        // The file check runs only the first time per alias. Later file changes go unseen unless
        // they come through Marcar. Aliases are compared without regard to case.
        return _activas.GetOrAdd(@alias, a => File.Exists(Path.Combine(_raiz, MercadoLibreActividad.NombreSeguro(a))));
    }

    /// Las integraciones que tienen su archivo, es decir, las marcadas como activas.
    public IEnumerable<string> Todas()
    {
        if (!Directory.Exists(_raiz))
        {
            return [];
        }

        // Returns the file names on disk, as made by NombreSeguro, and not the cached aliases.
        return Directory.GetFiles(_raiz).Select(Path.GetFileName).OfType<string>();
    }

    public void Marcar(string @alias, bool activa)
    {
        // Memory is updated before the file, so this process sees the new state even when writing
        // the file fails.
        _activas[@alias] = activa;

        var ruta = Path.Combine(_raiz, MercadoLibreActividad.NombreSeguro(@alias));
        try
        {
            if (activa)
            {
                Directory.CreateDirectory(_raiz);
                // The file's presence is what counts. Its contents only record when it was
                // switched on.
                File.WriteAllText(ruta, DateTime.Now.ToString("O"));
            }
            else if (File.Exists(ruta))
            {
                File.Delete(ruta);
            }
        }
        catch (IOException ex)
        {
            // Only IO errors are logged and swallowed. The memory state then differs from the disk
            // until the next start.
            Comunes.MyLogger.logger.Error(ex, "Mercado Libre: no se pudo marcar la integración de {Alias} como {Estado}", @alias, activa ? "activa" : "apagada");
        }
    }

    private readonly string _raiz =
        Path.Combine(Comunes.FuncionesComunes.PUBLIC_PATH, "mercadolibre", "activas");

    private readonly ConcurrentDictionary<string, bool> _activas =
        new(StringComparer.OrdinalIgnoreCase);
}
