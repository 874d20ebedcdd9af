/*
 * Provides the tools an AI agent in the CRM can call during a turn: a catalog search that prices
 * each match for the contact and reports stock, and a handoff that passes the chat to a person.
 * Both tools derive from a common base whose ExecuteAsync serializes mutating tools on the turn's
 * Escritura semaphore, writes one outcome line to Turno.Trazas and turns unexpected exceptions
 * into an error that tells the model to hand off. The handoff lives in a static helper that posts
 * a marked message, releases the agent from the ticket and then sends a push notice whose failure
 * is only logged. The turn object is the shared state: tools read its alias, account, ticket and
 * agent and write Fallas, Trazas and PasoAPersona.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using SabioAPI.Services.WhatsApp;
using SabioAPI.RalbeTia.WhatsAppIA;
using QuataTia.DTOs.Comprobantes.Buscador;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.Productos;

namespace SabioAPI.RalbeTia.CrmAgentesIA
{
    /// <summary>Le pasa la charla a una persona (bandeja, push) y se sale de ella.</summary>
    public static class CrmAgenteIAPase
    {
        /// <summary>
        /// Prepended to the trimmed reason in the message that the handoff posts to the ticket.
        /// </summary>
        public const string Marca = "[Pase] ";

        /// <summary>
        /// motivo is trimmed without a null check, so callers must pass a non-null reason.
        /// </summary>
        public static async Task PasarAsync(IServiceProvider sp, string alias,
            CrmAgenteIADTO agente, int ticket, string motivo)
        {
            ICRMTicketsService tickets = sp.GetRequiredService<ICRMTicketsService>();
            await tickets.EnviarMensajeDeAgenteIAAsync(alias, ticket, Marca + motivo.Trim(), agente.AgenteCrm, true);
            // The agent is released only after the message is posted; if posting throws, the agent
            // stays on the ticket and no push is sent.
            await tickets.SoltarAgenteIAAsync(alias, ticket, agente.AgenteCrm);

            try
            {
                // Notifies agents with the agent's name in the title, the reason as the body, a
                // link to the ticket's chat and a tag built from the ticket number.
                await sp.GetRequiredService<ICrmWebPushService>().NotificarAgentesAsync(alias,
                    agente.Nombre + " pasa una charla", motivo.Trim(),
                    $"/crm/chat?ticket={ticket}", $"crm-pase-{ticket}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation still propagates, but any other failure is only logged, because the
                // message and the release have already happened and are not undone.
                MyLogger.logger.Warning(ex, "Agentes del CRM: no se pudo avisar el pase del ticket {Ticket} ({Alias})",
                    ticket, alias);
            }
        }
    }

    /// <summary>
    /// Herramienta de un agente del CRM. A diferencia de un agente de WhatsApp IA, el turno no tiene un
    /// teléfono y un caller: trae la cuenta y el ticket del contacto que lo abrió.
    /// </summary>
    public abstract class CrmAgenteIAHerramienta : ICrmAgenteIAHerramienta
    {
        public abstract string Clave { get; }
        public abstract IReadOnlyCollection<string> Propositos { get; }
        public abstract ToolDescriptor Descriptor { get; }

        /// <summary>
        /// Subclasses do the real work here; it is called only through ExecuteAsync, which adds the
        /// locking, the trace line and the catch-all error.
        /// </summary>
        protected abstract Task<ToolResult> EjecutarAsync(JsonElement arguments, CancellationToken ct);

        protected CrmAgenteIAHerramienta(CrmAgenteIATurno turno) => Turno = turno;

        protected CrmAgenteIATurno Turno { get; }

        /// <summary>
        /// Logs the cause and queues "No se pudo &lt;que&gt;: &lt;message&gt;" in Turno.Fallas, but
        /// the result given to the model hides the cause and asks it to hand off; for example que
        /// "buscar en el catálogo" queues "No se pudo buscar en el catálogo: " plus the exception
        /// message.
        /// </summary>
        protected ToolResult NoSePudo(string que, Exception ex)
        {
            MyLogger.logger.Warning("Agentes del CRM: no se pudo {Que} en el ticket {Ticket} de {Alias}: {Motivo}",
                que, Turno.Ticket, Turno.Alias, ex.Message);
            Turno.Fallas.Enqueue("No se pudo " + que + ": " + ex.Message);

            return ToolResult.Error("No se pudo " + que +
                ". No le cuentes por qué ni qué falló por dentro: decile que una persona lo va a ver y pasale la charla a una persona.");
        }

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // Only tools whose descriptor is in the Mutation category take the Escritura lock;
            // read-only tools run without waiting on it.
            bool escribe = Descriptor.Category == ToolCategory.Mutation;
            if (escribe)
            {
                // The wait sits outside the try, so a cancelled wait never reaches the finally and
                // never releases a slot it did not acquire.
                await Turno.Escritura.WaitAsync(cancellationToken);
            }

            try
            {
                ToolResult resultado = await EjecutarAsync(arguments, cancellationToken);
                // Each completed call leaves one trace line, "name: ok" or "name: falló", based on
                // IsError.
                Turno.Trazas.Enqueue(Descriptor.Name + ": " + (resultado.IsError ? "falló" : "ok"));
                return resultado;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is rethrown; any other exception becomes a trace entry plus a
                // generic error result instead of bubbling up.
                MyLogger.logger.Warning(ex, "Agentes del CRM: falló la herramienta {Tool} ({Alias})",
                    Descriptor.Name, Turno.Alias);
                Turno.Trazas.Enqueue(Descriptor.Name + ": falló");
                return ToolResult.Error("La consulta falló en el sistema: decile al contacto que una persona lo va a ver y pasale la charla a una persona.");
            }
            finally
            {
                if (escribe)
                {
                    // Released in finally, so an acquired slot is returned on success, on error
                    // results and on exceptions alike.
                    Turno.Escritura.Release();
                }
            }
        }

        /// <summary>
        /// Builds a JSON Schema object; "required" is added only when names are given, so
        /// Esquema(props, "texto") yields type object, the properties and required ["texto"].
        /// </summary>
        protected static JsonObject Esquema(JsonObject propiedades, params string[] requeridos)
        {
            var esquema = new JsonObject { ["type"] = "object", ["properties"] = propiedades };
            if (requeridos.Length > 0)
            {
                esquema["required"] = new JsonArray(requeridos.Select(r => (JsonNode)JsonValue.Create(r)!).ToArray());
            }
            return esquema;
        }
    }

    /// <summary>Lo que el CRM tiene cargado que un contacto puede preguntar: el catálogo con precios y stock.</summary>
    public sealed class CrmAgenteIABuscarCatalogo : CrmAgenteIAHerramienta
    {
        private ICrmVentasService ventas;
        private ISabioDbContextFactory dbFactory;

        public CrmAgenteIABuscarCatalogo(CrmAgenteIATurno turno, ICrmVentasService ventas,
            ISabioDbContextFactory dbFactory) : base(turno)
        {
            this.ventas = ventas;
            this.dbFactory = dbFactory;
        }

        public override string Clave => "buscar_catalogo";

        // Hasta donde llega un agente de ventas y soporte: lee el catálogo y le pasa una charla a una persona.
        public override IReadOnlyCollection<string> Propositos { get; } = new[] { "ventas", "soporte" };

        /// <summary>
        /// Read-only category, so this tool never takes the write lock; its result is capped at
        /// 4000 characters with a 40-second timeout.
        /// </summary>
        public override ToolDescriptor Descriptor { get; } = new ToolDescriptor
        {
            Name = "buscar_catalogo",
            Description = "Busca artículos en el catálogo de la empresa (por palabras, marca o código) y devuelve código, descripción, el\r\n" +
                "precio con IVA para este contacto y si hay stock. Si no encuentra, probá con menos palabras, en singular o con un\r\n" +
                "sinónimo (1 litro es 1000 cc) antes de decir que no hay.",
            ParametersSchema = Esquema(new JsonObject
            {
                ["texto"] = new JsonObject { ["type"] = "string", ["description"] = "Lo que busca el contacto." },
                ["max"] = new JsonObject { ["type"] = "integer", ["description"] = "Cuántos devolver (1 a 8, por defecto 5)." },
            }, "texto"),
            Category = ToolCategory.ReadOnly,
            RequiredCapability = "agent.crm-agente",
            Limits = new ToolLimits(MaxResultChars: 4000, TimeoutSeconds: 40),
        };

        /// <summary>
        /// Larger than the highest max of 8; rows lost to empty or repeated codes and to the price
        /// filter come out of this pool of search results.
        /// </summary>
        private const int Candidatos = 30;

        protected override async Task<ToolResult> EjecutarAsync(JsonElement arguments, CancellationToken ct)
        {
            string? texto = ToolArguments.GetString(arguments, "texto")?.Trim();
            if (string.IsNullOrWhiteSpace(texto))
            {
                return ToolResult.Error("Falta qué buscar.");
            }

            // A missing max becomes 5, then the value is clamped: 0 becomes 1 and 20 becomes 8.
            int max = Math.Clamp(ToolArguments.GetInt(arguments, "max") ?? 5, 1, 8);

            BuscadorArticulosComprobanteResponseDTO respuesta;
            try
            {
                // Only InvalidOperationException and UnauthorizedAccessException go through
                // NoSePudo; other exceptions reach the generic handler in ExecuteAsync.
                respuesta = await ventas.ArticulosAsync(Turno.Alias, new BuscadorArticulosComprobanteRequestDTO
                {
                    Query = texto,
                    PageSize = Candidatos,
                    ConRubros = true,
                    ConMarca = true,
                    ConTipos = true,
                }, ct);
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                return NoSePudo("buscar en el catálogo", ex);
            }

            // Código → ficha, sin repetidos y sin artículos sin código.
            Dictionary<string, ProductoDTO> porCodigo = respuesta.Items
                .Where(i => !string.IsNullOrWhiteSpace(i.CODART))
                .GroupBy(i => i.CODART!.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Grouping is case-insensitive after trimming, so "ab1" and "AB1 " collapse into one
            // key and the first item of the group is kept.
            List<string> codigos = porCodigo.Keys.ToList();
            if (codigos.Count == 0)
            {
                // An empty search is an Ok result, not an error, and names the searched text.
                return ToolResult.Ok("No encontré artículos para «" + texto + "».");
            }

            // Si el contacto es de una sola empresa, el precio sale con la cuenta de esa empresa.
            int cuenta = Turno.Cuenta;
            await using (var db = dbFactory.CreateDbContext(Turno.Alias))
            {
                List<int>? empresas = await CrmEmbudoService.EmpresasDelContactoAsync(db, Turno.Cuenta, ct);
                // A contact in exactly one company is priced with that company's account; zero
                // companies, several or a null list keep Turno.Cuenta.
                if (empresas is { Count: 1 })
                {
                    cuenta = empresas[0];
                }
            }

            // Each distinct code is priced for a quantity of 1, using the account chosen above.
            List<CrmCotizarPrecioDTO> precios = await ventas.PreciosAsync(Turno.Alias, new CrmCotizarPreciosPedidoDTO
            {
                Cuenta = cuenta,
                Renglones = codigos.Select(c => new CrmCotizarRenglonDTO { Codart = c, Cantidad = 1m }).ToList(),
            }, ct);

            // Un precio de cero sirve para tildar un combo o una promo en el pedido, no para venderlo.
            List<CrmCotizarPrecioDTO> enVenta = precios.Where(p => p.Error != null || p.PrecioFinal > PrecioMinimo).ToList();
            // An empty enVenta means every row came back without an error and at or below
            // PrecioMinimo, so all of precios go to the no-price listing.
            if (enVenta.Count == 0)
            {
                return SinPrecioCargado(precios, porCodigo, max);
            }

            // Con stock primero y con error al final.
            List<CrmCotizarPrecioDTO> salida = enVenta
                .OrderBy(p => p.Error != null ? 2 : HayStock(p) ? 0 : 1)
                .Take(max)
                .ToList();

            // salida is ordered with key 0 for rows with stock, 1 for rows without stock and 2 for
            // rows with an error; OrderBy is stable, so the pricing order is kept within each
            // group.
            var sb = new StringBuilder();
            foreach (CrmCotizarPrecioDTO p in salida)
            {
                sb.Append($"• {p.Codart} · {p.Descripcion}");
                // Description comes from the pricing row, and rubro, tipo and marca come from the
                // search item, looked up case-insensitively by code.
                if (porCodigo.TryGetValue(p.Codart, out ProductoDTO? articulo))
                {
                    string detalle = Detalle(articulo);
                    if (detalle.Length > 0)
                    {
                        sb.Append($" ({detalle})");
                    }
                }

                if (p.Error != null)
                {
                    sb.Append(" (sin precio por acá)");
                }
                else
                {
                    sb.Append($" · {WiaTexto.Plata(p.PrecioFinal)} con IVA");
                    // When SinStock is true, no stock text is added, and HayStock counts the row
                    // as available.
                    if (!p.SinStock)
                    {
                        sb.Append(p.StockDisponible > 0 ? " · hay stock" : " · sin stock");
                    }
                }
                sb.Append('\n');
            }

            // Both checks look at all of enVenta, not only the rows shown: no stock anywhere asks
            // for a new search; otherwise extra hidden rows ask the model to narrow down.
            if (!enVenta.Any(HayStock))
            {
                sb.Append("Nada de esto tiene stock. Antes de decirlo, buscá de nuevo con otras palabras (menos palabras, sin la unidad de la medida).\n");
            }
            else if (enVenta.Count > salida.Count)
            {
                sb.Append("Hay más resultados: si no es lo que busca, preguntale la marca, el modelo o la medida y buscá de nuevo.\n");
            }

            // TrimEnd drops the final newline left by the loop or the footer.
            return ToolResult.Ok(sb.ToString().TrimEnd());
        }

        /// <summary>Nada de lo que coincide tiene un precio cargado: lo lista sin importes y pide pasar la charla.</summary>
        private static ToolResult SinPrecioCargado(List<CrmCotizarPrecioDTO> sinPrecio,
            Dictionary<string, ProductoDTO> porCodigo, int max)
        {
            var sb = new StringBuilder();

            // Every row here had no error and a price at or below PrecioMinimo, so no amounts are
            // written, only code, description and detail.
            foreach (CrmCotizarPrecioDTO p in sinPrecio.Take(max))
            {
                sb.Append($"• {p.Codart} · {p.Descripcion}");
                if (porCodigo.TryGetValue(p.Codart, out ProductoDTO? articulo))
                {
                    string detalle = Detalle(articulo);
                    if (detalle.Length > 0)
                    {
                        sb.Append($" ({detalle})");
                    }
                }
                sb.Append('\n');
            }

            // With max 5 and 7 rows, five are listed and this note says there are more variants.
            if (sinPrecio.Count > max)
            {
                sb.Append("Hay más variantes en el catálogo: esto es una parte.\n");
            }

            sb.Append("Estos artículos existen pero no tienen un precio cargado. No digas que no hay ni des un importe. Si pide precio, stock o ")
                .Append("presupuesto, pasá la charla a una persona con lo que quiere (cantidad, variante, plazo).");

            return ToolResult.Ok(sb.ToString());
        }

        /// <summary>
        /// True for error-free rows that have SinStock set or a positive StockDisponible; rows with
        /// an error never count as in stock.
        /// </summary>
        private static bool HayStock(CrmCotizarPrecioDTO p) => p.Error == null && (p.SinStock || p.StockDisponible > 0m);

        /// <summary>Rubro, tipo y marca del artículo, recortados y sin repetir.</summary>
        private static string Detalle(ProductoDTO a)
            => string.Join(", ", new[] { a.NOMRUB, a.NOMTIP, a.NOMMAR }
                .Select(t => t?.Trim()).Where(t => !string.IsNullOrEmpty(t)).Distinct());

        /// <summary>Por debajo de esto no es un precio que le cobres a nadie: son los combos y las promos.</summary>
        internal const decimal PrecioMinimo = 0.01m;
    }

    /// <summary>
    /// Le pasa la charla a una persona del equipo: avisa en la bandeja del CRM y por push, le deja al
    /// contacto la marca en la charla, suelta al agente y deja que el turno no mande nada más.
    /// </summary>
    public sealed class CrmAgenteIAPasarAPersona : CrmAgenteIAHerramienta
    {
        /// <summary>
        /// Used inside PasarAsync to resolve the tickets and push services.
        /// </summary>
        private IServiceProvider sp;

        public CrmAgenteIAPasarAPersona(CrmAgenteIATurno turno, IServiceProvider sp) : base(turno)
        {
            this.sp = sp;
        }

        public override string Clave => "pasar_a_persona";

        // Todos: hasta el que responde a los clientes le pasa la charla a una persona cuando le toca.
        public override IReadOnlyCollection<string> Propositos { get; } = CrmAgenteIAPropositos.Todos;

        /// <summary>
        /// The Mutation category makes calls take the Escritura lock, so two calls in the same turn
        /// cannot both pass the PasoAPersona check before it is set.
        /// </summary>
        public override ToolDescriptor Descriptor { get; } = new ToolDescriptor
        {
            Name = "pasar_a_persona",
            Description = "Le pasa la charla a una persona del equipo: cuando no podés resolverlo con tus herramientas, el contacto lo pide,\r\n" +
                "está enojado o es un reclamo. Después de pasarla no contestás más en esta charla: si lo podés contestar vos con lo\r\n" +
                "que sabés, no la pases. Escribí un resumen corto para la persona (qué quiere y lo que ya le dijiste). Después\r\n" +
                "avisale al contacto que una persona lo va a seguir.",
            ParametersSchema = Esquema(new JsonObject
            {
                ["resumen"] = new JsonObject { ["type"] = "string", ["description"] = "Para la persona: qué quiere el contacto y lo que ya se habló." },
            }, "resumen"),
            Category = ToolCategory.Mutation,
            RequiredCapability = "agent.crm-agente",
            Limits = new ToolLimits(MaxResultChars: 500, TimeoutSeconds: 30),
        };

        protected override async Task<ToolResult> EjecutarAsync(JsonElement arguments, CancellationToken ct)
        {
            if (Turno.PasoAPersona)
            {
                // A repeated call is an Ok result that sends nothing again.
                return ToolResult.Ok("Ya se la pasaste a una persona.");
            }

            string? resumen = ToolArguments.GetString(arguments, "resumen")?.Trim();
            if (string.IsNullOrWhiteSpace(resumen))
            {
                return ToolResult.Error("Falta el resumen para la persona.");
            }

            // If PasarAsync throws, PasoAPersona stays false and the base handler returns its
            // generic error.
            await CrmAgenteIAPase.PasarAsync(sp, Turno.Alias, Turno.Agente, Turno.Ticket, resumen);
            // Set only after the handoff succeeded, so later calls in this turn are no-ops.
            Turno.PasoAPersona = true;

            // The result tells the model that it no longer answers in this chat and what to say to
            // the contact.
            return ToolResult.Ok("Listo: una persona del equipo sigue la charla y vos ya no contestás más acá. " +
                "Avisale al contacto, con amabilidad, que lo van a atender, sin ofrecerle nada más ni pedirle que te siga contando.");
        }
    }
}
