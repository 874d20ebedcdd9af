using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.Docs;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Compartido por las tools de la documentación: la firma del que firma
/// (<c>Selrovik</c>) sale de acá.
/// </summary>
internal static class DocsSelrovik
{
    public const string Firma = "Selrovik";

    /// <summary>
    /// El agente casi nunca sabe el Id de memoria: lo sabe la Documentación
    /// que tiene abierta. Se toma de ahí.
    /// </summary>
    public static string Id(JsonElement arguments, AgentScreenContext? screen)
    {
        var id = ToolArguments.GetString(arguments, "id")?.Trim();
        // An explicit, non-blank id argument wins; otherwise the id comes from the "entrada" value
        // in the open screen's selection, and screen may be null.
        return id is { Length: > 0 } ? id : CrmAgentContexto.Leer(screen?.Seleccion, "entrada");
    }

    /// <summary>
    /// Both overloads must build the same path so list lines and full records point to the same
    /// public address.
    /// </summary>
    public static string Url(DocsEntradaDTO e) => "/docs/" + DocsTipos.Ruta(e.Tipo) + "/" + e.Slug;
    public static string Url(DocsEntradaResumenDTO e) => "/docs/" + DocsTipos.Ruta(e.Tipo) + "/" + e.Slug;

    /// <summary>
    /// Una línea por entrada: tipo, estado, producto, módulos, orden de
    /// lectura y último cambio.
    /// </summary>
    public static string Linea(DocsEntradaResumenDTO e)
        => $"- {e.Id} · {DocsTipos.Nombre(e.Tipo)}" +
           $"{(e.Clase is null ? "" : " (" + DocsClases.Nombre(e.Clase) + ")")}" +
           $" · {DocsEstados.Nombre(e.Estado)}" +
           $"{(e.Programada is { } p ? $" {p:dd/MM HH:mm}" : "")}" +
           $" · «{e.Titulo}» · {DocsProductos.De(e.Producto, e.Modulos)} / {string.Join(", ", e.Modulos)}" +
           $"{(e.Orden > 0 ? $" · orden {e.Orden}" : "")}" +
           $"{(e.Empresas.Count > 0 ? " · sólo para " + string.Join(", ", e.Empresas) : "")}" +
           $" · {e.Actualizada:dd/MM HH:mm} por {e.Autor}";

    /// <summary>
    /// El registro de la entrada entero, en español, uno por línea.
    /// </summary>
    public static string Datos(DocsEntradaDTO e)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"id: {e.Id}");
        sb.AppendLine($"tipo: {e.Tipo}{(e.Clase is null ? "" : " · clase: " + e.Clase)}");
        sb.AppendLine($"estado: {e.Estado}{(e.Programada is { } p ? $" (sale el {p:dd/MM/yyyy HH:mm})" : "")}" +
                      $"{(e.Publicada is { } pub ? $" · publicada el {pub:dd/MM/yyyy}" : "")}");
        sb.AppendLine($"titulo: {e.Titulo}");
        sb.AppendLine($"slug: {e.Slug} · dirección pública: {Url(e)}");
        if (!string.IsNullOrEmpty(e.Resumen)) sb.AppendLine($"resumen: {e.Resumen}");
        sb.AppendLine($"producto: {DocsProductos.De(e.Producto, e.Modulos)}" +
                      $"{(e.Producto is null ? " (sin guardar: lo de antes es del escritorio)" : "")}");
        sb.AppendLine($"modulos: {string.Join(", ", e.Modulos)}" +
                      $"{(e.Orden > 0 ? $" · orden en su módulo: {e.Orden}" : " · sin orden (va al final de su módulo)")}");
        sb.AppendLine(e.Empresas.Count > 0
            ? "empresas: sólo " + string.Join(", ", e.Empresas) + " (ayuda privada)"
            : "empresas: todas (ayuda pública)");
        if (e.Pantallas.Count > 0) sb.AppendLine($"pantallas: {string.Join(", ", e.Pantallas)}");
        if (e.Destacada) sb.AppendLine("destacada: sí");
        if (!string.IsNullOrEmpty(e.Portada)) sb.AppendLine($"portada: {e.Portada}");
        if (!string.IsNullOrEmpty(e.Origen)) sb.AppendLine($"origen: {e.Origen}");
        if (!string.IsNullOrEmpty(e.Notas)) sb.AppendLine($"notas para el equipo: {e.Notas}");
        sb.AppendLine($"escrita por {e.Autor} el {e.Creada:dd/MM/yyyy HH:mm}; " +
                      $"último cambio de {e.ActualizadaPor} el {e.Actualizada:dd/MM/yyyy HH:mm}");
        return sb.ToString();
    }

    /// <summary>
    /// Cuerpo con números de línea: sin esto <c>reemplazar</c> pide de memoria
    /// lo que hay que llevarse citado, y una coma que falta parte el párrafo.
    /// </summary>
    public static string Numerado(string cuerpo, int desde, int hasta)
    {
        // Line endings are normalised first so CRLF bodies number the same as LF ones.
        var lineas = cuerpo.Replace("\r\n", "\n").Split('\n');
        // desde is forced into 1..line count, with at least 1 so an empty body still yields line
        // 1.
        desde = Math.Clamp(desde, 1, Math.Max(1, lineas.Length));
        // hasta of zero or less means to the end; otherwise it is clamped between desde and the
        // last line. E.g. 3 lines with desde 2 and hasta 9 prints lines 2 to 3.
        hasta = hasta <= 0 ? lineas.Length : Math.Clamp(hasta, desde, lineas.Length);
        var sb = new StringBuilder();
        // número, tabulador, línea: el tabulador no aparece si el que busca
        // pega lo que ve, los espacios sí.
        for (var n = desde; n <= hasta; n++)
            sb.Append(n.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(4))
              .Append('\t').AppendLine(lineas[n - 1]);
        return sb.ToString();
    }

    /// <summary>
    /// La tool declara <c>type: string</c> en su esquema, y el modelo manda la
    /// lista como lista de JSON y pedía un string. Se acepta lo uno y lo otro.
    /// </summary>
    public static List<string>? Lista(JsonElement arguments, string nombre)
    {
        if (arguments.ValueKind != JsonValueKind.Object) return null;
        if (!arguments.TryGetProperty(nombre, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.Array => v.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!.Trim())
                .Where(x => x.Length > 0)
                .ToList(),
            JsonValueKind.String => v.GetString()!
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList(),
            _ => null,
        };
    }

    public static bool? Bool(JsonElement arguments, string nombre)
    {
        if (arguments.ValueKind != JsonValueKind.Object) return null;
        if (!arguments.TryGetProperty(nombre, out var v)) return null;
        // Only JSON booleans count; the string "true" gives null.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    public static JsonObject Texto(string descripcion) => new()
    {
        ["type"] = "string",
        ["description"] = descripcion,
    };

    public static JsonObject ListaDeTextos(string descripcion) => new()
    {
        ["type"] = "array",
        ["items"] = new JsonObject { ["type"] = "string" },
        ["description"] = descripcion,
    };
}
