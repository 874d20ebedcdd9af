using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Services.Configuration;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lo que comparten las herramientas que consultan y cambian la configuración de los
/// servidores: quién puede usarlas, a qué servidor va el pedido, cómo se manda (al
/// servidor que contesta o, por la central, a otro que ya se anunció) y cómo se muestran
/// los servidores y los campos de la configuración.
/// </summary>
internal static class ServidoresSelrovik
{
    // ---------------------------------------------------------------- destino

    /// <summary>Con qué nombre se menciona a este servidor.</summary>
    public const string EsteServidor = "central";

    /// <summary>
    /// Para manejar la configuración de los servidores hay que ser root y tener la sesión
    /// abierta en la central. Devuelve el motivo del rechazo, o null si se puede seguir.
    /// </summary>
    public static string? Guardia(ToolExecutionContext context)
    {
        var p = context.Principal;
        // Both conditions must hold: a root principal and a trimmed, case-insensitive match on the
        // alias. Any other principal is refused before any target is chosen.
        if (!p.EsRoot || !string.Equals(p.Alias.Trim(), "seldetia", StringComparison.OrdinalIgnoreCase))
        {
            return "La configuración de los servidores la maneja sólo un supervisor de Sabio, con la sesión en la central.";
        }
        return null;
    }

    public sealed record Destino(string? Id, string Nombre, ServidorRemotoDTO? Remoto);

    /// <summary>
    /// A cuál va el pedido. Sin nada —o «este servidor», o el nombre de la central— va
    /// al servidor que está contestando. Si no coincide con uno solo, se devuelve un
    /// error antes de tocar nada.
    /// </summary>
    public static (Destino? Destino, string? Error) Elegir(ConfiguracionRemotaCentral central, string? pedido)
    {
        // A null or blank request is treated the same as naming this server, so it never reaches
        // the announced-server list.
        var texto = (pedido ?? "").Trim();
        if (texto.Length == 0 || Igual(texto, EsteServidor) || Igual(texto, "este") || Igual(texto, "este servidor"))
        {
            return (new Destino(null, "este servidor (la central)", null), null);
        }

        var servidores = central.Listado().Servidores;
        // Primero por id, código o alias de una empresa; si nada coincide, por parte del
        // nombre, de las direcciones o de las empresas.
        var exactos = servidores.Where(s =>
            Igual(s.Id, texto) || Igual(s.Codigo, texto) ||
            s.Empresas.Any(e => Igual(e.Alias, texto))).ToList();
        // The partial match is tried only when no exact match exists. An exact code therefore wins
        // even if it also appears inside other servers' names.
        if (exactos.Count == 0)
        {
            exactos = servidores.Where(s =>
                Contiene(s.Nombre, texto) || Contiene(s.UrlVerificada, texto) || Contiene(s.UrlPublica, texto) ||
                s.Empresas.Any(e => Contiene(e.Alias, texto) || Contiene(e.Nombre, texto))).ToList();
        }

        // Ambiguity is an error rather than picking the first match. At most ten candidates are
        // listed, so the error stays short.
        return exactos.Count switch
        {
            0 => (null, $"Ningún servidor anunciado a la central coincide con «{texto}». Mirá cuáles hay con servidor_ver sin argumentos."),
            1 => (new Destino(exactos[0].Id, exactos[0].Nombre, exactos[0]), null),
            _ => (null, $"«{texto}» coincide con {exactos.Count} servidores. Pasá el código de uno:\n" +
                string.Join("\n", exactos.Take(10).Select(Linea))),
        };
    }

    /// <summary>
    /// Un servidor anunciado que todavía no se conectó a la central: hasta que se lo
    /// conecte desde la pantalla de configuración no se le puede leer ni cambiar nada.
    /// Devuelve el aviso, o null si el destino es local o ya está conectado.
    /// </summary>
    public static string? SinConectar(Destino destino)
    {
        var r = destino.Remoto;
        // A local destination has no remote record, so it counts as ready, just like an approved
        // server.
        if (r is null || r.Aprobado)
        {
            return null;
        }
        return $"El servidor {r.Nombre} (código {r.Codigo}) se anunció pero todavía no está conectado a la central: se conecta una " +
            "sola vez en la pantalla Configuración del servidor, eligiéndolo arriba y comprobando la dirección de su API. Hasta entonces no se le puede leer ni cambiar nada.";
    }

    /// <summary>
    /// Manda el pedido donde corresponde y devuelve la respuesta ya leída. El pedido
    /// local se atiende con <see cref="ConfiguracionServidorService.HacerAsync"/>; el
    /// remoto viaja por la central.
    /// </summary>
    public static async Task<(T? Respuesta, string? Error)> PedirAsync<T>(
        ConfiguracionServidorService local, ConfiguracionRemotaCentral central,
        Destino destino, PedidoRemotoDTO pedido, ToolExecutionContext context, CancellationToken ct)
        where T : ResponseModelDTO
    {
        var quien = $"{context.Principal.Usuario}@{context.Principal.Alias} con Selrovik";
        if (destino.Id is null)
        {
            var resp = await local.HacerAsync(pedido, quien, ct);
            // A local answer of a different response type means the operation is unknown here,
            // unless the response carries its own error detail.
            return resp is T t
                ? (t, null)
                : (null, resp.Error?.Detail ?? "Este servidor no conoce esa operación.");
        }

        // En el servidor remoto queda constancia de quién lo pidió y de que llegó por la central.
        pedido.Usuario = $"{quien} desde la central";
        (var r, var error, _) = await central.PedirAsync(destino.Id, pedido, ct);
        if (r is null)
        {
            return (null, error);
        }
        try
        {
            // Web defaults read property names case-insensitively and in camelCase, so the remote
            // body must use the same contract types.
            var valor = JsonSerializer.Deserialize<T>(r.Cuerpo, Json);
            return valor is not null ? (valor, null) : (null, "El servidor contestó vacío.");
        }
        catch (JsonException)
        {
            // A body that does not fit T is reported as an older system version instead of letting
            // the JsonException reach the tool.
            return (null, "El servidor contestó algo que no se entiende: puede estar en una versión anterior del sistema.");
        }
    }

    /// <summary>
    /// La versión actual de la configuración del servidor de destino, leída de su resumen.
    /// </summary>
    public static async Task<(long Version, string? Error)> VersionAsync(
        ConfiguracionServidorService local, ConfiguracionRemotaCentral central,
        Destino destino, ToolExecutionContext context, CancellationToken ct)
    {
        var (resumen, error) = await PedirAsync<ConfiguracionServidorDTO>(local, central,
            destino, new PedidoRemotoDTO { Operacion = "resumen" }, context, ct);
        if (resumen is null)
        {
            // A version of 0 only accompanies an error, so callers must check the error before
            // using it.
            return (0, error);
        }
        return resumen.Success ? (resumen.Version, null) : (0, resumen.Error?.Detail ?? "No se pudo leer la configuración de ese servidor.");
    }

    // ------------------------------------------------------------- formato

    public static string Linea(ServidorRemotoDTO s)
    {
        // At most 12 companies are named. For example, 15 companies print the first 12 followed by
        // " y 3 más".
        var empresas = s.Empresas.Count == 0
            ? "sin empresas"
            : string.Join(", ", s.Empresas.Take(12).Select(e => string.IsNullOrWhiteSpace(e.Nombre) || Igual(e.Nombre, e.Alias)
                ? e.Alias
                : $"{e.Alias} ({e.Nombre})"))
            + (s.Empresas.Count > 12 ? $" y {s.Empresas.Count - 12} más" : "");
        var canal = string.IsNullOrWhiteSpace(s.Canal) ? "" : $", canal {s.Canal}";
        // Only servers that are not online show their last announcement time, converted to
        // Argentina time.
        var timbre = s.Conectado ? "en línea" : $"sin anunciarse desde el {Hora(s.Visto):dd/MM HH:mm}";
        var conexion = s.Aprobado ? "conectado" : "FALTA CONECTARLO (en la pantalla Configuración del servidor)";
        return $"- {s.Nombre} · código {s.Codigo} · empresas: {empresas} · sistema {s.Sistema}{canal} · {timbre} · {conexion}";
    }

    public static string Linea(ConfiguracionCampoDTO c)
    {
        var valor = c.Secreto
            ? (c.TieneValor ? $"(secreto cargado: {c.Valor})" : "(secreto sin cargar)")
            : (string.IsNullOrEmpty(c.Valor) ? "(vacío)" : c.Valor);
        // Choice fields list their options after the type, for example "lista: a | b". An empty or
        // null option list shows only the type.
        var tipo = c.Opciones is { Count: > 0 } ? $"{c.Tipo}: {string.Join(" | ", c.Opciones)}" : c.Tipo;
        var descripcion = string.IsNullOrWhiteSpace(c.Descripcion) ? "" : $" — {Recortar(c.Descripcion, 220)}";
        // Flags stored keys that are not part of the configuration classes, so they can be told
        // apart from schema fields.
        var sobrante = c.EnEsquema ? "" : " · no está en las clases de la configuración";
        return $"- {c.Clave} = {valor} · {c.Etiqueta} [{tipo}]{sobrante}{descripcion}";
    }

    public static string ValorParaMostrar(string clave, string valor, bool borrar)
    {
        if (borrar)
        {
            return "(se borra)";
        }
        // Un secreto nunca se muestra.
        return ConfiguracionViva.EsSecreto(clave) ? "(secreto nuevo)" : (string.IsNullOrEmpty(valor) ? "(vacío)" : valor);
    }

    /// <summary>Pasa una hora UTC a la hora de Argentina.</summary>
    public static DateTime Hora(DateTime utc) => CubosService.AhoraArgentina(DateTime.SpecifyKind(utc, DateTimeKind.Utc));

    /// <summary>
    /// Returns the first 12 hex characters of the UTF-8 SHA-256, lowercased. Equal texts always
    /// give the same short print.
    /// </summary>
    public static string Huella(string texto) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(texto)))[..12].ToLowerInvariant();

    /// <summary>Esquema JSON de un argumento de texto con su descripción.</summary>
    public static JsonObject Texto(string descripcion) => new JsonObject
    {
        ["type"] = "string",
        ["description"] = descripcion,
    };

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    /// <summary>
    /// Only the left side is trimmed, so callers pass an already trimmed search text.
    /// </summary>
    private static bool Igual(string? a, string b) => string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);
    private static bool Contiene(string? a, string b) => a?.Contains(b, StringComparison.OrdinalIgnoreCase) == true;
    private static string Recortar(string texto, int largo)
    {
        var t = texto.Trim().Replace('\n', ' ');
        // Newlines become spaces so each field stays on one listing line. A text longer than the
        // limit keeps its first characters plus an ellipsis.
        return t.Length <= largo ? t : t[..largo] + "…";
    }
}
