namespace SabioAPI.Services.Despliegue;

/// <summary>
/// Candado entre procesos sobre un archivo: quien lo abre en exclusiva lo tiene hasta descartarlo.
/// </summary>
public static class CandadoDeArchivo
{
    private static readonly TimeSpan Reintento = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Abre <paramref name="ruta"/> en exclusiva, esperando hasta <paramref name="espera"/> si otro lo tiene.
    /// Devuelve null si no lo consiguió: con <paramref name="ocupado"/> en true si lo tenía otro, en false
    /// si el archivo no se pudo abrir por otra causa.
    /// </summary>
    public static FileStream? Tomar(string ruta, TimeSpan espera, out bool ocupado)
    {
        ocupado = false;
        DateTime limite = DateTime.UtcNow + espera;
        while (true)
        {
            try
            {
                string? carpeta = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrEmpty(carpeta))
                    Directory.CreateDirectory(carpeta);
                return new FileStream(ruta, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (File.Exists(ruta))
            {
                // Lo tiene otro proceso: se reintenta hasta el límite.
                if (DateTime.UtcNow >= limite)
                {
                    ocupado = true;
                    return null;
                }
                Thread.Sleep(Reintento);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
