using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Services.Tableros;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Edición de UN tablero a medida, en dos maneras: «definicion», la página entera ya decidida (se
/// usa cuando se crea el tablero o se rehace la mayor parte), y «operaciones», que CAMBIAN el
/// tablero desde donde está (crear o cambiar una página o un visual; repintar un visual en
/// sitio; mover o quitar; la vista de teléfono) y dejan lo demás como estaba.
/// No persiste ni genera nada (no hay IA): parte del tablero que hay y devuelve el tablero
/// resultante o un motivo de rechazo.
/// </summary>
internal static class TableroEdicion {

    /// <summary>No se tocan: cómo se llama, y quién y cuándo lo ha guardado por última vez.</summary>
    private static readonly string[] Protegidas =
        ["codigo", "version", "modificado", "modificadoPor", "publicado", "publicadoPor", "origenDashboard"];

    /// <summary>Las listas que se mezclan por un identificador en vez de sustituirse enteras.</summary>
    private static readonly Dictionary<string, string> ClaveDeLista = new(StringComparer.OrdinalIgnoreCase) {
        ["paginas"]    = "id",
        ["visuales"]   = "id",
        ["campos"]     = "nombre",
        ["medidas"]    = "id",
        ["escritorio"] = "visual",
    };

    internal static (TableroDefinicionDTO? Tablero, string? Error) Aplicar(TableroDefinicionDTO actual,
        JsonElement? definicion, JsonElement? operaciones) {
        // Con las mismas opciones con las que se guarda.
        JsonObject raiz = JsonSerializer.SerializeToNode(actual, TableroAlmacen.Json)!.AsObject();

        // 1. La definición entera: se sustituye, salvo las partes que siguen siendo del tablero.
        if (definicion is { ValueKind: JsonValueKind.Object } uno) {
            // The parse works on a fresh copy; the caller's JsonElement is not altered.
            JsonObject nueva = JsonNode.Parse(uno.GetRawText())!.AsObject();
            foreach (string p in Protegidas) nueva.Remove(p);               // no las cambia
            // Protected fields are taken from the current dashboard, and ones it lacks stay absent
            // rather than coming from the new definition.
            foreach (string p in Protegidas.Where(p => raiz[p] != null))    // se quedan como estaban
                nueva[p] = raiz[p]!.DeepClone();
            raiz = nueva;
        }

        // 2. Las operaciones, en orden, sobre lo que ya hay.
        if (operaciones is { ValueKind: JsonValueKind.Array } muchas) {
            // The counter is one-based so messages name operations as a person counts them. The
            // first failure stops the loop, and because nothing has been returned yet, no partial
            // result is ever exposed.
            int n = 0;
            foreach (JsonElement un in muchas.EnumerateArray()) {
                n++;
                if (un.ValueKind != JsonValueKind.Object)
                    return (null, $"La operación {n} no es un objeto.");
                string? falla = Operar(raiz, JsonNode.Parse(un.GetRawText())!.AsObject());
                if (falla != null)
                    return (null, $"Operación {n}: {falla} No se grabó nada.");
            }
        }

        // 3. Vuelve a pasar por el modelo: lo que no encaja se rechaza (y se dice qué y dónde).
        try {
            // Deserializing again checks the merged JSON against the model, so bad shapes from
            // either mode are rejected here rather than saved.
            var resultado = raiz.Deserialize<TableroDefinicionDTO>(TableroAlmacen.Json);
            return resultado != null ? (resultado, null) : (null, "La definición quedó vacía.");
        }
        catch (JsonException ex) {
            // Only the first sentence of the exception message is kept, which keeps the reason
            // short.
            return (null, $"El JSON no encaja con la definición del tablero ({ex.Path}: {ex.Message.Split('.')[0]}). "
                        + "Los nombres van en camelCase y las listas son listas; ver Agente/TablerosJson.md. No se grabó nada.");
        }
    }

    /// <summary>Una operación sobre el tablero. Devuelve el motivo de no llevarla a cabo, o null si sí.</summary>
    private static string? Operar(JsonObject raiz, JsonObject op) {
        string? operacion = Texto(op, "op")?.ToLowerInvariant();
        JsonObject? valor = op["valor"] as JsonObject;
        // The list is written back so that operations always work on an attached array, even when
        // the dashboard had no pages.
        JsonArray paginas = raiz["paginas"] as JsonArray ?? new JsonArray();
        raiz["paginas"] = paginas;
        string? pedida = Texto(op, "pagina");   // la página por id o por nombre; null = la única

        switch (operacion) {
            case "tablero":
                if (valor == null) return "«tablero» necesita «valor» con las propiedades a cambiar.";
                // Protected fields are removed from the patch, so this operation can never
                // overwrite them, not even with null.
                foreach (string p in Protegidas) valor.Remove(p);
                Fusionar(raiz, valor);
                return null;

            case "pagina": {
                if (valor == null) return "«pagina» necesita «valor» (nombre, consulta, campos, medidas…).";
                // An explicit "pagina" wins over the value's id or name. When nothing names a page
                // and there is exactly one, Pagina returns it, so the value updates that page
                // instead of creating a new one.
                JsonObject? existente = Pagina(paginas, pedida ?? Texto(valor, "id") ?? Texto(valor, "nombre"));
                if (existente == null) {
                    string? nombre = Texto(valor, "nombre") ?? pedida;
                    if (string.IsNullOrWhiteSpace(nombre)) return "Para crear una página hace falta su «nombre».";
                    existente = new JsonObject {
                        ["id"] = Texto(valor, "id") ?? IdLibre(paginas, Slug(nombre!), "pagina"),
                        ["nombre"] = nombre,
                    };
                    paginas.Add(existente);
                }
                // The id is dropped after lookup so an existing page keeps its id; a new page
                // already received it above.
                valor.Remove("id");
                Fusionar(existente, valor);
                return null;
            }

            case "visual": {
                if (valor == null) return "«visual» necesita «valor» con el visual (tipo, título, eje, valores…).";
                JsonObject? pag = Pagina(paginas, pedida);
                if (pag == null) return NoHayPagina(paginas, pedida);
                JsonArray visuales = Lista(pag, "visuales");
                string? id = Texto(valor, "id");
                // Without an id the visual is always created, even if an equal one exists; ids are
                // searched only on this page, while new ids avoid every page's visuals.
                JsonObject? visual = id is null ? null : PorClave(visuales, "id", id);
                if (visual == null) {                                 // no hay: se crea, y ahí sí hace falta «tipo»
                    string? tipo = Texto(valor, "tipo");
                    if (string.IsNullOrWhiteSpace(tipo)) return "Un visual nuevo necesita «tipo» (kpi, lineas, columnas, ranking, tabla, segmentador…).";
                    // A generated id is unique across all pages, for example two kpi visuals
                    // become "kpi" and "kpi2".
                    visual = new JsonObject { ["id"] = id ?? IdLibre(TodosLosVisuales(paginas), Slug(tipo!), "visual") };
                    visuales.Add(visual);
                }
                valor.Remove("id");                                   // el id no se repinta
                Fusionar(visual, valor);

                // «lugar»: dónde cae en la rejilla del escritorio.
                if (op["lugar"] is JsonObject lugar) {
                    JsonArray disposicion = Lista(pag, "escritorio");
                    // The cell is tied to the visual's final id, so a "visual" key given inside
                    // "lugar" is overwritten.
                    lugar["visual"] = Texto(visual, "id");
                    JsonObject? celda = PorClave(disposicion, "visual", Texto(visual, "id")!);
                    if (celda == null) disposicion.Add(lugar.DeepClone());
                    else Fusionar(celda, lugar);
                }
                return null;
            }

            case "quitar": {
                JsonObject? pag = Pagina(paginas, pedida);
                if (pag == null) return NoHayPagina(paginas, pedida);
                if (Texto(op, "visual") is { } quitarVisual)
                    return Quitar(Lista(pag, "visuales"), "id", quitarVisual, "visual");
                if (Texto(op, "campo") is { } quitarCampo)
                    return Quitar(Lista(pag, "campos"), "nombre", quitarCampo, "campo");
                if (Texto(op, "medida") is { } quitarMedida)
                    return Quitar(Lista(pag, "medidas"), "id", quitarMedida, "medida");
                // Removing the page happens only when none of visual, campo or medida is given. A
                // misspelled key such as "visuales" therefore deletes the whole page.
                paginas.Remove(pag);                                  // sin nada suyo: se borra la página
                return null;
            }

            case "mover": {
                JsonObject? pag = Pagina(paginas, pedida);
                if (pag == null) return NoHayPagina(paginas, pedida);
                if (op["celdas"] is not JsonArray celdas)
                    return "«mover» necesita «celdas»: [{visual, x, y, w, h}].";
                JsonArray disposicion = Lista(pag, "escritorio");
                // Entries that are not objects are skipped silently; a cell without "visual"
                // aborts the operation, and earlier cells are already applied to the working copy.
                foreach (JsonObject celda in celdas.OfType<JsonObject>()) {
                    string? visualId = Texto(celda, "visual");
                    if (visualId == null) return "Cada celda necesita «visual».";
                    JsonObject? donde = PorClave(disposicion, "visual", visualId);
                    if (donde == null) disposicion.Add(celda.DeepClone());
                    else Fusionar(donde, celda);
                }
                return null;
            }

            case "telefono": {
                JsonObject? pag = Pagina(paginas, pedida);
                if (pag == null) return NoHayPagina(paginas, pedida);
                if (op["orden"] is not JsonArray orden)
                    return "«telefono» necesita «orden»: los ids de los visuales de arriba abajo (o [] para volver al orden del escritorio).";
                pag["telefono"] = orden.DeepClone();
                // An empty order turns manual mode off and stores the empty list.
                pag["telefonoManual"] = orden.Count > 0;
                return null;
            }

            default:
                return $"«{operacion}» no es una operación: tablero, pagina, visual, quitar, mover o telefono.";
        }
    }

    /// <summary>Mezcla un trozo de JSON dentro de otro: los objetos se mezclan, las listas por su
    /// identificador (o se sustituyen si no lo tienen), el resto se sustituye; null borra el campo.</summary>
    private static void Fusionar(JsonObject destino, JsonObject parche) {
        // ToList copies the pairs first, because later steps deep-clone values and a node cannot
        // be changed in a collection while it is being enumerated.
        foreach ((string nombre, JsonNode? valor) in parche.ToList()) {
            // A JSON null in the patch deletes the field instead of storing null, so a patch
            // cannot set a property to null explicitly.
            if (valor == null) { destino.Remove(nombre); continue; }
            if (valor is JsonObject objeto && destino[nombre] is JsonObject actual) {
                Fusionar(actual, objeto);
                continue;
            }
            // A list merges by key only when its field name is in ClaveDeLista and the destination
            // already holds a list there; otherwise the whole list is replaced. Items without a
            // key are always appended, and an item with "quitar": true removes its match and is
            // never added.
            if (valor is JsonArray lista && destino[nombre] is JsonArray antigua
                && ClaveDeLista.TryGetValue(nombre, out string? clave)) {
                foreach (JsonObject nuevo in lista.OfType<JsonObject>()) {
                    string? id = Texto(nuevo, clave);
                    JsonObject? viejo = id == null ? null : PorClave(antigua, clave, id);
                    // Only a literal JSON true counts; "true" as a string or 1 merges the item
                    // like any other, including its "quitar" field.
                    bool quitar = nuevo["quitar"]?.GetValueKind() == JsonValueKind.True;
                    if (quitar) { if (viejo != null) antigua.Remove(viejo); continue; }
                    if (viejo == null) antigua.Add(nuevo.DeepClone());
                    else Fusionar(viejo, nuevo);
                }
                continue;
            }
            // DeepClone is needed because a JsonNode can belong to only one parent; attaching the
            // patch's own node would throw while it is still inside the patch.
            destino[nombre] = valor.DeepClone();
        }
    }

    private static string? Quitar(JsonArray lista, string clave, string id, string que) {
        JsonObject? viejo = PorClave(lista, clave, id);
        if (viejo == null) return $"No hay un {que} «{id}» en esa página.";
        lista.Remove(viejo);
        return null;
    }

    /// <summary>La página pedida: por id o por nombre, o la única si no se nombra ninguna.</summary>
    private static JsonObject? Pagina(JsonArray paginas, string? idONombre)
        => !string.IsNullOrWhiteSpace(idONombre)
            ? PorClave(paginas, "id", idONombre!) ?? PorClave(paginas, "nombre", idONombre!)
            : paginas.Count == 1 ? paginas[0] as JsonObject : null;

    /// <summary>Que se diga qué hay, en vez de un «segunda-pagina» sin más.</summary>
    private static string NoHayPagina(JsonArray paginas, string? pedida) {
        // Lists every page as "id (nombre)" so the caller can retry with a valid name.
        string hay = string.Join(", ", paginas.OfType<JsonObject>().Select(p => Texto(p, "id") + " (" + Texto(p, "nombre") + ")"));
        return !string.IsNullOrWhiteSpace(pedida)
            ? $"No hay una página «{pedida}». Las que hay: {hay}."
            : $"El tablero tiene varias páginas: decí cuál en «pagina» ({hay}).";
    }

    /// <summary>El elemento de una lista cuyo campo identificador vale lo que se pasa (sin distinguir
    /// mayúsculas ni espacios alrededor, porque el modelo no siempre escribe el id exacto que estaba antes).</summary>
    private static JsonObject? PorClave(JsonArray lista, string clave, string valor)
        => lista.OfType<JsonObject>()
            .FirstOrDefault(o => string.Equals(Texto(o, clave), valor.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>La lista que hay en ese campo; se crea si no estaba.</summary>
    private static JsonArray Lista(JsonObject padre, string nombre) {
        if (padre[nombre] is JsonArray existente) return existente;
        var nueva = new JsonArray();
        padre[nombre] = nueva;
        return nueva;
    }

    /// <summary>Todos los visuales del tablero (como objetos que solo llevan su identificador).</summary>
    private static JsonArray TodosLosVisuales(JsonArray paginas) {
        var lista = new JsonArray();
        foreach (JsonObject p in paginas.OfType<JsonObject>())
            foreach (JsonObject v in (p["visuales"] as JsonArray)?.OfType<JsonObject>() ?? [])
                lista.Add(new JsonObject { ["id"] = Texto(v, "id") });
        return lista;
    }

    private static string? Texto(JsonObject o, string clave)
        => o[clave] is JsonValue v && v.TryGetValue<string>(out string? s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>Un identificador que no esté usado: el pedido, y si no, el pedido con un número detrás.</summary>
    private static string IdLibre(JsonArray lista, string prefijo, string siNoHay) {
        // An empty slug, for example from a name made only of symbols, falls back to siNoHay.
        // Suffixes start at 2, so the sequence is "x", "x2", "x3"…
        string @base = string.IsNullOrEmpty(prefijo) ? siNoHay : prefijo;
        if (PorClave(lista, "id", @base) == null) return @base;
        for (int n = 2; ; n++)
            if (PorClave(lista, "id", @base + n) == null) return @base + n;
    }

    /// <summary>Minúsculas, sin tildes y con guiones, de 24 caracteres como mucho.</summary>
    private static string Slug(string texto) {
        var sb = new StringBuilder();
        // FormD splits accented letters so the marks can be dropped, turning "Página" into
        // "pagina". Runs of other characters collapse into one hyphen.
        foreach (char c in texto.Normalize(NormalizationForm.FormD)) {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            char m = char.ToLowerInvariant(c);
            if (m is (>= 'a' and <= 'z') or (>= '0' and <= '9')) sb.Append(m);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        string s = sb.ToString().Trim('-');
        // Cutting to 24 characters can leave a trailing hyphen, which is trimmed, so the result
        // may be shorter than 24.
        return s.Length <= 24 ? s : s[..24].TrimEnd('-');
    }
}
