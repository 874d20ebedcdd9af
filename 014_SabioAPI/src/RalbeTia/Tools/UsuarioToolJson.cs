using System.Text;
using System.Text.Json;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Piezas que comparten las herramientas de usuarios: lectura de los argumentos
/// JSON, armado de textos para el agente y publicación del borrador.
/// </summary>
internal static class UsuarioToolJson
{
    /// <summary>
    /// Agrega una pantalla a la lista: nombre, código y carpeta; en las acciones,
    /// además, de qué pantalla son.
    /// </summary>
    public static void AgregarPantalla(StringBuilder sb, UsuarioPantallaFilaDTO p)
    {
        sb.Append("- ").Append(p.Label);
        if (!string.IsNullOrWhiteSpace(p.Codigo))
        {
            sb.Append(" [").Append(p.Codigo).Append(']');
        }
        if (!string.IsNullOrWhiteSpace(p.Carpeta))
        {
            sb.Append(" (").Append(p.Carpeta).Append(')');
        }
        if (EsAccion(p))
        {
            sb.Append(" — ").Append(p.Como);
        }
        sb.Append('\n');
    }

    /// <summary>
    /// Aviso cuando la búsqueda trae acciones de una pantalla: sugiere pedir la
    /// pantalla sola por su código, que no trae sus acciones.
    /// </summary>
    public static string? AvisoAccionesArrastradas(IReadOnlyList<UsuarioPantallaFilaDTO> pantallas)
    {
        var acciones = pantallas.Where(EsAccion).ToList();
        if (acciones.Count == 0)
        {
            return null;
        }
        var sb = new StringBuilder();
        // Agrupadas por la pantalla de la que se trajeron, así el aviso nombra a cuál corresponden.
        foreach (var grupo in acciones.GroupBy(p => p.Como![PrefijoAccion.Length..]))
        {
            // The owning screen is only found if it is in the same result as a plain screen whose
            // label matches the key, ignoring case. If it is not there, the advice below cannot
            // name a code and gives the generic wording.
            var duena = pantallas.FirstOrDefault(p => !EsAccion(p) && p.Label.Equals(grupo.Key, StringComparison.OrdinalIgnoreCase));
            // At most four action labels are listed per screen, with "…" when there are more. Six
            // actions show four names and "…", while the count still says 6.
            sb.Append("Con ").Append(grupo.Key).Append(" entraron ").Append(grupo.Count())
                .Append(" acciones (").Append(string.Join(", ", grupo.Take(4).Select(x => x.Label))).Append(
                    grupo.Count() > 4 ? "…" : "").Append("). ");
            sb.Append(duena is not null
                ? $"Si pidió sólo verla o consultarla, repetí con pistas=[\"{duena.Codigo}\"]: el código da esa pantalla sola, sin las acciones.\n"
                : "Si pidió sólo verla o consultarla, pedí la pantalla por su código: el código da esa pantalla sola.\n");
        }
        return sb.ToString();
    }

    /// <summary>Una fila es acción cuando su «Como» empieza con el prefijo de acción.</summary>
    private static bool EsAccion(UsuarioPantallaFilaDTO p) => p.Como?.StartsWith(PrefijoAccion, StringComparison.Ordinal) == true;

    private const string PrefijoAccion = "acción de ";

    /// <summary>La sesión de escritura del turno: sesión, turno y usuario.</summary>
    public static UsuarioWriteSesion Sesion(ToolExecutionContext context) =>
        new UsuarioWriteSesion(context.Emitter.SessionId, context.Emitter.TurnId, context.Principal.Usuario);

    /// <summary>
    /// Rechaza la administración de usuarios cuando el turno consulta otra
    /// empresa, salvo que la escritura cruzada esté activa.
    /// </summary>
    public static ToolResult? SiMiraOtraEmpresa(ToolExecutionContext context) =>
        context.Principal.ConsultaOtraEmpresa && !EscrituraCruzada.Activa(context)
            ? ToolResult.Error(
                "Este turno está consultando otra empresa. Volvé a la empresa de la sesión para administrar usuarios.")
            : null;

    /// <summary>
    /// Publica el borrador de la sesión (o toma el último del usuario) y avisa
    /// que la previa está lista para mostrarse en la tarjeta.
    /// </summary>
    public static async Task EmitirDraftAsync(
        IUsuariosIAService usuarios, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The session's own draft is tried first. Only when publishing returns null does it fall
        // back to the user's latest draft for the company alias.
        var draft = usuarios.PublicarDraft(Sesion(context), context.Principal.AliasDatos, context.Principal.Alias)
                    ?? usuarios.UltimoDraft(context.Principal.Alias, context.Principal.Usuario);
        // With no draft at all nothing is emitted, so the card is not told about an empty preview.
        if (draft is null)
        {
            return;
        }
        // The event carries the draft id, its revision and how many changes it holds. A single
        // change is described by its own title, and several by their count, for example "3
        // cambios".
        await context.Emitter.EmitFactAsync(AgentEventType.UserPreviaReady, new Dictionary<string, object?>
        {
            ["tipo"] = "usuarios",
            ["propuesta"] = draft.Id,
            ["renglones"] = draft.Revision,
            ["cantidad"] = draft.Items.Count,
            ["cuentaDescripcion"] = draft.Items.Count == 1 ? draft.Items[0].Titulo : $"{draft.Items.Count} cambios"
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Antepone el estado real del borrador a la respuesta de la llamada; si el
    /// cuerpo ya traía el borrador completo, lo reemplaza por una referencia.
    /// </summary>
    public static string ConEstadoDelBorrador(IUsuariosIAService usuarios, ToolExecutionContext context, string cuerpo)
    {
        var sesion = Sesion(context);
        var aliasDatos = context.Principal.AliasDatos;
        // This is the preview text as it would appear inside a tool body, rendered with 0, unlike
        // the 160 used in the header. It is only used to detect and remove a second copy from the
        // body.
        var antes = usuarios.TextoPrevia(sesion, aliasDatos, 0);
        // The match is ordinal and exact, so a body whose preview was rendered any other way is
        // kept unchanged.
        var resto = cuerpo.Contains(antes, StringComparison.Ordinal)
            ? cuerpo.Replace(antes, "(el borrador está arriba)", StringComparison.Ordinal)
            : cuerpo;
        // The real draft state always goes first, so the agent reads it before the call's own
        // output. The trailing whitespace of the body is trimmed.
        return "--- ESTADO REAL DEL BORRADOR (esto es lo que ve el humano en la tarjeta) ---\n" +
               usuarios.TextoPrevia(sesion, aliasDatos, 160) +
               "\nSi tu resumen no coincide con esto, vale esto. No cierres con un número distinto."
               + "\n\n--- ESTA LLAMADA ---\n" + resto.TrimEnd();
    }

    /// <summary>Respuesta de rechazo seguida del estado real del borrador.</summary>
    public static string RechazoConEstado(IUsuariosIAService usuarios, ToolExecutionContext context, string motivo) =>
        "NO SE GRABÓ: " + motivo.Trim() + "\n\n" +
        "--- ESTADO REAL DEL BORRADOR (esto es lo que ve el humano en la tarjeta) ---\n" +
        usuarios.TextoPrevia(Sesion(context), context.Principal.AliasDatos, 160) +
        "\nSi tu resumen no coincide con esto, vale esto. No cierres con un número distinto.";

    /// <summary>Alias de un argumento, en el primero que trae algo.</summary>
    public static string Pista(JsonElement arguments, params string[] names)
    {
        // Names are tried in the given order and the first one with non-blank text wins. If none
        // has text, the result is an empty string, never null.
        foreach (var name in names)
        {
            var valor = Texto(arguments, name);
            if (valor.Length > 0)
            {
                return valor;
            }
        }
        return "";
    }

    public static string Texto(JsonElement arguments, string name)
    {
        // An absent, undefined or null property counts as missing and yields an empty string.
        if (!arguments.TryGetProperty(name, out var value) ||
            value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return "";
        }
        // Non-string values come back as their raw JSON text. For example 42 gives "42" and true
        // gives "true".
        return value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? ""
            : value.ToString().Trim();
    }

    /// <summary>
    /// Un short; si falta, está fuera de rango o no se lee como número, es null.
    /// </summary>
    public static short? Entero16(JsonElement arguments, string name)
    {
        if (!arguments.TryGetProperty(name, out var value) ||
            value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }
        // Only integral numbers that fit in a short are accepted. 3.5 and 40000 both give null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) &&
            number >= short.MinValue && number <= short.MaxValue)
        {
            return (short)number;
        }
        // Numeric strings such as "12" are also accepted, parsed as a short.
        return value.ValueKind == JsonValueKind.String && short.TryParse(value.GetString(), out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Returns the fallback when the value is missing, null or not a boolean.
    /// </summary>
    public static bool Flag(JsonElement arguments, string name, bool defecto = false)
    {
        if (!arguments.TryGetProperty(name, out var value) ||
            value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return defecto;
        }
        // Strings go through bool.TryParse, which ignores case, so "True" and "false" are read.
        // Numbers such as 1 give the fallback.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            _ => defecto
        };
    }

    /// <summary>Una lista de textos, se mande `["a"]` o `"a"` solo.</summary>
    public static List<string> Textos(JsonElement arguments, string name)
    {
        if (!arguments.TryGetProperty(name, out var value) ||
            value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return [];
        }
        if (value.ValueKind == JsonValueKind.String)
        {
            var raw = value.GetString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return [];
            }
            var trimmed = raw.Trim();
            // A string that looks like a JSON array is parsed as one, so "[\"a\",\"b\"]" gives two
            // items.
            if (trimmed.StartsWith('['))
            {
                try
                {
                    value = JsonSerializer.Deserialize<JsonElement>(trimmed);
                }
                catch
                {
                    // If that text is not valid JSON, the whole trimmed string is kept as a single
                    // item.
                    return [trimmed];
                }
            }
            else
            {
                return [trimmed];
            }
        }
        if (value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var list = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            // Non-string items keep their raw JSON text. Blank items are dropped, so the list may
            // be shorter than the array.
            var text = item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                list.Add(text.Trim());
            }
        }
        return list;
    }

    /// <summary>Una lista de números, se mande [6095, 6097] o "6095" solo.</summary>
    public static List<short> Numeros(JsonElement arguments, string name)
    {
        if (!arguments.TryGetProperty(name, out var value) ||
            value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return [];
        }
        if (value.ValueKind == JsonValueKind.String)
        {
            var texto = value.GetString();
            if (string.IsNullOrWhiteSpace(texto))
            {
                return [];
            }
            // The string is parsed as JSON first, so "6095" becomes a number and "[6095,6097]"
            // becomes an array. Both are then handled below.
            try
            {
                value = JsonSerializer.Deserialize<JsonElement>(texto);
            }
            catch
            {
                // Text that is not JSON falls back to a plain short parse. If that also fails, the
                // result is an empty list.
                return short.TryParse(texto, out var suelto) ? [suelto] : [];
            }
        }
        // A single number that fits in a short becomes a one-item list. Out-of-range or fractional
        // numbers continue to the array check and return an empty list.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var unico) &&
            unico >= short.MinValue && unico <= short.MaxValue)
        {
            return [(short)unico];
        }
        if (value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var lista = new List<short>();
        foreach (var item in value.EnumerateArray())
        {
            // Items that are neither a short-sized integer nor a numeric string are skipped
            // without error, so [6095, "x", 70000] gives only [6095].
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var numero) &&
                numero >= short.MinValue && numero <= short.MaxValue)
            {
                lista.Add((short)numero);
            }
            else if (item.ValueKind == JsonValueKind.String && short.TryParse(item.GetString(), out var suelto))
            {
                lista.Add(suelto);
            }
        }
        return lista;
    }
}
