/*
 * Turns one tool call into a chain of draft documents for a sales circuit. ExecuteAsync first
 * returns the refusal from ComprobanteToolJson.SiMiraOtraEmpresa when it gives one. Otherwise it
 * reads each argument with the private Texto, Entero, Booleano and Mapa helpers into a
 * ComprobanteFlujoRequestDTO and hands it to ProponerFlujoAsync with the data alias and the chat
 * session. Success and failure both return the service message passed through
 * ConEstadoDelBorrador. Only on success is the draft emitted first. Each helper falls back to a
 * fixed default instead of failing, so a bad argument never stops the call here.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Arma, con la plantilla de la base, TODOS los comprobantes que falten
    /// para un circuito de venta y los encadena en la cola de la empresa.
    /// </summary>
    /// <remarks>
    /// La capacidad no es nueva: es COMPROBANTES_CONVERSION.sql + RECPRODARMADO.sql
    /// + TREEVIEW.sql (move 0132). Desde el chat se armaban TREINTA borradores uno
    /// por uno y no daba nunca, así que los armados apenas se usaban. Esto baja ese
    /// costo a una sola llamada.
    /// </remarks>
    public sealed class ProponerFlujoComprobantesTool : IAgentTool
    {
        public const string ToolName = "proponer_flujo_comprobantes";

        /// <summary>
        /// The one dependency. It builds the draft, formats its state and emits it, so the same
        /// instance is passed into every ComprobanteToolJson helper.
        /// </summary>
        private readonly IComprobantesIAService _comprobantes;

        public ProponerFlujoComprobantesTool(IComprobantesIAService comprobantes)
        {
            _comprobantes = comprobantes;
        }

        /// <summary>
        /// The circuit ids, the 'remito'/'factura' choice and the three-letter codes are described
        /// only as text for the model. No code here checks them against those lists, so the service
        /// gets whatever string arrives. The only required property is circuito.
        /// </summary>
        public ToolDescriptor Descriptor { get; } = new()
        {
            Name = ToolName,
            Description =
                "Arma un circuito de venta completo en el borrador: crea los comprobantes que\r\n" +
                "faltan con todos sus campos y los encadena en el circuito de la empresa.\r\n\r\n" +
                "Llamala cuando pidan \"armame el flujo de pedidos\", \"necesito empezar a usar\r\n" +
                "remitos\", \"preparame los comprobantes de un retail\". Antes corré\r\n" +
                "`inventario_comprobantes` para saber qué hay.\r\n\r\n" +
                "`circuito` es uno de: cotizacion_pedido_remito_fac, cotizacion_pedido_fac,\r\n" +
                "pedido_remito_fac, pedido_fac_remito, factura_remito, pedido_fac_directo,\r\n" +
                "factura_directa, factura_y_espresu, punto_de_venta, abono_cuota.\r\n" +
                "OJO con el orden: `pedido_remito_fac` entrega y después factura;\r\n" +
                "`pedido_fac_remito` factura y después entrega. No son lo mismo.\r\n\r\n" +
                "La plantilla NO es obligatoria y NO es el entregable. Usala sólo si cubre el\r\n" +
                "grueso de lo que pidieron; si el pedido es otra cosa, no la fuerces. Y\r\n" +
                "después de armarla, AJUSTALA con `borrador_comprobantes` hasta que sea\r\n" +
                "exactamente lo pedido: `renombrar` los códigos, `describir` con los nombres\r\n" +
                "del cliente, `sacar` lo que no pidieron. Recién ahí se muestra.\r\n\r\n" +
                "`codigos` fija los códigos a mano: {\"FAC\":\"FCH\",\"REM\":\"RMH\"}. Usalo cuando el\r\n" +
                "usuario nombró los códigos, en vez de dejar que los invente el asignador.\r\n\r\n" +
                "`incluir_notas` (por defecto true) agrega la nota de crédito y la de débito.\r\n" +
                "Ponelo en false sólo si pidieron explícitamente un circuito sin ellas; sin\r\n" +
                "nota de crédito no hay con qué anular una factura.\r\n\r\n" +
                "Por defecto REUSA lo que ya existe: una base con FAC no necesita una segunda\r\n" +
                "factura. Si piden un circuito paralelo (\"el de servicios no lo toques\"), pasá\r\n" +
                "`reusar_existentes` en false.\r\n\r\n" +
                "`mueve_stock` es la decisión de fondo y no tiene default que sirva siempre:\r\n" +
                "'remito' si el remito descarga y la factura no, 'factura' si no hay remito.\r\n" +
                "Si el usuario no lo dijo, preguntalo o decí explícitamente cuál elegiste.\r\n\r\n" +
                "`boca` es el punto de venta y tiene que existir en AFIP: no inventes una\r\n" +
                "boca nueva para separar un circuito si el usuario no la pidió.\r\n\r\n" +
                "NO escribe en la base: deja el borrador. Para grabarlo hace falta\r\n" +
                "`aplicar_comprobantes`, y recién en el mensaje siguiente.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["circuito"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Id del circuito. Ej: pedido_remito_fac."
                    },
                    ["mueve_stock"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Quién descarga el stock: 'remito' o 'factura'."
                    },
                    ["boca"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Punto de venta de los talonarios. 0 = la que ya usa la empresa. Poné una sólo si el usuario la nombró: tiene que existir en AFIP."
                    },
                    ["codigos"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["additionalProperties"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Códigos elegidos a mano, por familia (COT, PED, REM, FAC, NCR, NDB): {\"FAC\":\"FCH\",\"REM\":\"RMH\"}. Tres letras o números cada uno."
                    },
                    ["incluir_notas"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "Por defecto true: agrega la nota de crédito y la de débito. En false sólo si pidieron el circuito sin ellas."
                    },
                    ["reusar_existentes"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "Por defecto true: reusa los comprobantes que ya existen y sirven para el rol, en vez de crear otros con códigos inventados. Ponelo en false SOLO si piden un circuito aparte que no toque el que ya está funcionando."
                    }
                },
                ["required"] = new JsonArray("circuito")
            },

            Category = ToolCategory.PatchGeneration,
            RequiredCapability = "agent.comprobantes.gestion",
            RequiereAlcanceEmpresa = true,

            Limits = new ToolLimits(MaxResultChars: 12_000, TimeoutSeconds: 60)
        };

        public string DescribeCall(JsonElement arguments) => "Armando el circuito en el borrador";

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // This check runs before any argument is read, so a refused call never reaches the
            // service.
            ToolResult? noVaAOtraEmpresa = ComprobanteToolJson.SiMiraOtraEmpresa(context);
            if (noVaAOtraEmpresa is not null)
            {
                return noVaAOtraEmpresa;
            }

            // Missing or wrongly typed arguments become defaults: "" for text, 0 for boca (the
            // schema calls 0 the company's existing point of sale), true for both flags and null
            // for codigos.
            ComprobanteFlujoRequestDTO request = new()
            {
                Circuito = Texto(arguments, "circuito"),
                MueveStock = Texto(arguments, "mueve_stock"),
                Boca = (short)Entero(arguments, "boca"),
                ReusarExistentes = Booleano(arguments, "reusar_existentes", porDefecto: true),
                IncluirNotas = Booleano(arguments, "incluir_notas", porDefecto: true),
                Codigos = Mapa(arguments, "codigos")
            };

            // Both the data alias and the session from ComprobanteToolJson.Sesion are passed, so
            // the draft is built against that company's data and tied to this chat session.
            ComprobanteBorradorResultDTO resultado = await _comprobantes
                .ProponerFlujoAsync(context.Principal.AliasDatos, request, ComprobanteToolJson.Sesion(context), cancellationToken)
                .ConfigureAwait(false);

            // On failure nothing is emitted. The error text still goes through
            // ConEstadoDelBorrador, like the success text.
            if (!resultado.Ok)
            {
                return ToolResult.Error(
                    ComprobanteToolJson.ConEstadoDelBorrador(_comprobantes, context, resultado.Mensaje));
            }

            // The draft is emitted before the result is built, and only on the success path.
            await ComprobanteToolJson.EmitirDraftAsync(_comprobantes, context, cancellationToken).ConfigureAwait(false);
            // When the service returns no preview, renglones falls back to 0 and propuesta to
            // null.
            return ToolResult.Ok(ComprobanteToolJson.ConEstadoDelBorrador(_comprobantes, context, resultado.Mensaje), new Dictionary<string, object?>
            {
                ["renglones"] = resultado.Previa?.Items.Count ?? 0,
                ["propuesta"] = resultado.Previa?.Id
            });
        }

        /// <summary>
        /// Los códigos elegidos a mano, por familia: {"FAC":"FCH","REM":"RMH"}.
        /// </summary>
        private static Dictionary<string, string>? Mapa(JsonElement args, string nombre)
        {
            // A non-object root, a missing property, or a value that is not a JSON object all give
            // null, the same as leaving codigos out.
            if (args.ValueKind != JsonValueKind.Object
                || !args.TryGetProperty(nombre, out JsonElement m)
                || m.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Keys compare without case, so "fac" and "FAC" are the same family. When both appear,
            // the later one in the JSON overwrites the earlier.
            Dictionary<string, string> salida = new(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty p in m.EnumerateObject())
            {
                // Non-string values are dropped silently. For example {"FAC":"FCH","REM":3} gives
                // just FAC→FCH.
                if (p.Value.ValueKind == JsonValueKind.String)
                {
                    salida[p.Name] = p.Value.GetString() ?? string.Empty;
                }
            }

            // A map with no usable string entry returns null, not an empty dictionary, so the
            // service sees it as "no codes chosen".
            return salida.Count == 0 ? null : salida;
        }

        private static string Texto(JsonElement args, string nombre)
        {
            // The text is trimmed. For example " pedido_remito_fac " arrives as
            // "pedido_remito_fac". A missing or non-string circuito becomes "", because required
            // is only declared in the schema and not checked here.
            return args.ValueKind == JsonValueKind.Object
                && args.TryGetProperty(nombre, out JsonElement v)
                && v.ValueKind == JsonValueKind.String
                    ? (v.GetString() ?? string.Empty).Trim()
                    : string.Empty;
        }

        /// <summary>
        /// Un "sí" escrito como texto ("true") contaría como true, y los
        /// detalles de una propuesta sí se leen como texto.
        /// </summary>
        private static bool Booleano(JsonElement args, string nombre, bool porDefecto)
        {
            // An absent property keeps the default, which both callers set to true.
            if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(nombre, out JsonElement v))
            {
                return porDefecto;
            }

            // A JSON null, number, array or object falls to the default. For strings, only "false"
            // after trimming and ignoring case gives false. "FALSE " gives false, while "no", "0"
            // or "" give true.
            return v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => !string.Equals(v.GetString()?.Trim(), "false", StringComparison.OrdinalIgnoreCase),
                _ => porDefecto
            };
        }

        private static int Entero(JsonElement args, string nombre)
        {
            // A number that is not an Int32 falls to 0, just like a missing value or a string. For
            // example 3.5 or "4" both become 0, and 0 asks for the boca already in use.
            return args.ValueKind == JsonValueKind.Object
                && args.TryGetProperty(nombre, out JsonElement v)
                && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt32(out int n)
                    ? n
                    : 0;
        }
    }
}
