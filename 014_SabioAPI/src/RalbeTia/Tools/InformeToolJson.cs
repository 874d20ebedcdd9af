/*
 * Builds JSON Schema fragments for the entries (filters), filter values and outputs (columns) of
 * report tools, and reads those same arguments back into export DTOs. The three Esquema methods
 * only describe the expected shape. Each Leer method accepts its argument either as JSON or as a
 * string holding serialized JSON. On absent, null, blank, unparsable or wrongly kinded input it
 * returns an empty result instead of throwing. Texto, Entero and Bool are the shared lenient field
 * readers: they return null when a property is missing, and callers supply defaults with ??.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using QuataTia.DTOs.Exportaciones;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Esquema y lectura de los argumentos de las tools de informes.
/// </summary>
internal static class InformeToolJson
{
    /// <summary>
    /// Only key and tipo are required. Tipo is declared as an integer enum, but LeerEntradas reads
    /// it through Texto, so a JSON 50 is stored as the string "50".
    /// </summary>
    public static JsonObject EsquemaEntradas(string description) => new()
    {
        ["type"] = "array",
        ["description"] = description,
        ["items"] = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["key"] = new JsonObject { ["type"] = "string", ["description"] = "La @KEY del SQL, sin @." },
                ["tipo"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["enum"] = new JsonArray(10, 20, 40, 50, 60, 80, 90),
                    ["description"] = "10 texto, 20 numérico, 40 fecha, 50 buscador, 60 checkbox, 80 años, 90 meses."
                },
                ["nombre"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Lo que lee el usuario en el filtro."
                },
                ["opcion"] = new JsonObject { ["type"] = "boolean", ["description"] = "true = opcional." },
                ["valdef"] = new JsonObject { ["type"] = "string", ["description"] = "Valor por defecto." },
                ["tablafo"] = new JsonObject { ["type"] = "string", ["description"] = "Tabla del buscador (tipo 50)." },
                ["campfo"] = new JsonObject { ["type"] = "string", ["description"] = "Campo que devuelve el buscador (tipo 50)." },
                ["plantilla"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Selector listo en vez de pedir un número: cliente, proveedor, "
                        + "cuenta, vendedor, usuario, articulo, rubro, subrubro, marca, deposito, sucursal, "
                        + "zona, comprobante, estado, banco, caja, moneda… Pone tipo, tabla y campo. "
                        + "Usalo siempre que el filtro sea de un maestro."
                },
                ["varios"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Deja elegir varios valores. El SQL tiene que decir IN (@KEY), "
                        + "y si es opcional `@KEY = 0 OR col IN (@KEY)`."
                },
                ["depende_de"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "La @KEY del filtro del que depende: subrubro de rubro, localidad de provincia."
                },
                ["defecto_dinamico"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "hoy, ayer, inicio-mes, fin-mes, inicio-mes-anterior, "
                        + "fin-mes-anterior, inicio-anio, mes-actual, anio-actual, usuario, vendedor o deposito."
                }
            },
            ["required"] = new JsonArray("key", "tipo")
        }
    };

    /// <summary>
    /// Each property may be a string, number or boolean, which matches the kinds LeerFiltros
    /// converts to typed values.
    /// </summary>
    public static JsonObject EsquemaFiltros(string description) => new()
    {
        ["type"] = "object",
        ["description"] = description,
        ["additionalProperties"] = new JsonObject { ["type"] = new JsonArray("string", "number", "boolean") }
    };

    /// <summary>
    /// Only campo is required. LeerSalidas also reads tipo, orden and desde, which this schema does
    /// not declare, so they arrive only if the caller sends them anyway.
    /// </summary>
    public static JsonObject EsquemaSalidas(string description) => new()
    {
        ["type"] = "array",
        ["description"] = description,
        ["items"] = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["campo"] = new JsonObject { ["type"] = "string", ["description"] = "Alias de la columna en el SELECT." },
                ["nombre"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Encabezado. Omitilo: el encabezado es el alias (uno largo dispara el aviso)."
                },
                ["hasta"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "% de ancho. Omitilo: el servicio reparte y las visibles suman 100."
                },
                ["format"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "oculto, total, dd/MM/yyyy, C2; combinables con | (\"C2|total\")."
                },
                ["forma"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("texto", "numero", "moneda", "porcentaje", "fecha",
                        "pastilla", "etiqueta", "semaforo", "barra", "link"),
                    ["description"] = "Cómo se ve en la grilla de la web: pastilla de comprobante, etiqueta, "
                        + "semáforo, moneda con barra, link a la ficha."
                },
                ["control"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Si se edita en la grilla, con qué: el código de una plantilla "
                        + "(combo de rubros, de vendedores…) o texto, numero, monto, fecha, si-no. "
                        + "La columna tiene que traer el número, no el nombre."
                },
                ["columna_tabla"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "En una grilla que graba: la columna de la tabla, si no se llama igual."
                },
                ["requerida"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "En una grilla que graba: no se puede dejar vacía."
                }
            },
            ["required"] = new JsonArray("campo")
        }
    };

    public static List<EntradaExportacionDTO> LeerEntradas(JsonElement arguments, string name)
    {
        // A missing property and an explicit null both give an empty list, so callers cannot tell
        // absence apart from malformed input.
        if (!arguments.TryGetProperty(name, out JsonElement el)
            || el.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return new List<EntradaExportacionDTO>();
        }

        // A string value is treated as serialized JSON and parsed once more; for example
        // "[{\"key\":\"DESDE\"}]" becomes an array. Any parse error is swallowed and gives an
        // empty list.
        if (el.ValueKind == JsonValueKind.String)
        {
            string json = el.GetString();
            if (string.IsNullOrWhiteSpace(json)) return new List<EntradaExportacionDTO>();
            try { el = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(json); }
            catch { return new List<EntradaExportacionDTO>(); }
        }

        // Only one level of unwrapping happens. A string that decodes to another string ends up
        // here and yields an empty list.
        if (el.ValueKind != JsonValueKind.Array) return new List<EntradaExportacionDTO>();

        List<EntradaExportacionDTO> salida = new List<EntradaExportacionDTO>();
        foreach (JsonElement item in el.EnumerateArray())
        {
            // Non-object items are skipped silently, so the result can be shorter than the
            // incoming array.
            if (item.ValueKind != JsonValueKind.Object) continue;

            // Example: {"key":"DESDE","tipo":40} gives Key "DESDE", Tipo "40" and Nombre "DESDE",
            // because a missing nombre falls back to the key.
            EntradaExportacionDTO entrada = new EntradaExportacionDTO
            {
                Key = Texto(item, "key") ?? string.Empty,
                // Un "tipo" ausente queda en texto (10): es la forma más libre,
                // acepta cualquier valor a mano.
                Tipo = Texto(item, "tipo") ?? "10",
                Nombre = Texto(item, "nombre") ?? Texto(item, "key") ?? string.Empty,
                Opcion = Bool(item, "opcion"),
                Valdef = Texto(item, "valdef"),
                Tablafo = Texto(item, "tablafo"),
                Campfo = Texto(item, "campfo")
            };

            // "plantilla" pone los tres campos a la vez: tipo, tabla y campo son los del
            // maestro, no los que el generador imagina.
            var plantilla = PlantillasDeFiltro.Buscar(Texto(item, "plantilla"));
            // Trims whitespace and every leading @, so "@RUBRO", " RUBRO" and "@@RUBRO" all become
            // "RUBRO".
            string dependeDe = Texto(item, "depende_de")?.Trim().TrimStart('@');
            // Only JSON true, or a string that bool.TryParse accepts as true, turns this on. A
            // missing or unreadable value counts as false.
            bool varios = Bool(item, "varios") == true;
            string defectoDinamico = Texto(item, "defecto_dinamico");

            // The template overwrites any tipo, tablafo or campfo the item sent explicitly. Tipo
            // keeps the template number in string form.
            if (plantilla != null)
            {
                entrada.Tipo = plantilla.Tipo.ToString();
                entrada.Tablafo = plantilla.Tabla;
                entrada.Campfo = plantilla.Campo;
            }

            // Web stays null unless at least one web-only feature is present, so plain entries
            // carry no web configuration. CampoPadre is filled only when there is both a
            // dependency and a template.
            if (plantilla != null || varios || !string.IsNullOrWhiteSpace(dependeDe) || !string.IsNullOrWhiteSpace(defectoDinamico))
            {
                entrada.Web = new EntradaConfigWebDTO
                {
                    Plantilla = plantilla?.Codigo,
                    Modo = varios ? "varios" : null,
                    DependeDe = string.IsNullOrWhiteSpace(dependeDe) ? null : dependeDe,
                    CampoPadre = string.IsNullOrWhiteSpace(dependeDe) ? null : plantilla?.CampoPadre,
                    DefectoDinamico = string.IsNullOrWhiteSpace(defectoDinamico) ? null : defectoDinamico.Trim()
                };
            }
        
            salida.Add(entrada);
        }

        return salida;
    }

    // Lo que distingue una grilla VISOR de una EDITABLE.
    private static SalidaConfigWebDTO LeerWebDeSalida(JsonElement item)
    {
        string forma = Texto(item, "forma");
        string control = Texto(item, "control");
        string columnaTabla = Texto(item, "columna_tabla");
        bool requerida = Bool(item, "requerida") == true;

        // Returns null when none of the four keys carries content, so a plain column gets no web
        // configuration.
        if (string.IsNullOrWhiteSpace(forma) && string.IsNullOrWhiteSpace(control)
            && string.IsNullOrWhiteSpace(columnaTabla) && !requerida)
        {
            return null;
        }

        // Editable is true exactly when control is non-blank. requerida alone still produces a
        // non-editable configuration. ColumnaTabla is trimmed and upper-cased invariantly, so "
        // precio " becomes "PRECIO".
        return new SalidaConfigWebDTO
        {
            Forma = string.IsNullOrWhiteSpace(forma) ? null : forma.Trim(),
            Editable = !string.IsNullOrWhiteSpace(control),
            Control = string.IsNullOrWhiteSpace(control) ? null : control.Trim(),
            ColumnaTabla = string.IsNullOrWhiteSpace(columnaTabla) ? null : columnaTabla.Trim().ToUpperInvariant(),
            Requerida = requerida
        };
    }

    public static Dictionary<string, object> LeerFiltros(JsonElement arguments, string name)
    {
        // Keys are compared case-insensitively, so "Desde" and "DESDE" land in the same slot. The
        // later property wins because the indexer overwrites.
        Dictionary<string, object> salida = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        if (!arguments.TryGetProperty(name, out JsonElement el)
            || el.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return salida;
        }

        if (el.ValueKind == JsonValueKind.String)
        {
            string json = el.GetString();
            if (string.IsNullOrWhiteSpace(json)) return salida;
            try { el = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(json); }
            catch { return salida; }
        }

        if (el.ValueKind != JsonValueKind.Object) return salida;

        foreach (JsonProperty prop in el.EnumerateObject())
        {
            // Numbers become long when they fit Int64, otherwise double: 5 gives 5L and 2.5 gives
            // 2.5. Objects and arrays are kept as their raw JSON text.
            salida[prop.Name] = prop.Value.ValueKind switch
            {
                JsonValueKind.Null => null,
                JsonValueKind.String => prop.Value.GetString(),
                JsonValueKind.Number => prop.Value.TryGetInt64(out long l) ? l : prop.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => prop.Value.ToString()
            };
        }

        return salida;
    }

    /// <summary>
    /// Returns null only when the property is absent. A JSON null gives an empty string through
    /// JsonElement.ToString, so a ?? fallback after it is not used. Numbers, objects and arrays
    /// give their JSON text.
    /// </summary>
    private static string Texto(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
    }

    /// <summary>
    /// Uses the same unwrapping and fallback rules as LeerEntradas, producing one column per object
    /// item.
    /// </summary>
    public static List<SalidaExportacionDTO> LeerSalidas(JsonElement arguments, string name)
    {
        if (!arguments.TryGetProperty(name, out JsonElement el)
            || el.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return new List<SalidaExportacionDTO>();
        }

        if (el.ValueKind == JsonValueKind.String)
        {
            string json = el.GetString();
            if (string.IsNullOrWhiteSpace(json)) return new List<SalidaExportacionDTO>();
            try { el = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(json); }
            catch { return new List<SalidaExportacionDTO>(); }
        }

        if (el.ValueKind != JsonValueKind.Array) return new List<SalidaExportacionDTO>();

        List<SalidaExportacionDTO> salida = new List<SalidaExportacionDTO>();
        // posicion counts only object items and is incremented before use. So [{…}, 5, {…}] gives
        // default Orden values 1 and 2.
        int posicion = 0;
        foreach (JsonElement item in el.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            posicion++;

            // Desde defaults to 0. Hasta stays null when it is absent or not a valid integer. The
            // web part comes from LeerWebDeSalida.
            salida.Add(new SalidaExportacionDTO
            {
                Campo = Texto(item, "campo") ?? string.Empty,
                Nombre = Texto(item, "nombre") ?? Texto(item, "campo") ?? string.Empty,
                Tipo = Texto(item, "tipo") ?? string.Empty,
                // Sin "orden", la columna toma su posición en la lista, empezando en 1.
                Orden = Entero(item, "orden") ?? posicion,
                Desde = Entero(item, "desde") ?? 0,
                Hasta = Entero(item, "hasta"),
                Format = Texto(item, "format"),
                Web = LeerWebDeSalida(item)
            });
        }

        return salida;
    }

    /// <summary>
    /// A number must be integral and fit Int32, so 2.5 and 3000000000 give null. A string is parsed
    /// with int.TryParse in the current culture, so "12" gives 12 and "12.0" gives null. Any other
    /// kind also gives null.
    /// </summary>
    private static int? Entero(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out int n2)) return n2;
        return null;
    }

    /// <summary>
    /// Accepts JSON true or false, or a string bool.TryParse understands, such as "true" or
    /// "False". Numbers like 1, other strings and null give null, which callers treat as not set.
    /// </summary>
    private static bool? Bool(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement v)) return null;

        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(v.GetString(), out bool b) ? b : null,
            _ => null
        };
    }
}
