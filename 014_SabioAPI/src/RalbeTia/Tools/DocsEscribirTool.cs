/*
 * Creates or updates a help entry from agent tool arguments, applying only the fields that were
 * sent. ExecuteAsync starts from a fresh DocsEntradaDTO or from the entry loaded by id. It
 * overlays each argument that is present, fills in the product when a new entry has none, and
 * hands the result to IDocsService to create or modify. The reply reports the saved state, adds
 * the public URL when the entry is already published, and returns id, estado and nueva as
 * structured data.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Docs;
using QuataTia.DTOs.Docs;
using static SabioAPI.RalbeTia.Tools.DocsSelrovik;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Escribe una entrada de la ayuda: la crea (nace en borrador) o cambia sólo los campos que se mandan.
/// Nunca la publica. <c>cuerpo</c> reemplaza el texto entero.
/// </summary>
public sealed class DocsEscribirTool : IAgentTool
{
    /// <summary>
    /// Tool name the agent calls; the descriptor copies it into Name.
    /// </summary>
    public const string ToolName = "docs_escribir";
    /// <summary>
    /// Docs service used for the initial read (updates only) and for the final create or modify
    /// call.
    /// </summary>
    private readonly IDocsService _docs;

    public DocsEscribirTool(IDocsService docs)
    {
        _docs = docs;
        // Registered as a WriteAction gated by the agent.docs capability. Results are capped at
        // 4,000 characters and calls time out after 30 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Escribe en la ayuda pública. Sin `id` crea una entrada nueva (nace en borrador, no se publica sola); con `id`\r\n" +
                "cambia SÓLO los campos que mandes (el resto queda como está). `cuerpo` reemplaza el texto entero: para cambios\r\n" +
                "puntuales usá docs_editar. El estudio de Docs abierto se actualiza en vivo mientras escribís.\r\n" +
                "El cuerpo va en el formato de la ayuda (cargá la skill `docs`): markdown con bloques :::pasos, :::tip,\r\n" +
                ":::destacado, :::cita, :::columnas, :::tarjetas, :::cifras, :::banda, :::antes-despues, ::video[…],\r\n" +
                "::youtube[…], ```mermaid, ```sabio-html (lienzo libre) y ```sabio-view (datos). Imágenes y videos: primero\r\n" +
                "docs_archivo y después citá la ruta que devuelve (archivos/nombre.png).",
            ParametersSchema = new()
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["id"] = Texto("La entrada a cambiar. Vacío: una nueva."),
                    ["tipo"] = Texto("novedad, guia o pregunta (obligatorio al crear)."),
                    ["clase"] = Texto("Sólo novedades: nueva, mejora, correccion o noticia."),
                    ["titulo"] = Texto("El titular (en una pregunta, la pregunta como la haría un cliente)."),
                    ["resumen"] = Texto("La bajada: una o dos líneas para las listas y el buscador."),
                    ["cuerpo"] = Texto("El texto entero en el formato de la ayuda."),
                    ["producto"] = Texto("erp (ERP Web, la versión web: lo nuevo va acá), escritorio (el sistema de escritorio), buho o tienda. Al crear sin producto: erp (o buho/tienda si es su módulo)."),
                    ["modulos"] = ListaDeTextos("Módulos (el primero manda dónde va en el árbol): general (primeros pasos), portal (moverse por el sistema), ventas, compras, stock, contabilidad, crm, agenda, tableros, selrovik, tiendanube (Integraciones, sólo ERP Web), mercadolibre (Integraciones, sólo ERP Web); buho y tienda son de sus productos."),
                    ["pantallas"] = ListaDeTextos("Códigos de caso de uso de las pantallas que explica (VenCom, NoCon…)."),
                    ["empresas"] = ListaDeTextos("Sólo la ven estas empresas (alias, como demo): ayuda privada, con su sesión iniciada. [\"*\"] = cualquier empresa con su sesión iniciada (no sale en la ayuda pública). Vacía o [] = para todos."),
                    ["destacada"] = new JsonObject { ["type"] = "boolean", ["description"] = "Va arriba de todo (la nota principal de Novedades)." },
                    ["orden"] = new JsonObject { ["type"] = "integer", ["description"] = "Lugar de la guía en su módulo (1 = la que presenta el módulo; después en el orden en que se trabaja). 0 = al final." },
                    ["portada"] = Texto("Imagen de tapa ya subida (archivos/nombre.png). Vacío para sacarla."),
                    ["slug"] = Texto("El final de la dirección pública; si no va, sale del título."),
                    ["origen"] = Texto("De dónde sale (commits, el pedido del usuario…). Interno, no se publica."),
                    ["notas"] = Texto("Para el equipo: lo que no pudiste confirmar, qué captura falta. Interno.")
                }
            },
            Category = ToolCategory.WriteAction,
            RequiredCapability = "agent.docs",
            Grupo = GruposDeTools.Docs,
            Limits = new ToolLimits(MaxResultChars: 4_000, TimeoutSeconds: 30),
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Label shown while the call runs. Without an id it quotes the requested title, or "una
    /// entrada nueva" when titulo is also absent.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
        => string.IsNullOrEmpty(ToolArguments.GetString(arguments, "id"))
            ? $"Escribiendo «{ToolArguments.GetString(arguments, "titulo") ?? "una entrada nueva"}»"
            : "Escribiendo en la entrada de la ayuda";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The id is trimmed, so a whitespace-only id counts as empty and takes the create path.
        var id = ToolArguments.GetString(arguments, "id")?.Trim();

        DocsEntradaDTO entrada;
        if (string.IsNullOrEmpty(id))
        {
            // New entries start with Origen naming the requesting user. An origen argument sent in
            // the same call overwrites this further down.
            entrada = new DocsEntradaDTO { Origen = "Selrovik, a pedido de " + context.Principal.Usuario };
        }
        else
        {
            // Updates first load the stored entry, so fields not sent keep their saved values when
            // it is written back whole.
            var existente = await _docs.LeerAsync(id, cancellationToken);
            if (existente.Entrada is null)
                return ToolResult.Error($"No hay una entrada «{id}». Para crear una nueva, no mandes id.");
            entrada = existente.Entrada;
        }

        // Sólo cambia lo que se manda; una entrada nueva sin producto va al de su primer módulo o al ERP Web.
        if (ToolArguments.GetString(arguments, "tipo") is { } tipo) entrada.Tipo = tipo;
        // Every assignment below runs only when the argument yields a non-null value. An omitted
        // field leaves the loaded or default value untouched.
        if (ToolArguments.GetString(arguments, "clase") is { } clase) entrada.Clase = clase;
        if (ToolArguments.GetString(arguments, "titulo") is { } titulo) entrada.Titulo = titulo;
        if (ToolArguments.GetString(arguments, "resumen") is { } resumen) entrada.Resumen = resumen;
        if (ToolArguments.GetString(arguments, "cuerpo") is { } cuerpo) entrada.Cuerpo = cuerpo;
        // Modules are applied before the product because the product fallback reads the first
        // module.
        if (DocsSelrovik.Lista(arguments, "modulos") is { } modulos) entrada.Modulos = modulos;
        if (DocsSelrovik.Lista(arguments, "pantallas") is { } pantallas) entrada.Pantallas = pantallas;
        if (DocsSelrovik.Lista(arguments, "empresas") is { } empresas) entrada.Empresas = empresas;
        // An explicit product is stored trimmed and lower-cased. When it is omitted, only a create
        // derives one from the first module via DocsModulos.Buscar, falling back to "erp" when
        // that lookup gives null. An update keeps its stored product.
        if (ToolArguments.GetString(arguments, "producto") is { } producto) entrada.Producto = producto.Trim().ToLowerInvariant();
        else if (string.IsNullOrEmpty(id)) entrada.Producto = DocsModulos.Buscar(entrada.Modulos.FirstOrDefault())?.Producto ?? "erp";
        if (DocsSelrovik.Bool(arguments, "destacada") is { } destacada) entrada.Destacada = destacada;
        if (ToolArguments.GetInt(arguments, "orden") is { } orden) entrada.Orden = orden;
        // A blank or whitespace-only portada clears the cover to null. Any other value is stored
        // as sent, untrimmed.
        if (ToolArguments.GetString(arguments, "portada") is { } portada) entrada.Portada = portada.Trim().Length == 0 ? null : portada;
        if (ToolArguments.GetString(arguments, "slug") is { } slug) entrada.Slug = slug;
        if (ToolArguments.GetString(arguments, "origen") is { } origen) entrada.Origen = origen;
        if (ToolArguments.GetString(arguments, "notas") is { } notas) entrada.Notas = notas;

        // The empty id again picks create versus modify. Both calls record "Selrovik" as the
        // author.
        var resultado = string.IsNullOrEmpty(id)
            ? await _docs.CrearAsync(entrada, "Selrovik", cancellationToken)
            : await _docs.ModificarAsync(id, entrada, "Selrovik", cancellationToken);

        // A successful result without an entry is also treated as a failure. If no error detail
        // comes back, the message ends after the colon.
        if (!resultado.Success || resultado.Entrada is null)
            return ToolResult.Error($"No se grabó: {resultado.Error?.Detail}");

        var nueva = string.IsNullOrEmpty(id);
        // Only entries whose Estado is exactly "publicada" get the sentence with the public URL.
        // Drafts and every other state get an empty suffix.
        var publicada = resultado.Entrada.Estado == "publicada"
            ? $" Está publicada: el cambio ya se ve en {DocsSelrovik.Url(resultado.Entrada)}."
            : "";
        // Structured data repeats the id, the raw estado and whether this call created the entry,
        // for callers that read fields instead of text.
        return ToolResult.Ok(
            $"{(nueva ? "Creada" : "Grabada")} «{resultado.Entrada.Titulo}» (id {resultado.Entrada.Id}, {DocsEstados.Nombre(resultado.Entrada.Estado)}).{publicada} " +
            $"El usuario la ve en el estudio (/docs/admin), que se actualizó solo.",
            new Dictionary<string, object?> { ["id"] = resultado.Entrada.Id, ["estado"] = resultado.Entrada.Estado, ["nueva"] = nueva });
    }
}
