using System.Text.Json;
using Comunes;

namespace SabioAPI.Services.Despliegue;

/// <summary>
/// El buzón de adentro entre los procesos de la API (rol web y rol procesos): una carpeta por rol en la
/// carpeta pública que comparten, un archivo por mensaje. El que escribe lo publica de un golpe (se
/// escribe a un costado y se mueve), el <see cref="BuzonLector"/> del rol destino lo toma y lo atiende;
/// las respuestas vuelven por la carpeta de respuestas, con el id del pedido por nombre.
/// </summary>
public static class BuzonEntreContenedores
{
    private static readonly TimeSpan Sondeo = TimeSpan.FromMilliseconds(250);

    private static string Raiz => Path.Combine(FuncionesComunes.PUBLIC_PATH, "buzon");

    private static string Carpeta(RolApi rol) => Path.Combine(Raiz, rol.ToString().ToLowerInvariant());

    private static string CarpetaRespuestas => Path.Combine(Raiz, "respuestas");

    /// <summary>Deja un pedido para el rol <paramref name="para"/> y devuelve su id, con el que se espera la respuesta.</summary>
    public static string Pedir(RolApi para, string tipo, string alias, string cuerpo)
    {
        var mensaje = new MensajeDelBuzon(Guid.NewGuid().ToString("N"), tipo, alias, cuerpo ?? string.Empty, DateTime.UtcNow);
        // El nombre empieza por la marca de tiempo: el lector los atiende en el orden en que llegaron.
        Publicar(Carpeta(para), $"{mensaje.FechaUtc.Ticks:D20}-{mensaje.Id}.json", JsonSerializer.Serialize(mensaje));
        return mensaje.Id;
    }

    /// <summary>Un aviso: el rol <paramref name="para"/> tiene algo que mirar de la empresa; nadie espera respuesta.</summary>
    public static void Avisar(RolApi para, string tipo, string alias) => Pedir(para, tipo, alias, string.Empty);

    /// <summary>Contesta el pedido <paramref name="id"/>.</summary>
    public static void Responder(string id, string respuesta) =>
        Publicar(CarpetaRespuestas, id + ".json", respuesta ?? string.Empty);

    /// <summary>La respuesta al pedido <paramref name="id"/>, o null si no llegó en <paramref name="espera"/>.</summary>
    public static async Task<string?> EsperarRespuestaAsync(string id, TimeSpan espera, CancellationToken ct)
    {
        string ruta = Path.Combine(CarpetaRespuestas, id + ".json");
        DateTime limite = DateTime.UtcNow + espera;
        while (true)
        {
            if (File.Exists(ruta))
            {
                try
                {
                    string respuesta = await File.ReadAllTextAsync(ruta, ct);
                    File.Delete(ruta);
                    return respuesta;
                }
                catch (IOException)
                {
                    // Todavía la está moviendo el que contesta: se vuelve a mirar en la próxima vuelta.
                }
            }
            if (DateTime.UtcNow >= limite) return null;
            await Task.Delay(Sondeo, ct);
        }
    }

    /// <summary>
    /// Toma los mensajes que esperan al rol <paramref name="rol"/>, en orden de llegada. Cada uno lo toma un
    /// solo proceso: se lo mueve a un nombre propio antes de leerlo, y el que no llega a moverlo lo deja.
    /// </summary>
    public static List<MensajeDelBuzon> Tomar(RolApi rol)
    {
        var tomados = new List<MensajeDelBuzon>();
        string carpeta = Carpeta(rol);
        if (!Directory.Exists(carpeta)) return tomados;

        foreach (string archivo in Directory.GetFiles(carpeta, "*.json").OrderBy(a => a, StringComparer.Ordinal))
        {
            string propio = archivo + "." + Environment.ProcessId + ".tomado";
            try
            {
                File.Move(archivo, propio);
            }
            catch (IOException)
            {
                continue; // lo tomó otro proceso del mismo rol
            }

            try
            {
                var mensaje = JsonSerializer.Deserialize<MensajeDelBuzon>(File.ReadAllText(propio));
                if (mensaje != null) tomados.Add(mensaje);
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                MyLogger.logger.Warning(ex, "Buzón: no se pudo leer el mensaje {Archivo}", archivo);
            }
            finally
            {
                try { File.Delete(propio); } catch (IOException) { }
            }
        }
        return tomados;
    }

    /// <summary>Borra las respuestas que nadie vino a buscar (el que pedía dejó de esperar).</summary>
    public static void Limpiar(TimeSpan vejez)
    {
        if (!Directory.Exists(CarpetaRespuestas)) return;
        foreach (string archivo in Directory.GetFiles(CarpetaRespuestas, "*.json"))
        {
            try
            {
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(archivo) > vejez) File.Delete(archivo);
            }
            catch (IOException) { }
        }
    }

    private static void Publicar(string carpeta, string nombre, string contenido)
    {
        Directory.CreateDirectory(carpeta);
        string temporal = Path.Combine(carpeta, nombre + ".tmp");
        File.WriteAllText(temporal, contenido);
        File.Move(temporal, Path.Combine(carpeta, nombre), overwrite: true);
    }
}
