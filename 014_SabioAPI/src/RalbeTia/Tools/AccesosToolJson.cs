/*
 * Reads tool-call arguments without throwing and builds string schema properties; a missing, null
 * or wrongly typed argument yields a fallback value instead of an error.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools;

/// Utilidades comunes a las cuatro tools de lectura del módulo de Accesos.
internal static class AccesosToolJson
{
    public static string Texto(JsonElement args, string nombre) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(nombre, out JsonElement e)
            && e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "").Trim() : "";

    /// <summary>
    /// A number outside Int32, such as 3000000000, or a non-integer like 7.5 fails TryGetInt32 and
    /// returns defecto.
    /// </summary>
    public static int Entero(JsonElement args, string nombre, int defecto) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(nombre, out JsonElement e)
            && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int v) ? v : defecto;

    public static JsonObject Prop(string descripcion) =>
        new() { ["type"] = "string", ["description"] = descripcion };
}
