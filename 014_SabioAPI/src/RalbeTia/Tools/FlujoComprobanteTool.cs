/*
 * Rebuilds the chain of one voucher for the agent and returns it as markdown text plus a small
 * metadata dictionary. ExecuteAsync identifies the voucher by `asient` and `tabla`, or, when
 * `asient` is missing or not positive, by a number resolved through ResolverPorNumeroAsync. It
 * then loads the header and line detail, the recorded applications, the company's destination
 * rules, the traceability chain and a granted consultation screen, in that order. Render turns all
 * of it into sections, and ArmarLinkAsync supplies the optional link and visual block. The only
 * state is the four services, injected once and held in readonly fields.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.UseCases;
using SabioAPI.Interfaces;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.Comprobantes.Trazabilidad;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Reconstruye el circuito de UN comprobante: de dónde salió y qué puede seguir.
    /// </summary>
    /// <remarks>
    /// La consulta (`consultar_comprobantes`) devuelve comprobantes sueltos: no conecta
    /// el pedido con sus remitos ni con la factura. Esta tool junta, para un comprobante,
    /// lo que ya existe: sus aplicaciones, sus reglas de destino declaradas y el enlace
    /// para completar o generar el paso siguiente.
    ///
    /// No inventa la secuencia y no completa nada: la propone y deja confirmar al usuario.
    /// </remarks>
    public sealed class FlujoComprobanteTool : IAgentTool
    {
        /// <summary>
        /// Used as the descriptor's Name, so it is the string the agent calls this tool by.
        /// </summary>
        public const string ToolName = "flujo_comprobante";

        /// <summary>
        /// Caps how many line items Render prints: with 25 renglones, 20 are listed and a final "…
        /// 5 renglones más" line reports the rest.
        /// </summary>
        private const int MaxRenglones = 20;

        /// <summary>
        /// Each service covers one source. _consulta gives header and lines, _acciones gives
        /// applications and destination rules, _traza gives the chain and the number lookup, and
        /// _casosDeUso gives the screens the user is granted.
        /// </summary>
        private readonly IConsultaComprobantesService _consulta;
        private readonly IConsultaComprobantesAccionesService _acciones;
        private readonly ITrazabilidadComprobantesService _traza;
        private readonly IUseCaseCatalog _casosDeUso;

        public FlujoComprobanteTool(
            IConsultaComprobantesService consulta,
            IConsultaComprobantesAccionesService acciones,
            ITrazabilidadComprobantesService traza,
            IUseCaseCatalog casosDeUso)
        {
            _consulta = consulta;
            _acciones = acciones;
            _traza = traza;
            _casosDeUso = casosDeUso;

            // Built once per instance. The schema marks no property as required, so ExecuteAsync
            // itself rejects a call that has neither a usable `asient` nor a `numero`. The limits
            // cap the result at 12000 characters and the run at 40 seconds.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Reconstruye el circuito de UN comprobante: cabecera, renglones, aplicaciones\r\n" +
                    "(contra qué se aplicó o qué lo aplicó) y qué comprobantes pueden continuarlo\r\n" +
                    "según las reglas de la empresa.\r\n\r\n" +
                    "Devuelve el RECORRIDO COMPLETO: de qué comprobante salió y en cuáles terminó,\r\n" +
                    "siguiendo pedido → remito → factura → cobro en los dos sentidos, más un\r\n" +
                    "diagnóstico de dónde se cortó calculado sobre los datos.\r\n\r\n" +
                    "Es la tool para \"¿cómo siguió el pedido X?\", \"¿esta factura está cobrada?\",\r\n" +
                    "\"¿dónde se cortó este circuito?\". La consulta sola no lo responde: muestra\r\n" +
                    "comprobantes sueltos.\r\n\r\n" +
                    "Trabaja a nivel COMPROBANTE. Si preguntan por una línea puntual —qué artículo\r\n" +
                    "quedó sin entregar, qué renglón no se facturó— esa es `renglones_comprobante`.\r\n\r\n" +
                    "Dos formas de decirle cuál: `asient` + `tabla` (los devuelve\r\n" +
                    "`consultar_comprobantes`), o directamente `numero` con lo que el usuario haya\r\n" +
                    "nombrado —\"el 4140\"— y opcionalmente `compro` para desempatar. Con `numero` no\r\n" +
                    "hace falta buscarlo antes: la tool lo resuelve sola. Si el número coincide en\r\n" +
                    "varios comprobantes, te los lista para que preguntes cuál.\r\n\r\n" +
                    "Solo lee. No anula, no modifica, no genera el comprobante que sigue: para eso el\r\n" +
                    "usuario abre la pantalla con el enlace que devolvés.\r\n\r\n" +
                    "Devuelve un bloque `sabio-view` ya armado (la pantalla posicionada en este\r\n" +
                    "comprobante): copialo tal cual donde mejor se lea. El usuario la abre ahí mismo o a\r\n" +
                    "pantalla completa. No escribas la URL en el texto.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["asient"] = new JsonObject
                        {
                            ["type"] = "integer",
                            ["description"] = "Identificador del comprobante (ASIENT), tal como lo devolvió consultar_comprobantes."
                        },
                        ["tabla"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Tabla origen: MOVCONTABLES, MOVNOCONTABLES o MOV_ARTICULOS. Solo con `asient`."
                        },
                        ["numero"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Número del comprobante tal como lo nombró el usuario (\"4140\" encuentra A-0007-00014140). Alternativa a `asient` cuando todavía no lo buscaste."
                        },
                        ["compro"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Código de 3 letras (FAC, PED, REM) para desempatar si el número coincide en varios. Solo con `numero`."
                        }
                    }
                },
                Category = ToolCategory.Db,
                RequiredCapability = "agent.comprobantes",
                Grupo = GruposDeTools.Comprobantes,
                // El circuito va armado con códigos de cliente: solo vale con la empresa de
                // la sesión. Si el agente no tiene acceso a esa empresa, no la ve.
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(MaxResultChars: 12000, TimeoutSeconds: 40)
            };
        }

        public ToolDescriptor Descriptor { get; }

        /// <summary>
        /// Gives a progress label for the call. The trimmed `numero` is appended only when it is
        /// present, so a call made with `asient` alone gets the generic label.
        /// </summary>
        public string DescribeCall(JsonElement arguments)
        {
            var numero = ToolArguments.GetString(arguments, "numero");
            return string.IsNullOrWhiteSpace(numero)
                ? "Siguiendo el circuito del comprobante"
                : "Siguiendo el circuito del comprobante " + numero.Trim();
        }

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // A missing `asient` becomes 0, which sends execution down the number-lookup branch
            // below. `tabla` is read as given and is only used on the `asient` path.
            var asient = ToolArguments.GetInt(arguments, "asient") ?? 0;
            var tabla = ToolArguments.GetString(arguments, "tabla");

            // This alias is passed to every service call, so all lookups run against the same data
            // set of the session principal.
            var alias = context.Principal.AliasDatos;

            // Sin asient pero con número: el agente puede arrancar del número que escribió el
            // usuario en vez de llamar antes a consultar_comprobantes.
            if (asient <= 0)
            {
                // The number is normalized before the blank check. A value that normalizes to
                // blank counts as missing and produces the "decime cuál" error.
                var numero = ComprobantesAgente.NormalizarNumero(ToolArguments.GetString(arguments, "numero"));
                if (string.IsNullOrWhiteSpace(numero))
                {
                    return ToolResult.Error("Decime cuál: `asient` (de `consultar_comprobantes`) o `numero` del comprobante.");
                }

                // `compro` is forwarded as given and may be null. On success, the found `asient`
                // and `tabla` overwrite the locals, so any `tabla` the caller sent alongside
                // `numero` is discarded.
                var (hallado, halladaTabla, errorBusqueda) = await ResolverPorNumeroAsync(numero, ToolArguments.GetString(arguments, "compro"), alias, cancellationToken)
                    .ConfigureAwait(false);
                if (errorBusqueda != null)
                {
                    return ToolResult.Error(errorBusqueda);
                }

                asient = hallado;
                tabla = halladaTabla;
            }

            // A null `tabla` is sent as an empty string. After a number lookup, the `tabla` sent
            // here is the one returned by the search.
            var detalle = await _consulta.ObtenerDetalleAsync(new ComprobanteDetalleRequestDTO
            {
                Asient = asient,
                Tabla = tabla ?? string.Empty
            }, alias).ConfigureAwait(false);

            // A null detail and a detail without a header are both reported as not found. The
            // message shows the `asient` in use, which may be the resolved one rather than
            // anything the caller typed.
            if (detalle?.Cabecera == null)
            {
                return ToolResult.Error($"No se encontró el comprobante {asient}. Verificá `asient` y `tabla` con `consultar_comprobantes`.");
            }

            var cab = detalle.Cabecera;

            // Aplicaciones del comprobante tal como las registró el usuario: contra qué se
            // cobró o se aplicó, o qué lo aplicó si este es el saldo.
            var historial = await _acciones.ObtenerAplicacionesAsync(asient, cab.Tabla, alias).ConfigureAwait(false);
            // A null history or a null step list becomes an empty list, so the metadata count and
            // Render's empty branch work without further null checks. The history is fetched with
            // the header's Tabla, not with the argument.
            var pasos = historial?.Pasos ?? [];

            // Qué puede seguir, según las reglas de destino de la empresa.
            ConsultaComprobanteReglasDestinoDTO? reglas = null;
            // Rules are only requested when the header carries a Compro. Otherwise reglas stays
            // null, and Render prints that no destinations are declared.
            if (!string.IsNullOrWhiteSpace(cab.Compro))
            {
                reglas = await _acciones.ObtenerReglasDestinoAsync(cab.Compro, alias).ConfigureAwait(false);
            }

            // La cadena completa: el padre, el hijo y lo que se aplicó al saldo. El recorrido
            // sale entero, en los dos sentidos, desde cualquier punto.
            var cadena = await _traza.ObtenerCadenaAsync(asient, cab.Tabla, alias, cancellationToken).ConfigureAwait(false);

            // Link and screen come back as a pair: both are null when the user has no matching
            // screen, and Render then skips the link and block sections.
            var (link, pantalla) = await ArmarLinkAsync(context, cab, cancellationToken).ConfigureAwait(false);

            // Render receives the chain even if it carries an Error; Render itself skips the route
            // section in that case.
            var texto = Render(detalle, pasos, reglas, cadena, link, pantalla);

            // The metadata mirrors the rendered text. "eslabones" is 0 when the chain is null;
            // otherwise it counts whatever nodes came back, even alongside an Error.
            return ToolResult.Ok(texto, new Dictionary<string, object?>
            {
                ["asient"] = asient,
                ["compro"] = cab.Compro,
                ["renglones"] = detalle.Renglones.Count,
                ["aplicaciones"] = pasos.Count,
                ["saldo"] = cab.SaldoConSigno,
                ["eslabones"] = cadena?.Nodos?.Count ?? 0
            });
        }

        /// <returns>(asient, tabla, error). Error no nulo si hay cero o más de uno.</returns>
        private async Task<(int Asient, string? Tabla, string? Error)> ResolverPorNumeroAsync(string numero, string? compro, string alias, CancellationToken cancellationToken)
        {
            // A number search, optionally narrowed by `compro`. The outcome depends only on how
            // many matches come back: zero, one, or more.
            var hallados = await _traza.BuscarPorNumeroAsync(numero, compro, alias, cancellationToken).ConfigureAwait(false);

            // With no match, the error suggests the voucher may belong to another company or that
            // the user named a different part of the number.
            if (hallados.Count == 0)
            {
                return (0, null, $"No hay ningún comprobante cuyo número contenga \"{numero}\". Puede estar en otra empresa, o el usuario haber nombrado otra parte del número.");
            }

            // With several matches, only the first six are listed but the full count is reported.
            // For example, 9 matches give six descriptions and the text "Hay 9 comprobantes". Each
            // description includes asient and tabla so the agent can retry with them.
            if (hallados.Count > 1)
            {
                var lista = string.Join("; ", hallados.Take(6).Select(i => $"{i.Compro} {i.Nrocom} del {i.Fecha:dd/MM/yyyy} de {i.Nombre} (asient={i.Asient} {i.Tabla})"));
                return (0, null, $"Hay {hallados.Count} comprobantes con ese número: {lista}. Preguntale al usuario cuál, o volvé a llamar con `compro` o con `asient`.");
            }

            // Exactly one match: its asient and tabla are returned with a null error, which
            // ExecuteAsync takes as success.
            return (hallados[0].Asient, hallados[0].Tabla, null);
        }

        private async Task<(string? Link, UseCaseEntry? Pantalla)> ArmarLinkAsync(ToolExecutionContext context, ConsultaComprobantesItemDTO cab, CancellationToken cancellationToken)
        {
            // Pantalla de consulta y navegación: ahí el usuario completa el paso siguiente.
            var casos = await _casosDeUso.ListGrantedAsync(context.Principal, cancellationToken: cancellationToken).ConfigureAwait(false);
            // Takes the first granted use case that is a screen, has a consultation form and has
            // the generic consultation code. If several qualify, the order returned by
            // ListGrantedAsync decides which one is used.
            var pantalla = casos.FirstOrDefault(u =>
                u.EsPantalla
                && ComprobantesAgente.EsPantallaDeConsulta(u.Formul)
                && ComprobantesAgente.EsConsultaGenerica(u.Codigo));

            // Without a qualifying screen there is no link. This is not an error; the result
            // simply lacks the link and visual block.
            if (pantalla == null)
            {
                return (null, null);
            }

            // Filtrado por el comprobante y el día exacto: años de un cliente activo no
            // entran en la pantalla y el usuario no encuentra el que preguntó. Alcanza con
            // mostrarlo a él; completar el resto del circuito es un paso aparte.
            var filtros = new ConsultaComprobantesFiltrosDTO
            {
                Compro = cab.Compro,
                FechaDesde = cab.Fecha.Date,
                FechaHasta = cab.Fecha.Date,
                TipoCom = cab.Tipcom > 0 ? cab.Tipcom : null
            };

            // The link combines the screen code with the filters. A Tipcom of 0 or less is passed
            // as null, so it is left out of the filter.
            return (ComprobantesAgente.ArmarLink(pantalla.Codigo, filtros), pantalla);
        }

        // ---------- Render ----------

        private static string Render(
            ComprobanteDetalleDTO detalle,
            List<ComprobanteAplicacionLineaDTO> aplicaciones,
            ConsultaComprobanteReglasDestinoDTO? reglas,
            TrazabilidadComprobanteDTO? cadena,
            string? link,
            UseCaseEntry? pantalla)
        {
            // The header is known to be non-null here because ExecuteAsync returns early when it
            // is missing.
            var cab = detalle.Cabecera;
            var sb = new StringBuilder();

            // Heading line, then bullet lines for date, account, totals and optional fields.
            // Amounts are formatted with ComprobantesAgente.Monto in signed form.
            sb.Append("## Circuito de ").Append(cab.Compro).Append(' ').Append(cab.Nrocom).Append("\n\n");
            sb.Append("- Fecha: ").Append(cab.Fecha.ToString("dd/MM/yyyy"));
            // The due date is appended on the same bullet as the date, and only when the header
            // has one.
            if (cab.Fecven.HasValue)
            {
                sb.Append(" · vence ").Append(cab.Fecven.Value.ToString("dd/MM/yyyy"));
            }

            sb.Append('\n');
            sb.Append("- Cuenta: ").Append(cab.Nombre).Append(" (CTACTE ").Append(cab.Ctacte).Append(")\n");
            sb.Append("- Total: ").Append(ComprobantesAgente.Monto(cab.TotalConSigno))
              .Append(" · saldo ").Append(ComprobantesAgente.Monto(cab.SaldoConSigno))
              .Append('\n');

            // An annulled voucher is flagged as the point where the chain stopped, whatever the
            // route section below says.
            if (cab.Anulado)
            {
                sb.Append("- **Anulado.** El circuito se cortó acá.\n");
            }

            // Estado and Observ each appear only when they hold non-blank text.
            if (!string.IsNullOrWhiteSpace(cab.Estado))
            {
                sb.Append("- Estado: ").Append(cab.Estado).Append('\n');
            }

            if (!string.IsNullOrWhiteSpace(cab.Observ))
            {
                sb.Append("- Observación: ").Append(cab.Observ).Append('\n');
            }

            // Los identificadores van completos: permiten pasarle a otra tool el comprobante
            // del paso siguiente.
            sb.Append("- Identificadores: asient=").Append(cab.Asient).Append(' ').Append(cab.Tabla).Append('\n');

            // ---------- El recorrido completo ----------
            //
            // Pedido → remito → factura → cobro, en los dos sentidos: desde un eslabón
            // intermedio se ve también lo que lo antecede y lo que lo continúa.
            if (cadena != null && string.IsNullOrEmpty(cadena.Error))
            {
                sb.Append("\n### Recorrido\n");

                // Zero or one node means the voucher links to nothing else. The node list and the
                // links list are both skipped in that case.
                if (cadena.Nodos.Count <= 1)
                {
                    sb.Append("Este comprobante no se encadena con ningún otro.\n");
                }
                else
                {
                    // El consultado sale destacado y se reconoce a cuál lado está: lo que
                    // antecede y lo que lo continúa pueden tener el mismo código.
                    var antes = TrazaRecorrido.Alcanzables(cadena, cab.Asient, cab.Tabla, haciaAdelante: false);
                    // `antes` holds the nodes reachable backward from the queried voucher and
                    // `despues` holds those reachable forward. Nodes are compared by the key built
                    // from asient and tabla, because the same asient can appear in different
                    // tables.
                    var despues = TrazaRecorrido.Alcanzables(cadena, cab.Asient, cab.Tabla, haciaAdelante: true);
                    var consultado = TrazaRecorrido.Clave(cab.Asient, cab.Tabla);

                    foreach (var n in cadena.Nodos)
                    {
                        var clave = TrazaRecorrido.Clave(n.Asient, n.Tabla);
                        // The checks run in order: queried, then before, then after, then "otra
                        // rama". A node found in both directions is therefore labeled "antes", and
                        // a node reachable in neither direction belongs to a side branch of the
                        // chain.
                        var marca = clave == consultado ? "consultado" : antes.Contains(clave) ? "antes" : despues.Contains(clave) ? "después" : "otra rama";

                        sb.Append("- [").Append(marca).Append("] ").Append(n.Compro).Append(' ').Append(n.Nrocom)
                          .Append(" del ").Append(n.Fecha.ToString("dd/MM/yyyy"))
                          .Append(" · ").Append(ComprobantesAgente.Monto(n.Monto));
                        // A node's balance is shown only when it is non-zero, and annulled nodes
                        // get an ANULADO marker.
                        if (n.Saldo != 0) sb.Append(" · saldo ").Append(ComprobantesAgente.Monto(n.Saldo));
                        if (n.Anulado) sb.Append(" · ANULADO");
                        sb.Append('\n');
                    }

                    sb.Append("\nEslabones:\n");
                    // Links are printed by asient only, without table. Each link shows its type, a
                    // "parcial" flag when it is partial, and its amount when one is present.
                    foreach (var v in cadena.Vinculos)
                    {
                        sb.Append("- ").Append(v.DesdeAsient).Append(" → ").Append(v.HastaAsient)
                          .Append(" (").Append(v.Tipo);
                        if (v.Parcial) sb.Append(", parcial");
                        if (v.Monto.HasValue) sb.Append(", ").Append(ComprobantesAgente.Monto(v.Monto.Value));
                        sb.Append(")\n");
                    }
                }

                // Truncation is reported independently of the node count, so it can appear even
                // under the single-node message.
                if (cadena.Truncado)
                {
                    sb.Append("\nEl recorrido es más largo y se cortó por tope.\n");
                }

                // The diagnosis comes from the traceability service and is printed verbatim, with
                // an instruction to the agent to quote it as is.
                if (!string.IsNullOrWhiteSpace(cadena.DondeSeCorto))
                {
                    sb.Append("\n**Diagnóstico (usalo tal cual, sale de los datos):** ");
                    sb.Append(cadena.DondeSeCorto).Append('\n');
                }
            }

            // ---------- Lo que contiene ----------
            sb.Append("\n### Renglones (").Append(detalle.Renglones.Count).Append(")\n");

            // The heading shows the full line count, even when the list below is capped by
            // MaxRenglones.
            if (detalle.Renglones.Count == 0)
            {
                sb.Append("Sin renglones.\n");
            }
            else
            {
                foreach (var r in detalle.Renglones.Take(MaxRenglones))
                {
                    sb.Append("- ").Append(r.Codigo).Append(' ').Append(r.Descripcion)
                      .Append(" · ").Append(ComprobantesAgente.Monto(r.Cantidad));
                    // Importe2 is printed after "@" only when it has a value; otherwise the line
                    // ends after the quantity.
                    if (r.Importe2.HasValue)
                    {
                        sb.Append(" @ ").Append(ComprobantesAgente.Monto(r.Importe2.Value));
                    }

                    sb.Append('\n');
                }

                if (detalle.Renglones.Count > MaxRenglones)
                {
                    sb.Append("- … ").Append(detalle.Renglones.Count - MaxRenglones).Append(" renglones más\n");
                }
            }

            // ---------- Hacia atrás y hacia adelante ----------
            sb.Append("\n### Aplicaciones\n");

            // When there are no applications, a non-zero balance is presented as the place where
            // the chain stopped; a zero balance just says none were recorded.
            if (aplicaciones == null || aplicaciones.Count == 0)
            {
                sb.Append(cab.SaldoConSigno != 0
                    ? "Ninguna. El comprobante sigue con saldo: acá es donde se cortó el circuito.\n"
                    : "Ninguna registrada.\n");
            }
            else
            {
                foreach (var a in aplicaciones)
                {
                    sb.Append("- ").Append(a.Compro).Append(' ').Append(a.Nrocom)
                      .Append(" · ").Append(ComprobantesAgente.Monto(a.Importe))
                      .Append('\n');
                }
            }

            sb.Append("\n### Qué puede seguir\n");

            // "No destinations" is printed when there are no rules, or when the rule list is empty
            // and there is no counter-voucher code. Either one alone is enough to print the
            // destinations section.
            if (reglas == null || (reglas.ReglasDestino.Count == 0 && string.IsNullOrWhiteSpace(reglas.CodigoContra)))
            {
                sb.Append("La empresa no declaró comprobantes destino para ").Append(cab.Compro).Append(".\n");
            }
            else
            {
                if (reglas.ReglasDestino.Count > 0)
                {
                    sb.Append("- Destinos por regla: ").Append(string.Join(", ", reglas.ReglasDestino)).Append('\n');
                }

                if (!string.IsNullOrWhiteSpace(reglas.CodigoContra))
                {
                    sb.Append("- Contracomprobante: ").Append(reglas.CodigoContra).Append('\n');
                }

                sb.Append("Son los que la empresa permite generar a partir de este. ");
                sb.Append("Generarlo lo hace el usuario en la pantalla, no vos.\n");
            }

            // A non-null link only comes from ArmarLinkAsync together with a screen, which is why
            // `pantalla` is dereferenced with the null-forgiving operator.
            if (link != null)
            {
                sb.Append("\n### Enlace (informativo — NO lo escribas en tu respuesta)\n");
                sb.Append(link).Append('\n');

                // `ruta` is everything after the first '?': "x?a=1&b=2" gives "a=1&b=2". A link
                // without '?' gives null.
                var ruta = link.Contains('?') ? link.Substring(link.IndexOf('?') + 1) : null;
                var bloque = ComprobantesAgente.BloqueVisual(pantalla!.Codigo, cab.Compro + " " + cab.Nrocom, [pantalla.Label], ruta);

                // If no block is built, only the informational link section remains, and the agent
                // is told not to write that link.
                if (bloque != null)
                {
                    sb.Append("\n### Bloque visual — esto SÍ va en tu respuesta, al final\n");
                    sb.Append("Copialo tal cual, sin editarlo. Es el enlace y la vista previa a la vez.\n\n");
                    sb.Append(bloque).Append('\n');
                }
            }

            // The text is returned whole; ExecuteAsync does not trim it, so the descriptor's
            // MaxResultChars limit applies to it.
            return sb.ToString();
        }
    }
}
