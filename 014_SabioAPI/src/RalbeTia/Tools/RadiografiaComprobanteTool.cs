/*
 * Exposes an agent tool that reports how a three-letter voucher code behaves in the current
 * company's database. ExecuteAsync normalizes the code and asks
 * IComprobantesIAService.RadiografiaTipoAsync for its description, passing the principal's data
 * alias and root flag. A code that does not exist gets a short successful reply. Otherwise it
 * renders a sectioned text report: identity and row counts; effects on balance, stock and the VAT
 * book; booklets and decoded behaviours; the circuit; and warnings. The text is returned with a
 * few counters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Interfaces;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools
{
    // Los comprobantes comparten un renglón común pero su COMPORTAMIENTO son
    // CAMPOS, y el mismo código cambia de base a base: el REM de una base
    // puede ser tipo 3 — contable — mientras en otra es 1. Esta tool devuelve
    // el estado de ESTA base para ese código.
    public sealed class RadiografiaComprobanteTool : IAgentTool
    {
        /// <summary>
        /// Public so other code can refer to the tool by name; the descriptor below reuses the same
        /// constant.
        /// </summary>
        public const string ToolName = "radiografia_comprobante";

        private readonly IComprobantesIAService _comprobantes;

        public RadiografiaComprobanteTool(IComprobantesIAService comprobantes)
        {
            // The schema lists codigo as required, yet ExecuteAsync still rejects a missing or
            // blank code on its own.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Primera llamada antes de tocar un tipo de comprobante. Con el código de tres\r\n" +
                    "letras (FAC, REM, PED, NCR…) devuelve qué hace realmente en ESTA base: si\r\n" +
                    "afecta saldo y con qué signo, si mueve stock o lo compromete, si va al Libro\r\n" +
                    "IVA, su contracomprobante, sus talonarios con letra y boca, sus\r\n" +
                    "comportamientos decodificados y su lugar en el circuito.\r\n" +
                    "\r\n" +
                    "No supongas qué hace un código por su nombre: el mismo REM es tipo 3 contable\r\n" +
                    "en una base y tipo 1 no contable en otra. Llamala una vez por cada código que\r\n" +
                    "vayas a crear, editar o nombrar en una regla.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["codigo"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Código de tres letras del comprobante. Ej: FAC, NCR, PED."
                        }
                    },
                    ["required"] = new JsonArray { "codigo" }
                },
                Category = ToolCategory.Consulta,
                RequiredCapability = "agent.comprobantes.gestion",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(12000, 30)
            };
            _comprobantes = comprobantes;
        }

        public ToolDescriptor Descriptor { get; }

        /// <summary>
        /// Uses the same normalization as ExecuteAsync, so an argument " rem " is labelled
        /// "Radiografía de REM"; with no usable code the label ends right after the prefix.
        /// </summary>
        public string DescribeCall(JsonElement arguments) =>
            "Radiografía de " + Codigo(arguments);

        public async Task<ToolResult> ExecuteAsync(
            JsonElement arguments,
            ToolExecutionContext context,
            CancellationToken cancellationToken)
        {
            var codigo = Codigo(arguments);
            // Empty covers three cases: a missing property, a non-string value and a
            // whitespace-only string. Codigo returns empty for all of them, so none of them
            // reaches the service.
            if (codigo.Length == 0)
            {
                return ToolResult.Error("Falta el código de tres letras del comprobante.");
            }

            // The principal's root flag is passed as the last argument, after the cancellation
            // token.
            var r = await _comprobantes
                .RadiografiaTipoAsync(context.Principal.AliasDatos, codigo, cancellationToken, context.Principal.EsRoot)
                .ConfigureAwait(false);

            // A missing code is still an Ok result; its text tells the agent not to treat the code
            // as existing, and its metadata carries existe false.
            if (!r.Existe)
            {
                return ToolResult.Ok(
                    $"El comprobante {r.Codigo} NO existe en {r.Alias}. Si hay que crearlo, " +
                    "decilo y armá el renglón; no lo des por existente.",
                    new Dictionary<string, object?> { ["existe"] = false });
            }

            var sb = new StringBuilder();
            // The header uses the code and alias returned by the service, not the raw input.
            sb.Append("## ").Append(r.Codigo).Append(" — ").Append(r.Descripcion)
              .Append(" (").Append(r.Alias).Append(")\n");
            // A null declared table is printed as "(vacía)".
            sb.Append("Tipo ").Append(r.Tipo).Append(' ').Append(r.TipoNombre)
              .Append(" · tabla declarada ").Append(r.TablaDeclarada ?? "(vacía)").Append('\n');

            // Each table with its row count is joined by commas, for example "Filas: TABLA1 12,
            // TABLA2 3"; with no entries the line says there are no movements yet.
            if (r.FilasPorTabla.Count > 0)
            {
                sb.Append("Filas: ")
                  .Append(string.Join(", ", System.Linq.Enumerable.Select(
                      r.FilasPorTabla, kv => $"{kv.Key} {kv.Value}")))
                  .Append('\n');
            }
            else
            {
                sb.Append("Sin movimientos todavía.\n");
            }

            sb.Append("\nQué hace:\n");
            // Each effect prints its sign only when the effect applies; otherwise it prints "no".
            sb.Append("- saldo de cuenta corriente: ")
              .Append(r.AfectaSaldo ? "sí, signo " + r.SignoSaldo : "no").Append('\n');
            sb.Append("- stock físico: ")
              .Append(r.AfectaStock ? "sí, signo " + r.SignoStock : "no").Append('\n');
            sb.Append("- compromete stock: ")
              .Append(r.ComprometeStock ? "sí, signo " + r.SignoComprometido : "no");
            if (r.DescuentaComprometido)
            {
                sb.Append(" · descuenta el comprometido al continuar");
            }
            sb.Append('\n');
            // Only LibroIva equal to 1 counts as entering the VAT book; any other value is shown
            // raw, so 0 prints "no entra (LIBIVA 0)".
            sb.Append("- Libro IVA: ")
              .Append(r.LibroIva == 1 ? "entra" : $"no entra (LIBIVA {r.LibroIva})").Append('\n');
            if (r.EsPresupuesto)
            {
                sb.Append("- es del segundo mayor (presupuesto): no es fiscal\n");
            }
            if (r.Contra is not null)
            {
                sb.Append("- contracomprobante: ").Append(r.Contra).Append('\n');
            }

            if (r.Talonarios.Count > 0)
            {
                sb.Append("\nTalonarios:\n");
                foreach (var t in r.Talonarios)
                {
                    // Boca is zero-padded to four digits, so 3 prints as "0003". A blank letter
                    // shows "(sin letra)", and " · pide CAE" is added only when ConCae is set.
                    sb.Append("- #").Append(t.Numero).Append(' ')
                      .Append(t.Nombre ?? "(sin nombre)")
                      .Append(" · boca ").Append(t.Boca.ToString("0000"))
                      .Append(" · letra ").Append(string.IsNullOrWhiteSpace(t.Letra) ? "(sin letra)" : t.Letra)
                      .Append(" · último ").Append(t.UltimoNumero)
                      .Append(t.ConCae ? " · pide CAE" : "")
                      .Append('\n');
                }
            }
            else
            {
                sb.Append("\nSin talonarios vinculados.\n");
            }

            if (r.Comportamientos.Count > 0)
            {
                sb.Append("\nComportamientos (").Append(r.Comportamientos.Count).Append("):\n");
                foreach (var c in r.Comportamientos)
                {
                    sb.Append("- ").Append(c.Clave);
                    // A behaviour with a null value shows only its key and label, with no "="
                    // part.
                    if (c.Valor is not null)
                    {
                        sb.Append(" = ").Append(c.Valor);
                    }
                    sb.Append(" — ").Append(c.Etiqueta).Append('\n');
                }
            }

            sb.Append("\nCircuito: ");
            // With VieneDesde [PED], code REM and ContinuaHacia [FAC], this prints "PED → REM →
            // FAC"; an empty side is replaced by its placeholder.
            sb.Append(r.VieneDesde.Count > 0
                ? string.Join("/", r.VieneDesde) + " → "
                : "(nada lo precede) → ");
            sb.Append(r.Codigo);
            sb.Append(r.ContinuaHacia.Count > 0
                ? " → " + string.Join("/", r.ContinuaHacia)
                : " → (no continúa)");
            sb.Append('\n');

            // Warnings go last, under "OJO:", one per line, and the section appears only when
            // there is at least one.
            if (r.Avisos.Count > 0)
            {
                sb.Append("\nOJO:\n");
                foreach (var a in r.Avisos)
                {
                    sb.Append("- ").Append(a).Append('\n');
                }
            }

            // The metadata repeats the type and the counts of booklets and warnings for the
            // caller.
            return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
            {
                ["existe"] = true,
                ["tipo"] = r.Tipo,
                ["talonarios"] = r.Talonarios.Count,
                ["avisos"] = r.Avisos.Count
            });
        }

        /// <summary>
        /// Returns the trimmed, upper-cased value when arguments is an object with a string codigo.
        /// Any other shape, or a null string, yields empty. Length is not checked, so a four-letter
        /// value passes through unchanged.
        /// </summary>
        private static string Codigo(JsonElement arguments)
        {
            if (arguments.ValueKind == JsonValueKind.Object
                && arguments.TryGetProperty("codigo", out var c)
                && c.ValueKind == JsonValueKind.String)
            {
                return (c.GetString() ?? string.Empty).Trim().ToUpperInvariant();
            }
            return string.Empty;
        }
    }
}
