using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Domain;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lee el Excel de lista de precios: qué hojas trae, si el código y el precio vienen
/// en columnas repetidas o en una tabla, cuántas filas hay y una muestra.
///
/// proponer_lista_precios ya lee el Excel por su cuenta, así que esta herramienta sólo
/// describe el archivo. No cruza con artículos ni deja un borrador.
///
/// Lee el Excel del turno o, si no lo hay, el que hubo antes en la conversación.
/// </summary>
public sealed class LeerListaPreciosTool : IAgentTool
{
    public const string ToolName = "leer_lista_precios";

    private readonly ImportacionesListaService _listas;
    private readonly ImportacionesExcelStore _excels;

    public LeerListaPreciosTool(ImportacionesListaService listas, ImportacionesExcelStore excels)
    {
        _listas = listas;
        _excels = excels;

        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = "Lee el Excel de lista de precios adjunto en este turno y describe las hojas:\r\n" +
                          "si el código y el precio vienen en columnas repetidas o en una tabla, cuántas\r\n" +
                          "filas hay y una muestra de seis.\r\n\r\n" +
                          "proponer_lista_precios ya lee el Excel por su cuenta: usá esta antes sólo si la\r\n" +
                          "persona habla de hojas o columnas (cuál va y cuál no), o si proponer leyó mal.\r\n" +
                          "No cruza con artículos y no deja el borrador.\r\n" +
                          "Si en esta conversación ya hubo un Excel, lo lee aunque este turno no lo adjunte.\r\n" +
                          "No la llames para corroborar si una aplicación ya impactó: eso es sql_readonly.\r\n" +
                          "No la uses para un padrón, un HIT o una pregunta de un solo artículo.",
            ParametersSchema = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.importaciones",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 8_000, TimeoutSeconds: 60)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Leyendo la lista de precios";

    public Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // TryBytes uses the current turn's Excel or an earlier one held in the store. Its error
        // text is returned unchanged to the model.
        if (!ListaPreciosArchivo.TryBytes(context, _excels, out var bytes, out var nombre, out var error))
            return Task.FromResult(ToolResult.Error(error!));

        // The summary is synchronous, so the result is wrapped in a completed task. The
        // cancellation token is not passed to it.
        return Task.FromResult(ToolResult.Ok(_listas.Resumir(bytes!, nombre!)));
    }
}
