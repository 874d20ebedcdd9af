using System.Text.Json;

namespace RalbeTia.Sdk.Tools;

/// <summary>Lectura tolerante de argumentos de tool del agente.</summary>
/// <remarks>
/// Todas las tools reciben un JSON libre del proveedor del modelo. Aquí se concentra la lógica de
/// extraer campos típicos (strings, ints, bools) con validación mínima, para evitar romper cada tool.
/// </remarks>
public static class ToolArguments
{
    /// <summary>Devuelve el string del argumento <paramref name="name"/>, o nulo si no existe / no es string.</summary>
    public static string? GetString(this JsonElement arguments, string name)
    {
        // Numbers and booleans come back as their text, so a tool that expects a string still
        // accepts 5 or true.
        return TryGet(arguments, name, out var element)
            ? element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null,
            }
            : null;
    }

    /// <summary>Devuelve el entero del argumento, o nulo si no existe o no es un número válido.</summary>
    public static int? GetInt(JsonElement arguments, string name)
    {
        if (!TryGet(arguments, name, out var element))
        {
            return null;
        }

        // Values outside the Int32 range or with decimals, such as 3.5 or "3.5", give null instead
        // of being rounded.
        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(element.GetString(), out var n) => n,
            _ => null,
        };
    }

    /// <summary>Devuelve el decimal del argumento, o nulo si no existe o no es un número válido.
    /// El texto se lee con punto decimal (cultura invariante), como viaja en el JSON.</summary>
    public static decimal? GetDecimal(JsonElement arguments, string name)
    {
        if (!TryGet(arguments, name, out var element))
        {
            return null;
        }

        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetDecimal(out var d) => d,
            JsonValueKind.String when decimal.TryParse(element.GetString(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
            _ => null,
        };
    }

    /// <summary>Devuelve el booleano del argumento, o nulo si no existe o no es un bool.</summary>
    public static bool? GetBool(JsonElement arguments, string name)
    {
        if (!TryGet(arguments, name, out var element))
        {
            return null;
        }

        // bool.TryParse ignores case, so "True" and "false" are accepted when they arrive as
        // strings.
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(element.GetString(), out var b) => b,
            _ => null,
        };
    }

    /// <summary>Resúmen estructurado para escribir en el evento de traza, sin exponer secretos.</summary>
    public static string Summarize(JsonElement arguments, int maxChars = 300)
    {
        // Arguments that are not an object, such as an array or a bare value, are left out of the
        // trace entirely.
        if (arguments.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        // Los valores sensibles se redactan antes de recortar.
        var raw = ArgumentosSensibles.Redactar(arguments.GetRawText());
        // The cut is applied after redaction, so a secret can never survive because the cut fell
        // in the middle of it. The cut counts UTF-16 chars, and the ellipsis adds one more beyond
        // maxChars.
        return raw.Length > maxChars ? raw[..maxChars] + "…" : raw;
    }

    private static bool TryGet(JsonElement arguments, string name, out JsonElement value)
    {
        value = default;
        if (arguments.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // A property that is present but JSON null is treated as absent, so every Get method
        // returns null for it.
        return arguments.TryGetProperty(name, out value) && value.ValueKind != JsonValueKind.Null;
    }
}
