/*
 * Answers the assistant's request for the store's PDF catalogs. It either lists the published
 * titles or queues one catalog to be sent to the contact. Execution loads the catalog list, reads
 * the optional `marca` argument, and picks the first title containing it. It then builds an
 * absolute download URL and hands it to the shared turn through `Turno.Mandar`. That queue skips a
 * URL already queued and anything past six documents. Every return pairs the tool result with a
 * null second element.
 */
namespace SabioAPI.RalbeTia.WhatsAppIA;

using System.Text.Json;
using Microsoft.Extensions.Configuration;
using global::RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia.Tools;

public sealed class WiaMandarCatalogo : WiaHerramienta
{
    private readonly ICatalogosWebService _catalogos;
    private readonly IConfiguration _configuration;

    public WiaMandarCatalogo(WiaTurno turno, ICatalogosWebService catalogos, IConfiguration configuration)
        : base(turno)
    {
        _catalogos = catalogos;
        _configuration = configuration;

        Descriptor = new ToolDescriptor
        {
            Name = "mandar_catalogo",
            Description =
                "Catálogos en PDF que publicó la tienda (por marca). Sin `marca` lista los que hay; con `marca` (o parte del título) se lo manda al contacto después de tu respuesta.",
            ParametersSchema = Esquema(
                new System.Text.Json.Nodes.JsonObject
                {
                    ["marca"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Marca o parte del título del catálogo (opcional).",
                    },
                }),
            Category = ToolCategory.Herramienta,
            RequiredCapability = "agent.whatsapp-ia",
            Limits = new ToolLimits(MaxResultChars: 3_000, TimeoutSeconds: 30),
        };
    }

    public override string Clave => "mandar_catalogo";
    public override ToolDescriptor Descriptor { get; }

    protected override async Task<(ToolResult, string?)> EjecutarAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken ct)
    {
        // The list is loaded before the argument is read, so a store with no catalogs gets the
        // same answer whether or not `marca` was given.
        var lista = await _catalogos.ListarAsync();
        var items = lista.Items;
        if (items.Count == 0)
        {
            return (ToolResult.Ok("La tienda no tiene catálogos en PDF publicados."), null);
        }

        var marca = ToolArguments.GetString(arguments, "marca")?.Trim();
        // A missing, empty or whitespace-only `marca` counts as a request to list titles, joined
        // with " · ".
        if (string.IsNullOrWhiteSpace(marca))
        {
            return (
                ToolResult.Ok("Catálogos publicados: " + string.Join(" · ", items.Select(i => i.Titulo))),
                null);
        }

        // The match is a case-insensitive substring test, and the first item in list order wins.
        // For example, "sam" matches a title like "Catálogo Samsung".
        var item = items.FirstOrDefault(i =>
            i.Titulo.Contains(marca, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return (
                ToolResult.Ok("No hay un catálogo de «" + marca + "». Publicados: " +
                              string.Join(" · ", items.Select(i => i.Titulo))),
                null);
        }

        // `DescargaUrl` is preferred over `Url`. Anything that is not a well-formed absolute URI
        // is treated as a path relative to the server's public API address.
        var url = item.DescargaUrl ?? item.Url;
        if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
        {
            var baseUrl = PortalPropioAgente.UrlPublicaApi(_configuration);
            // With no public base address configured, a relative path cannot be turned into
            // something the contact can open, so the tool reports an error instead of queuing it.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return (ToolResult.Error("Este servidor no tiene dirección pública: no se puede mandar el PDF."), null);
            }

            // Trimming both sides leaves exactly one slash at the join. A base ending in "/" plus
            // the path "/pdf/a.pdf" gives the base followed by "pdf/a.pdf".
            url = baseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
        }

        // The document is only queued here and sent after the reply. That is why the result tells
        // the model not to paste the link.
        Turno.Mandar("documento", item.Titulo + ".pdf", url);
        return (
            ToolResult.Ok("Se le manda el catálogo «" + item.Titulo + "» después de tu respuesta. No pegues el link."),
            null);
    }
}
