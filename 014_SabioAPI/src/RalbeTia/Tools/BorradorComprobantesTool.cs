/*
 * Lets the agent read and edit the comprobantes draft exposed by IComprobantesIAService through
 * five actions: ver, renombrar, describir, sacar and limpiar. ExecuteAsync reads the accion
 * argument, routes it to the matching draft method with the principal's data alias and the session
 * user, and turns the service's result into an Ok or Error tool result carrying the service's
 * message. The helpers Texto, Accion and Pistas read arguments leniently, falling back to empty
 * values instead of throwing, and a missing or unknown accion always ends up as a read of the
 * draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Toca el borrador de comprobantes que armó <c>proponer_flujo_comprobantes</c>: lo lee entero
    /// (<c>ver</c>), le cambia el código a un comprobante (<c>renombrar</c>) o la descripción
    /// (<c>describir</c>), le saca renglones (<c>sacar</c>) o lo tira entero (<c>limpiar</c>).
    /// No toca la base: sólo el borrador.
    /// </summary>
    public sealed class BorradorComprobantesTool : IAgentTool
    {
        public const string ToolName = "borrador_comprobantes";

        private readonly IComprobantesIAService _comprobantes;

        public BorradorComprobantesTool(IComprobantesIAService comprobantes)
        {
            // The schema requires only accion; when de, a or pistas are left out they reach the
            // service as empty strings or an empty list rather than being rejected here.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "El borrador de comprobantes que el humano ve en la tarjeta.\r\n" +
                    "\r\n" +
                    "- `ver`: lo lee entero.\r\n" +
                    "- `renombrar`: le cambia el código a un comprobante (`de`: FAW, `a`: FCH).\r\n" +
                    "  Arrastra sus talonarios y los tramos del circuito.\r\n" +
                    "- `describir`: le cambia la descripción (`de`: el código, `a`: el texto).\r\n" +
                    "  Se la pone también a sus talonarios.\r\n" +
                    "- `sacar`: quita renglones por código o por texto.\r\n" +
                    "- `limpiar`: lo tira entero.\r\n" +
                    "\r\n" +
                    "El flujo que arma `proponer_flujo_comprobantes` es un punto de partida: si\r\n" +
                    "no es exactamente lo que pidieron, corregilo acá ANTES de mostrarlo. Códigos\r\n" +
                    "que el cliente nombró, descripciones suyas, renglones que no pidió.\r\n" +
                    "\r\n" +
                    "Usala también apenas el usuario mencione la tarjeta (\"sacá ese\", \"¿qué\r\n" +
                    "quedó?\", \"ponele FCH a la factura\"). La tarjeta es una sola y persiste: NO\r\n" +
                    "pidas que te peguen el contenido, leelo con `ver`.\r\n" +
                    "\r\n" +
                    "No toca la base: sólo el borrador.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["accion"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JsonArray("ver", "renombrar", "describir", "sacar", "limpiar"),
                            ["description"] = "Qué hacer con el borrador.",
                        },
                        ["pistas"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject { ["type"] = "string" },
                            ["description"] = "Para 'sacar': códigos o texto de los renglones a quitar.",
                        },
                        ["de"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Para 'renombrar' y 'describir': el código actual del renglón.",
                        },
                        ["a"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Para 'renombrar': el código nuevo (3 letras o números). Para 'describir': la descripción nueva.",
                        },
                    },
                    ["required"] = new JsonArray("accion"),
                },
                Category = ToolCategory.Read,
                RequiredCapability = "agent.comprobantes.gestion",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(10000, 20),
            };

            _comprobantes = comprobantes;
        }

        public ToolDescriptor Descriptor { get; }

        /// <summary>
        /// Uses the same Accion parsing as ExecuteAsync, so an unknown or missing action is
        /// labelled as a read, which matches what actually runs.
        /// </summary>
        public string DescribeCall(JsonElement arguments)
            => Accion(arguments) switch
            {
                "renombrar" => "Cambiando el código en el borrador",
                "describir" => "Cambiando la descripción en el borrador",
                "sacar" => "Sacando renglones del borrador",
                "limpiar" => "Vaciando el borrador",
                _ => "Leyendo el borrador",
            };

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            var usuario = ComprobanteToolJson.Sesion(context);
            var alias = context.Principal.AliasDatos;
            // Only renombrar is awaited and receives the cancellation token; the other actions
            // call synchronous service methods.
            var r = Accion(arguments) switch
            {
                "renombrar" =>
                    await _comprobantes.RenombrarEnBorradorAsync(alias, usuario, Texto(arguments, "de"), Texto(arguments, "a"), cancellationToken),
                "describir" =>
                    _comprobantes.DescribirEnBorrador(alias, usuario, Texto(arguments, "de"), Texto(arguments, "a")),
                "sacar" => _comprobantes.SacarDelBorrador(alias, usuario, Pistas(arguments)),
                "limpiar" => _comprobantes.LimpiarBorrador(alias, usuario),
                _ => _comprobantes.VerBorrador(alias, usuario),
            };
            // On success the metadata reports how many items the returned preview holds, or 0 when
            // the service returns no preview.
            return r.Ok
                ? ToolResult.Ok(r.Mensaje, new Dictionary<string, object?> { ["renglones"] = r.Previa?.Items.Count ?? 0 })
                : ToolResult.Error(r.Mensaje);
        }

        /// <summary>Un texto suelto del argumento, recortado (o vacío si no vino).</summary>
        private static string Texto(JsonElement args, string nombre)
            => args.ValueKind == JsonValueKind.Object
               && args.TryGetProperty(nombre, out var t)
               && t.ValueKind == JsonValueKind.String
               ? (t.GetString() ?? string.Empty).Trim()
               : string.Empty;

        /// <summary>
        /// Trimmed and lowercased, so " Sacar " dispatches as sacar; a missing or non-string accion
        /// becomes "ver", and an empty string matches no case and also falls to ver.
        /// </summary>
        private static string Accion(JsonElement args)
            => args.ValueKind == JsonValueKind.Object
               && args.TryGetProperty("accion", out var t)
               && t.ValueKind == JsonValueKind.String
                   ? (t.GetString() ?? "ver").Trim().ToLowerInvariant()
                   : "ver";

        /// <summary>
        /// Accepts either an array or a single string for pistas; any other kind, or no pistas at
        /// all, yields an empty list.
        /// </summary>
        private static List<string> Pistas(JsonElement args)
        {
            if (args.ValueKind != JsonValueKind.Object
                || !args.TryGetProperty("pistas", out var p))
                return new List<string>();
            // A lone string is kept as one hint even when it trims to empty, unlike array items.
            if (p.ValueKind == JsonValueKind.String)
                return new List<string> { (p.GetString() ?? string.Empty).Trim() };
            if (p.ValueKind != JsonValueKind.Array) return new List<string>();
            // Non-string items are skipped and items that trim to empty are dropped, so ["FAW", 3,
            // " "] yields just FAW.
            return p.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => (e.GetString() ?? string.Empty).Trim())
                .Where(t => t.Length > 0)
                .ToList();
        }
    }
}
