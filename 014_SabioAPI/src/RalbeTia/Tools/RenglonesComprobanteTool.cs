using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.Comprobantes.Trazabilidad;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El detalle línea por línea de un comprobante y en qué siguió cada una: qué
/// renglones se remitieron, cuáles se facturaron y cuáles quedaron sin continuar.
///
/// Usala cuando la pregunta es sobre una LÍNEA y no sobre el comprobante entero:
/// "¿qué artículo quedó sin entregar?", "¿este renglón se facturó?", "¿por qué el
/// pedido figura entregado a medias?". Para "cómo siguió el pedido" en general usá
/// `flujo_comprobante`, que trabaja a nivel comprobante y es más corto de leer.
///
/// También sirve para investigar en fino sin escribir SQL: devuelve la unión real
/// entre renglones que el sistema usa, no una reconstrucción.
///
/// Con un comprobante contable (factura, nota de crédito) devuelve su detalle: artículo,
/// cantidad y precio de cada renglón ("¿qué artículos tenía la factura?"). Lo que sigue
/// por renglón (remitido, facturado, sin continuar) es sólo de pedidos y remitos.
/// </summary>
public sealed class RenglonesComprobanteTool : IAgentTool
{
    /// <summary>
    /// Name the model uses to call this tool; other tool descriptions refer to tools by this name,
    /// so renaming it breaks those references.
    /// </summary>
    public const string ToolName = "renglones_comprobante";

    /// <summary>
    /// Cap on lines printed per section, also passed as the item limit in the descriptor. Sections
    /// are capped independently, so up to 40 "sin continuar" plus 40 continued lines can appear.
    /// </summary>
    private const int MaxRender = 40;

    private readonly IConsultaComprobantesService _consulta;
    private readonly ITrazabilidadComprobantesService _traza;
    private readonly IConsultaComprobantesAccionesService _acciones;

    public RenglonesComprobanteTool(
        IConsultaComprobantesService consulta,
        ITrazabilidadComprobantesService traza,
        IConsultaComprobantesAccionesService acciones)
    {
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = """
                El detalle línea por línea de un comprobante y en qué siguió cada una: qué
                renglones se remitieron, cuáles se facturaron y cuáles quedaron sin continuar.

                Usala cuando la pregunta es sobre una LÍNEA y no sobre el comprobante entero:
                "¿qué artículo quedó sin entregar?", "¿este renglón se facturó?", "¿por qué el
                pedido figura entregado a medias?". Para "cómo siguió el pedido" en general usá
                `flujo_comprobante`, que trabaja a nivel comprobante y es más corto de leer.

                También sirve para investigar en fino sin escribir SQL: devuelve la unión real
                entre renglones que el sistema usa, no una reconstrucción.

                Con un comprobante contable (factura, nota de crédito) devuelve su detalle: artículo,
                cantidad y precio de cada renglón ("¿qué artículos tenía la factura?"). Lo que sigue
                por renglón (remitido, facturado, sin continuar) es sólo de pedidos y remitos.
                """,
            ParametersSchema = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "object",
                ["properties"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["asient"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Identificador del comprobante, tal como lo devolvió consultar_comprobantes."
                    },
                    ["tabla"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Tabla origen. Solo con `asient`."
                    },
                    ["numero"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Número del comprobante, como lo nombró el usuario. Alternativa a `asient`."
                    },
                    ["compro"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Código de 3 letras para desempatar si el número coincide en varios."
                    }
                }
            },
            Category = ToolCategory.DatosEmpresa,
            RequiredCapability = "agent.comprobantes",
            Grupo = GruposDeTools.Comprobantes,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(13000, MaxRender)
        };

        _consulta = consulta;
        _traza = traza;
        _acciones = acciones;
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Mirando renglón por renglón";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var asient = ToolArguments.GetInt(arguments, "asient") ?? 0;
        var tabla = ToolArguments.GetString(arguments, "tabla");
        var alias = context.Principal.AliasDatos;

        // A positive asient wins and numero is ignored; zero or negative (or absent) falls back to
        // lookup by number.
        if (asient <= 0)
        {
            // Normalized before the empty check, so input that normalizes to nothing is treated as
            // missing.
            var numero = ComprobantesAgente.NormalizarNumero(ToolArguments.GetString(arguments, "numero"));
            if (string.IsNullOrWhiteSpace(numero))
            {
                return ToolResult.Error("Decime cuál: `asient` o `numero` del comprobante.");
            }

            var candidatos = await _traza.BuscarPorNumeroAsync(
                numero, ToolArguments.GetString(arguments, "compro"), alias, cancellationToken).ConfigureAwait(false);
            // The search matches numbers that contain the text, so a short fragment can hit many
            // documents.
            if (candidatos.Count == 0)
            {
                return ToolResult.Error($"No hay ningún comprobante cuyo número contenga \"{numero}\".");
            }

            // Never guesses among several matches: lists at most 6 so the model can ask the user
            // or retry with compro. With 9 matches the message says 9 but names only 6.
            if (candidatos.Count > 1)
            {
                return ToolResult.Error(
                    $"Hay {candidatos.Count} comprobantes con ese número: " +
                    string.Join("; ", candidatos.Take(6).Select(i =>
                        $"{i.Compro} {i.Nrocom} del {i.Fecha:dd/MM/yyyy} (asient={i.Asient})")) +
                    ". Preguntá cuál o pasá `compro`.");
            }

            // With exactly one match, its table replaces any tabla the caller sent, since tabla
            // only applies together with asient.
            asient = candidatos[0].Asient;
            tabla = candidatos[0].Tabla;
        }

        var renglones = await _traza.ObtenerRenglonesAsync(asient, tabla, alias, cancellationToken).ConfigureAwait(false);
        if (renglones.Error is not null)
        {
            return ToolResult.Error(renglones.Error);
        }

        // Si no queda nada sin continuar, no hay nada que explicar: no consulto las reglas.
        var seContinua = true;
        // Rules are looked up only when something is left uncontinued and the document has a code;
        // otherwise seContinua stays true and no warning is shown.
        if (renglones.SinContinuar > 0 && !string.IsNullOrWhiteSpace(renglones.Consultado?.Compro))
        {
            var reglas = await _acciones.ObtenerReglasDestinoAsync(renglones.Consultado.Compro, alias).ConfigureAwait(false);
            // A document type counts as continued if it has any destination rule or a counterpart
            // code. A null rules result counts as not continued, which turns on the warning.
            seContinua = reglas is not null && (reglas.ReglasDestino.Count > 0 || !string.IsNullOrWhiteSpace(reglas.CodigoContra));
        }

        // Metadata reports the full line count, not the rendered count, so it can exceed
        // MaxRender.
        return ToolResult.Ok(
            Render(renglones, seContinua),
            new Dictionary<string, object?>
            {
                ["asient"] = asient,
                ["renglones"] = renglones.Renglones.Count,
                ["sin_continuar"] = renglones.SinContinuar
            });
    }

    private static string Render(TrazabilidadRenglonesDTO r, bool seContinua)
    {
        var consultado = r.Consultado;
        var body = new StringBuilder();
        // Compro or Nrocom may be null and are then appended as nothing, leaving a bare header.
        body.Append("## Renglones de ").Append(consultado?.Compro).Append(' ').Append(consultado?.Nrocom).Append("\n\n");

        // Checked before the accounting branch, so an accounting document with no lines also gets
        // this message.
        if (r.Renglones.Count == 0)
        {
            body.Append("Este comprobante no tiene renglones de artículos.\n");
            return body.ToString();
        }

        // Factura o nota de crédito: no tienen "sin remitir" como los pedidos, así
        // que no hay nada que mostrar "sin continuar". Se muestra qué se facturó.
        if (r.EsContable)
        {
            body.Append(r.Renglones.Count).Append(" renglones\n\n");
            foreach (var x in r.Renglones.Take(MaxRender))
            {
                body.Append("- ").Append(x.Codart).Append(' ').Append(x.Descri)
                    .Append(" · ").Append(ComprobantesAgente.Monto(x.Cantidad));
                // Price is printed only when present; quantities always are.
                if (x.Precio.HasValue)
                {
                    body.Append(" × ").Append(ComprobantesAgente.Monto(x.Precio.Value));
                }

                body.Append('\n');
            }

            if (r.Truncado)
            {
                body.Append("\nEl comprobante tiene más renglones de los que entran acá.\n");
            }

            return body.ToString();
        }

        body.Append(r.Renglones.Count).Append(" renglones");
        // The count in the header is the full total even when the list below is capped.
        if (r.SinContinuar > 0)
        {
            body.Append(" · **").Append(r.SinContinuar).Append(" sin continuar**");
        }

        body.Append('\n');

        // Sin destinos por regla el detalle no prueba nada: decirlo en el mismo tono
        // de seguro con el que se diría entregado lleva a conclusiones falsas.
        if (r.SinContinuar > 0 && !seContinua)
        {
            body.Append("\n")
                .Append(consultado?.Compro)
                .Append(" no se continúa en el circuito de la empresa (no tiene destinos por regla): ")
                .Append("\"sin continuar\" no quiere decir sin facturar ni sin cobrar. Para eso mirá ")
                .Append("`flujo_comprobante`, que sigue el comprobante del que salió.\n");
        }

        if (r.SinContinuar > 0)
        {
            body.Append("\n### Lo que quedó sin seguir\n");
            // Filtered before Take, so up to MaxRender uncontinued lines show even if they appear
            // after the first 40 lines.
            foreach (var x in r.Renglones.Where(x => x.SinContinuar).Take(MaxRender))
            {
                body.Append("- ").Append(x.Codart).Append(' ').Append(x.Descri)
                    .Append(" · ").Append(ComprobantesAgente.Monto(x.Cantidad)).Append('\n');
            }
        }

        // Materialized to a list so Count can decide whether to print the heading without
        // enumerating twice.
        var continuados = r.Renglones.Where(x => !x.SinContinuar).Take(MaxRender).ToList();
        if (continuados.Count > 0)
        {
            body.Append("\n### Lo que siguió\n");
            foreach (var x in continuados)
            {
                body.Append("- ").Append(x.Codart).Append(' ').Append(x.Descri)
                    .Append(" · ").Append(ComprobantesAgente.Monto(x.Cantidad)).Append(" → ");
                // A line with no destinations prints an arrow followed by nothing.
                body.Append(string.Join(", ", x.Destinos.Select(d =>
                {
                    var part = d.Compro + " " + d.Nrocom;
                    // Destination quantity is optional; without it only code and number are shown.
                    if (d.Cantidad.HasValue)
                    {
                        part += " (" + ComprobantesAgente.Monto(d.Cantidad.Value) + ")";
                    }

                    return part;
                })));
                body.Append('\n');
            }
        }

        // Truncado comes from the service and reflects the rows it returned, not the MaxRender cut
        // here.
        if (r.Truncado)
        {
            body.Append("\nEl comprobante tiene más renglones de los que entran acá.\n");
        }

        return body.ToString();
    }
}
