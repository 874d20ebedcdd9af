using System.Text.Json;
using Comunes;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Historial de conversaciones del agente, por empresa, tipo de usuario y persona: un archivo
/// por chat con su resumen (la fila del selector) y el JSON que la pantalla vuelve a abrir.
/// Las novedades (una respuesta que llegó sin nadie mirando) y la última lectura viven en el
/// resumen, y el servidor las conserva aunque la pantalla grabe el chat sin traerlas.
/// </summary>
public sealed class RalbeTiaChatHistorialStore
{
    private readonly object _puerta = new();
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Las filas del selector: fijadas primero, después la más reciente.</summary>
    public List<AgentChatResumenDTO> Listar(string alias, string tipoUsuario, string usuario)
    {
        lock (_puerta)
        {
            return Todos(alias, tipoUsuario, usuario)
                .Select(d => d.Resumen)
                .OrderByDescending(r => r.Fijado)
                .ThenByDescending(r => r.UpdatedAt)
                .ToList();
        }
    }

    public AgentChatDocumentoDTO? Obtener(string alias, string tipoUsuario, string usuario, string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (_puerta) return Leer(Archivo(alias, tipoUsuario, usuario, id));
    }

    public void Guardar(string alias, string tipoUsuario, string usuario, AgentChatDocumentoDTO documento)
    {
        if (documento?.Resumen is null || string.IsNullOrWhiteSpace(documento.Resumen.Id)) return;
        lock (_puerta)
        {
            var ruta = Archivo(alias, tipoUsuario, usuario, documento.Resumen.Id);
            var previo = Leer(ruta);
            if (previo is not null)
            {
                // La pantalla no maneja las novedades: las que anotó el servidor se conservan.
                documento.Resumen.NovedadEn ??= previo.Resumen.NovedadEn;
                if (documento.Resumen.NovedadEn == previo.Resumen.NovedadEn)
                    documento.Resumen.NovedadConProblema |= previo.Resumen.NovedadConProblema;
                if (previo.Resumen.LeidaEn.HasValue
                    && (!documento.Resumen.LeidaEn.HasValue || previo.Resumen.LeidaEn > documento.Resumen.LeidaEn))
                    documento.Resumen.LeidaEn = previo.Resumen.LeidaEn;
            }
            Escribir(ruta, documento);
        }
    }

    public void Borrar(string alias, string tipoUsuario, string usuario, string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        lock (_puerta)
        {
            var ruta = Archivo(alias, tipoUsuario, usuario, id);
            if (File.Exists(ruta)) File.Delete(ruta);
        }
    }

    /// <summary>Anota que el chat recibió algo sin que nadie lo mirara (con problema si falló).</summary>
    public void MarcarNovedad(string alias, string tipoUsuario, string usuario, string id, DateTime cuando, bool conProblema)
    {
        lock (_puerta)
        {
            var ruta = Archivo(alias, tipoUsuario, usuario, id);
            var documento = Leer(ruta);
            if (documento is null) return;
            documento.Resumen.NovedadEn = cuando;
            documento.Resumen.NovedadConProblema = conProblema;
            Escribir(ruta, documento);
        }
    }

    /// <summary>Los chats con una novedad que todavía no se leyó.</summary>
    public List<AgentChatResumenDTO> Novedades(string alias, string tipoUsuario, string usuario)
    {
        lock (_puerta)
        {
            return Todos(alias, tipoUsuario, usuario)
                .Select(d => d.Resumen)
                .Where(r => r.SinLeer)
                .OrderByDescending(r => r.NovedadEn)
                .ToList();
        }
    }

    /// <summary>Marca leído un chat; false si no existía o no tenía nada sin leer.</summary>
    public bool MarcarLeida(string alias, string tipoUsuario, string usuario, string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        lock (_puerta)
        {
            var ruta = Archivo(alias, tipoUsuario, usuario, id);
            var documento = Leer(ruta);
            if (documento is null || !documento.Resumen.SinLeer) return false;
            documento.Resumen.LeidaEn = DateTime.UtcNow;
            Escribir(ruta, documento);
            return true;
        }
    }

    /// <summary>Marca leídos todos los chats con novedades y dice cuántos eran.</summary>
    public int MarcarTodasLeidas(string alias, string tipoUsuario, string usuario)
    {
        lock (_puerta)
        {
            var cuantas = 0;
            var ahora = DateTime.UtcNow;
            foreach (var documento in Todos(alias, tipoUsuario, usuario).Where(d => d.Resumen.SinLeer))
            {
                documento.Resumen.LeidaEn = ahora;
                Escribir(Archivo(alias, tipoUsuario, usuario, documento.Resumen.Id), documento);
                cuantas++;
            }
            return cuantas;
        }
    }

    private static IEnumerable<AgentChatDocumentoDTO> Todos(string alias, string tipoUsuario, string usuario)
    {
        var carpeta = Carpeta(alias, tipoUsuario, usuario);
        if (!Directory.Exists(carpeta)) return [];
        return Directory.EnumerateFiles(carpeta, "*.json")
            .Select(Leer)
            .Where(d => d is not null)
            .Select(d => d!)
            .ToList();
    }

    private static AgentChatDocumentoDTO? Leer(string ruta)
    {
        if (!File.Exists(ruta)) return null;
        try
        {
            var documento = JsonSerializer.Deserialize<AgentChatDocumentoDTO>(File.ReadAllText(ruta), JsonOpts);
            return documento?.Resumen is null ? null : documento;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void Escribir(string ruta, AgentChatDocumentoDTO documento)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        var temporal = ruta + ".tmp";
        File.WriteAllText(temporal, JsonSerializer.Serialize(documento, JsonOpts));
        File.Move(temporal, ruta, overwrite: true);
    }

    private static string Raiz() => Path.Combine(FuncionesComunes.PUBLIC_PATH, "ralbetia", "chats");

    private static string Carpeta(string alias, string tipoUsuario, string usuario)
        => Path.Combine(Raiz(), UsuariosIAPreviaStore.Seguro(alias ?? ""), UsuariosIAPreviaStore.Seguro(tipoUsuario ?? ""),
            UsuariosIAPreviaStore.Seguro(usuario ?? ""));

    private static string Archivo(string alias, string tipoUsuario, string usuario, string id)
        => Path.Combine(Carpeta(alias, tipoUsuario, usuario), UsuariosIAPreviaStore.Seguro(id) + ".json");
}
