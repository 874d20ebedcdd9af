using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;
using SabioAPI.Services;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Lo que comparten las herramientas de Tiendanube: el permiso, la respuesta y los sellos.</summary>
/// <remarks>
/// Una tienda es del ALIAS, no del usuario que mira el panel.
/// </remarks>
internal static class TiendanubeAgente
{
    /// <summary>Operaciones por aplicación: holgado para una carga de catálogo y sin desbocarse.</summary>
    internal const int MaxOperaciones = 30;

    /// <summary>Elementos por operación: un lote de productos o una tanda de precios.</summary>
    internal const int MaxElementos = 30;

    /// <summary>
    /// Lo que se devuelve se le muestra al agente y cuesta contexto. Una ficha de pedido trae decenas
    /// de líneas, y para decidir no hace falta: se reduce quedándose con muestras.
    /// </summary>
    /// <remarks>
    /// Se elige mirando el LARGO, no nombres de propiedades: cualquier lista se recorta cuando
    /// supera UN TOPE.
    /// </remarks>
    internal static bool Recortar(JsonNode nodo)
    {
        var recortado = false;

        if (nodo is JsonArray arr)
        {
            // Keeps at most MaxElementos + 1 items so that, once the tail is dropped, the last
            // slot can be overwritten with the notice and MaxElementos real items stay. With a
            // limit of 30, a list of 50 keeps 31 and the 31st becomes the notice.
            while (arr.Count > MaxElementos + 1)
            {
                arr.RemoveAt(arr.Count - 1);
                recortado = true;
            }

            // The notice replaces an item rather than being appended, so a trimmed list has
            // exactly MaxElementos + 1 entries.
            if (recortado)
                arr[arr.Count - 1] = "… y más (pedí con un filtro o una página)";

            // Recursion still runs on kept items, so nested lists are trimmed too; the notice is a
            // string value and is left alone.
            foreach (var elemento in arr)
                recortado |= Recortar(elemento!);
        }
        else if (nodo is JsonObject obj)
        {
            // Iterates over a copy so a child array trimmed in place does not disturb the
            // enumeration of the object.
            foreach (var (_, hijo) in obj.ToList())
                recortado |= Recortar(hijo!);
        }

        return recortado;
    }

    /// <summary>
    /// Keyed by alias and user together, so two users of the same alias keep separate entries.
    /// </summary>
    internal static string Clave(ToolExecutionContext context)
        => context.Principal.Alias + "|" + context.Principal.Usuario;

    /// <summary>Solo el rol InternoRoot o quien tenga el permiso TIENDANUBE; null si puede seguir.</summary>
    internal static async Task<ToolResult?> SinPermisoAsync(IHttpContextAccessor http, ISistemaConfigService sistema, ToolExecutionContext context)
    {
        // La tienda que se toca es la de la empresa de la sesión, no la de una empresa consultada.
        if (context.Principal.ConsultaOtraEmpresa)
            return ToolResult.Error("La tienda se maneja en la empresa de tu sesión, no en la consultada.");

        var sesion = http.HttpContext?.User;
        var alias = sesion?.GetAlias()?.Trim();
        // A background run has no HttpContext, so alias is null and never matches; this also stops
        // a session from acting on a different alias than the principal.
        if (!string.Equals(alias, context.Principal.Alias, StringComparison.OrdinalIgnoreCase))
            return ToolResult.Error("La tienda se maneja desde una charla con la sesión abierta (no en segundo plano).");

        // Non-null here because the alias comparison above only passes when a session alias was
        // read.
        var interno = sesion!.IsInRole("InternoRoot");
        if (interno || await sistema.TienePermisoAsync(context.Principal.Alias, "TIENDANUBE"))
            return null;

        return ToolResult.Error("El usuario no tiene permiso para la app de Tiendanube: lo da Seguridad. No busques otro camino.");
    }

    /// <summary>Muestra la respuesta como JSON, sin `success` ni `error` y con las listas largas recortadas.</summary>
    internal static ToolResult Responder(ResponseModelDTO r, string titulo)
    {
        // A reply marked failed without an error detail still reaches the generic message, so the
        // agent never sees an empty error.
        if (!r.Success || r.Error is not null)
            return ToolResult.Error(r.Error?.Detail ?? "Tiendanube no contestó: probá de nuevo en un rato.");

        // Serializes with the runtime type so derived DTO fields are shown, not just the base
        // ResponseModelDTO ones.
        var nodo = JsonSerializer.SerializeToNode(r, r.GetType(), Muestra);
        if (nodo is JsonObject mun)
        {
            mun.Remove("success");
            mun.Remove("error");
        }
        var recortado = Recortar(nodo!);
        // The trimmed flag travels with the result so the caller knows the JSON is partial.
        return ToolResult.Ok($"## {titulo}\n\n```json\n{nodo?.ToJsonString(Muestra)}\n```", null, recortado);
    }

    internal static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(30);

    internal static readonly ConcurrentDictionary<string, Previa> Previas = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Para leer lo que manda el agente: sin distinguir mayúsculas en los nombres de las propiedades
    /// y con los enumeradores como texto.
    /// </summary>
    internal static readonly JsonSerializerOptions Lectura = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Nulls are omitted to save context; enums are written by name so the agent can read and send
    /// them back.
    /// </summary>
    internal static readonly JsonSerializerOptions Muestra = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Mezcla sobre `actual` lo que trae `datos`, sin distinguir mayúsculas en las claves.</summary>
    internal static T Mezclar<T>(T actual, JsonElement? datos) where T : class
    {
        // Round-trips through Lectura so existing property names match the casing that
        // deserialization expects.
        JsonObject objeto = JsonSerializer.SerializeToNode(actual, Lectura) as JsonObject ?? new JsonObject();
        if (datos is { ValueKind: JsonValueKind.Object } parcial)
            foreach (var prop in parcial.EnumerateObject())
            {
                // Reuses the existing key when names differ only in case, so the partial value
                // overwrites it instead of adding a duplicate key.
                var clave = objeto.Select(x => x.Key).FirstOrDefault(k => string.Equals(k, prop.Name, StringComparison.OrdinalIgnoreCase)) ?? prop.Name;
                // Each value replaces the whole property; nested objects and lists are not merged.
                objeto[clave] = JsonNode.Parse(prop.Value.GetRawText());
            }

        try
        {
            // A null result (e.g. `datos` is JSON null for the whole object) falls back to the
            // unchanged record.
            return JsonSerializer.Deserialize<T>(objeto, Lectura) ?? actual;
        }
        catch (JsonException ex)
        {
            // The error carries the expected shape so the agent can retry with the right fields.
            throw new ArgumentException($"`datos` no se pudo leer ({ex.Message}). La forma es {Forma(typeof(T))}.");
        }
    }

    /// <summary>Cómo es lo que `datos` espera, escrito — para que el agente no tenga que leerse el código.</summary>
    internal static string Forma(Type t)
        => "{ " + string.Join(", ", t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(p => p.CanWrite && p.DeclaringType != typeof(ResponseModelDTO))
            .Select(p => $"{char.ToLowerInvariant(p.Name[0])}{p.Name[1..]}: {Tipo(p.PropertyType)}")) + " }";

    private static string Tipo(Type t)
    {
        if (Nullable.GetUnderlyingType(t) is { } interior) return Tipo(interior) + "?";
        if (t == typeof(string)) return "texto";
        if (t == typeof(int) || t == typeof(short) || t == typeof(long)) return "entero";
        if (t == typeof(decimal) || t == typeof(double)) return "número";
        if (t == typeof(bool)) return "bool";
        if (t == typeof(DateTime)) return "fecha";
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var elemento = t.GetGenericArguments()[0];
            // Elements from the DTO namespace are expanded into their fields; any other element
            // type is named by its own type.
            return "lista<" + (elemento.Namespace == typeof(TiendanubeCuponDTO).Namespace ? Forma(elemento) : Tipo(elemento)) + ">";
        }

        if (t.IsEnum) return string.Join("|", Enum.GetNames(t));
        return t.Name;
    }

    /// <summary>Sello corto de las etiquetas: lo que se confirma tiene que ser lo mismo que se mostró.</summary>
    internal static string Huella(IEnumerable<string> etiquetas)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', etiquetas)))).Substring(0, 12).ToLowerInvariant();

    /// <summary>Cómo lo nombramos en lugar de "pedido 4821": con cliente, total y estado, que es lo que un operador entiende.</summary>
    internal static string Pedido(TiendanubePedidoFichaDTO f)
        => $"#{f.Pedido.Numero} de {f.Pedido.Cliente} por {f.Pedido.Total.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-AR"))} ({f.Pedido.Estado}, {f.Pedido.Pago}"
            + (f.Pedido.Erp.Factura is { } fac
                ? $", facturado con {fac}"
                : f.Pedido.Erp.Nrocom is { } com
                    ? $", en el ERP como {f.Pedido.Erp.Comprobante} {com}"
                    : "")
            + ")";

    /// <summary>
    /// Cuando is compared against Vigencia, and Huella must match the shown labels before
    /// Operaciones are applied.
    /// </summary>
    internal sealed record Previa(string TurnId, DateTime Cuando, string Huella, List<Operacion> Operaciones);

    internal sealed record Operacion(string Hacer, string Etiqueta, Func<CancellationToken, Task<string>> Aplicar);
}
