/*
 * Reads the purchase vouchers attached to an agent turn and sends their decoded bytes to the
 * invoice-loading service as one batch. It then turns the readings into text for the agent, plus a
 * small metadata dictionary. ExecuteAsync refuses turns that consult another company, keeps only
 * image and document attachments, decodes them and calls LeerLoteAsync. RenderLote then chooses
 * either the detailed single-voucher view (Render) or a summary of the batch split into loadable
 * and rejected vouchers. Both views share the helpers for candidate invoices, purchase-order
 * validation and supplier origins. Both end with a "Puede continuar" line that is chosen from
 * PuedeContinuar and PuedeDarDeAlta.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lee el o los comprobantes de compra que el usuario adjuntó a este turno, extrae los datos
/// y corre los controles de carga, dejando el resumen listo para imputar_comprobante.
/// </summary>
public sealed class LeerComprobanteTool : IAgentTool
{
    /// <summary>
    /// Tool name that the descriptor is registered under; the model calls the tool by this string.
    /// </summary>
    public const string ToolName = "leer_comprobante";

    /// <summary>
    /// Service that does the actual reading and the load controls; only ExecuteAsync uses it, and
    /// the tool keeps no other state between calls.
    /// </summary>
    private readonly ICargaFacturaIAService _carga;

    /// <summary>
    /// Builds the descriptor once per instance; the description, schema, capability and limits
    /// never change after construction.
    /// </summary>
    public LeerComprobanteTool(ICargaFacturaIAService carga)
    {
        // The Description text is guidance for the model, and the schema exposes a single optional
        // boolean, releer. Limits cap the result at 20000 characters and the call at 300 seconds,
        // which matters for long batches rendered by RenderLote.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Lee los comprobantes de compra que el usuario adjuntó (PDF, foto o zip): decodifica el\r\nQR de ARCA si está, extrae cabecera e importes, y corre cuatro controles: que sea un\r\ncomprobante, que esté emitido al CUIT de la empresa, que el gasto sea plausible, y que\r\nno esté ya cargado. Corta euros, reales u otras monedas que no sean pesos o\r\ndólares argentinos, y los dólares sin CAE de ARCA (exterior).\r\n\r\nSi hay varios adjuntos (o un zip), los lee todos en un lote. Los que se pueden cargar\r\nquedan listos para `imputar_comprobante`; los que no, vienen con el motivo. No pares\r\nel lote porque uno falle.\r\n\r\nNecesita al menos un archivo adjunto. Si ninguno es un comprobante, te lo dice con el\r\nmotivo: decíselo al usuario y paramá. Si todavía no mandó nada, pedíselo en vez de\r\nllamar acá.\r\n\r\nEsta herramienta es la primera mitad del especialista de carga de facturas. Si tenés\r\n`llamar_specialist` y ese especialista está en la lista, delegale el pedido entero.\r\n\r\nNo imputa artículos ni deja borrador: eso lo hace `imputar_comprobante` después. Si el\r\nproveedor no está y hay CUIT de 11 dígitos, `imputar_comprobante` lo da de alta antes de\r\narmar el borrador: no hace falta llamar a `alta_proveedor` aparte.\r\n\r\nAdemás trae, cuando aplica: los orígenes con saldo del proveedor (si dice «ninguno», no\r\nconsultes reglas aparte), las facturas a las que se puede aplicar una nota sin asociada, y\r\nla comparación con la orden de compra que cita el papel, con su veredicto ya calculado.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["releer"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] =
                            "True sólo si el usuario pide volver a leer los papeles. Con los mismos archivos, la lectura anterior se reusa sola.",
                    },
                },
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.carga.facturas",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 20000, TimeoutSeconds: 300),
        };

        // Assigned after the descriptor, but nothing in the constructor reads it, so the order has
        // no effect.
        _carga = carga;
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Fixed label that ignores the arguments, so a batch of several files shows the same singular
    /// text.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Leyendo el comprobante adjunto";

    /// <summary>
    /// Guards the turn, decodes the attachments, reads them all in one service call, and returns
    /// either an error or the rendered text with counters.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // A voucher is always loaded into the session's company, so a turn consulting another
        // company's data is refused before any attachment is decoded.
        if (context.Principal.ConsultaOtraEmpresa)
        {
            return ToolResult.Error(
                $"Este turno está consultando la empresa '{context.Principal.AliasDatos}', pero una factura se carga " +
                "siempre en la empresa de la sesión. Volvé a la empresa propia.");
        }

        // Attachments of any other kind are dropped here without a message, unless that leaves
        // nothing at all.
        var comprobantes = context.Attachments
            .Where(a => a.Kind is AgentAttachmentKind.Image or AgentAttachmentKind.Document)
            .ToList();

        if (comprobantes.Count == 0)
        {
            // The two messages separate "attached something unreadable" from "attached nothing",
            // so the agent knows what to ask the user for.
            return ToolResult.Error(context.Attachments.Count > 0
                ? "El usuario adjuntó algo, pero no se puede leer como comprobante (hace falta PDF, imagen o un zip). " +
                  "Pedile la factura como la manda el proveedor."
                : "No hay ningún comprobante adjunto en este turno. Pedile al usuario que suba la factura.");
        }

        // Keeps each attachment's bytes together with its file name, in the same order as the
        // filtered attachments.
        var archivos = new List<(byte[] Bytes, string Nombre)>();
        foreach (var a in comprobantes)
        {
            try
            {
                // Base64 content is decoded here, so the service always receives raw bytes.
                archivos.Add((Convert.FromBase64String(a.Base64Content), a.FileName));
            }
            catch (FormatException)
            {
                // Invalid Base64 does not abort the batch: the file stays in the list with an
                // empty byte array, so the service still sees every attachment by name.
                archivos.Add((Array.Empty<byte>(), a.FileName));
            }
        }

        var emit = context.Emitter;
        // releer is true only when the argument is exactly true; a missing or false value lets the
        // service reuse an earlier reading of the same files. The session company alias (not
        // AliasDatos), the user and the turn's emitter are passed along.
        List<CargaFacturaLecturaDTO> lecturas = await _carga
            .LeerLoteAsync(archivos, context.Principal.Alias, context.Principal.Usuario, emit, cancellationToken,
                releer: ToolArguments.GetBool(arguments, "releer") == true)
            .ConfigureAwait(false);

        // An empty result from the service is the only case in which a batch as a whole becomes an
        // error.
        if (lecturas.Count == 0)
            return ToolResult.Error("No se pudo leer ningún comprobante.");

        // A single failed reading becomes a tool error with the service's message. With two or
        // more files, failures are reported inside the text instead, so one bad file never stops
        // the batch.
        if (lecturas.Count == 1 && !lecturas[0].Success)
            return ToolResult.Error(lecturas[0].Error ?? "No se pudo leer el comprobante.");

        // Counts the readings marked PuedeContinuar. For example, 3 files with 2 loadable ones
        // give archivos 3, viables 2, puedeContinuar true; esComprobante is true if any reading
        // was recognised as a voucher.
        var viables = lecturas.Count(l => l.PuedeContinuar);

        return ToolResult.Ok(RenderLote(lecturas), new Dictionary<string, object?>
        {
            ["archivos"] = lecturas.Count,
            ["viables"] = viables,
            ["puedeContinuar"] = viables > 0,
            ["esComprobante"] = lecturas.Any(l => l.EsComprobante),
        });
    }

    /// <summary>
    /// Un adjunto se resume como siempre. Dos o más se resumen en dos secciones: los que se
    /// cargan y los que no, con su motivo; después, por factura, las candidatas y la orden de
    /// compra que necesita el que imputa.
    /// </summary>
    private static string RenderLote(List<CargaFacturaLecturaDTO> lecturas)
    {
        // One reading keeps the full detailed view, so a lone attachment looks the same whether or
        // not batching exists.
        if (lecturas.Count == 1)
            return Render(lecturas[0]);

        var sb = new StringBuilder();
        // The split on PuedeContinuar puts every reading in exactly one of the two lists, so the
        // section counts always add up to the header count.
        var viables = lecturas.Where(l => l.PuedeContinuar).ToList();
        var descartados = lecturas.Where(l => !l.PuedeContinuar).ToList();

        sb.Append("## Lectura del lote (").Append(lecturas.Count).Append(" archivos)\n\n");

        if (viables.Count > 0)
        {
            sb.Append("### Se pueden cargar (").Append(viables.Count).Append(")\n");
            foreach (var l in viables)
                sb.Append("- ").Append(LineaCorta(l)).Append('\n');
            sb.Append('\n');
        }

        if (descartados.Count > 0)
        {
            sb.Append("### No se cargan (").Append(descartados.Count).Append(")\n");
            foreach (var l in descartados)
                sb.Append("- ").Append(LineaCorta(l)).Append(" — ").Append(Motivo(l)).Append('\n');
            sb.Append('\n');
        }

        // Los orígenes son del proveedor, no de una factura: con un lote salen una sola vez.
        var conOrigenes = lecturas.FirstOrDefault(l => l.OrigenesConsultados);
        // Only the first reading that consulted origins is printed, under the assumption stated
        // above that all readings in the batch share those origins.
        if (conOrigenes != null) AgregarOrigenes(sb, conOrigenes);

        // Por factura, cada una con sus candidatas y su orden de compra.
        foreach (var l in lecturas.Where(l => l.ValidacionOc != null || l.CandidatasAsociado.Count > 0))
        {
            sb.Append("\n#### ").Append(LineaCorta(l)).Append('\n');
            AgregarCandidatas(sb, l);
            AgregarOrdenDeCompra(sb, l);
        }

        sb.Append('\n');
        // True when some rejected voucher fails only because the supplier is missing and can be
        // created from the paper.
        bool conAlta = descartados.Any(PuedeDarDeAlta);
        sb.Append("Puede continuar: ");
        // Loadable vouchers take precedence: when any exist, the closing line points to
        // imputar_comprobante even if others still need a supplier created.
        if (viables.Count > 0)
            sb.Append("sí → llamá a imputar_comprobante (arma un borrador por cada una viable)");
        else if (conAlta)
            sb.Append("no todavía → llamá a imputar_comprobante: da de alta al proveedor con los datos del papel " +
                      "y arma el borrador en el mismo paso");
        else
            sb.Append("no");

        return sb.ToString();
    }

    private static string Render(CargaFacturaLecturaDTO l)
    {
        var sb = new StringBuilder();
        sb.Append("## Lectura del comprobante\n\n");
        // Shows the detected type together with the voucher code and letter, as read from the
        // paper.
        sb.Append("- Tipo: ").Append(l.TipoDetectado).Append(" (").Append(l.CodigoComprobante).Append(' ').Append(l.Letra).Append(")\n");
        sb.Append("- Número: ").Append(l.NroComprobanteManual).Append('\n');
        sb.Append("- Fecha: ").Append(l.FechaEmision?.ToString("dd/MM/yyyy") ?? "sin fecha").Append('\n');
        // Falls back to the CUIT when no company name was read, so the CUIT can appear twice on
        // this line.
        sb.Append("- Emisor: ").Append(string.IsNullOrWhiteSpace(l.RazonEmisor) ? l.CuitEmisor : l.RazonEmisor)
          .Append(" (").Append(l.CuitEmisor).Append(")\n");
        // Un remito no trae total: se avisa que se arma como remito de compra.
        if (l.EsRemito) sb.Append("- Es un REMITO del proveedor: se arma como remito de compra aplicado a la orden de compra.\n");
        else sb.Append("- Total: ").Append(l.FormatearImporte(l.Total)).Append('\n');

        // Exchange rate lines are shown only for foreign-currency invoices; a remito has no total,
        // so no rate is needed.
        if (l.EsExtranjera && !l.EsRemito)
        {
            sb.Append("- Cotización: ")
              .Append(l.SinCotizacion
                  ? "no hay (ni en el papel ni en el sistema a la fecha)"
                  : $"{l.Cotizacion:0.####}, {l.OrigenCotizacion}")
              .Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(l.OrdenCompra))
            sb.Append("- Orden de compra que cita: ").Append(l.OrdenCompra).Append('\n');
        if (l.Remitos.Count > 0)
            sb.Append("- Remitos que cita: ").Append(string.Join(", ", l.Remitos)).Append('\n');

        // Tells whether the data came from the ARCA QR or from reading the image or text, which
        // indicates how reliable the figures are.
        sb.Append("- Datos: ").Append(l.QrPresente ? "QR de ARCA" : "visión / texto").Append('\n');
        sb.Append("- Emitido a la empresa: ").Append(l.EmitidoALaEmpresa ? "sí" : "NO — " + l.MotivoDestinatario).Append('\n');
        sb.Append("- Proveedor en el ERP: ")
          .Append(l.ProveedorNuevo ? "no está; hay que darlo de alta" : $"{l.CuentaProveedor} {l.NombreProveedor}")
          .Append('\n');
        sb.Append("- Ya cargado: ").Append(l.YaCargado ? $"sí, asiento {l.AsientoExistente}" : "no").Append('\n');

        if (l.FueraDeAlcance)
            sb.Append("- Fuera de alcance: ").Append(l.MotivoAlcance).Append('\n');

        if (!l.AritmeticaOk && !string.IsNullOrWhiteSpace(l.AdvertenciaAritmetica))
            sb.Append("- Aritmética: ").Append(l.AdvertenciaAritmetica).Append('\n');

        if (l.NetoPorAlicuota.Count > 0)
        {
            sb.Append("\n### Alícuotas\n");
            foreach (var a in l.NetoPorAlicuota)
                sb.Append("- ").Append(a.Alicuota.ToString("0.##")).Append("% neto ")
                  .Append(l.FormatearImporte(a.Neto, false)).Append(" IVA ")
                  .Append(l.FormatearImporte(a.Iva, false)).Append('\n');
        }

        if (l.Renglones.Count > 0)
        {
            sb.Append("\n### Renglones leídos (").Append(l.Renglones.Count).Append(")\n");
            // Lists at most the first 20 rows, while the header keeps the full count; with 35 rows
            // the header says 35 and 20 are listed.
            foreach (var r in l.Renglones.Take(20))
                sb.Append("- ").Append(r.Descripcion).Append(" × ").Append(r.Cantidad.ToString("0.##"))
                  .Append(" = ").Append(l.FormatearImporte(r.ImporteNeto, false)).Append('\n');
        }

        if (l.ComprobantesAsociados.Count > 0)
        {
            sb.Append("\n### Comprobantes asociados\n");
            foreach (var c in l.ComprobantesAsociados)
                sb.Append("- tipo ").Append(c.TipoAfip).Append(' ')
                  .Append(c.PuntoVenta.ToString("0000")).Append('-').Append(c.Numero.ToString("00000000")).Append('\n');
        }

        AgregarCandidatas(sb, l);
        AgregarOrigenes(sb, l);
        AgregarOrdenDeCompra(sb, l);

        foreach (var adv in l.Advertencias)
            sb.Append("\n- Advertencia: ").Append(adv);

        // Same three-way choice as the batch view: continue, create the supplier through
        // imputar_comprobante, or stop.
        sb.Append("\n\nPuede continuar: ");
        if (l.PuedeContinuar) sb.Append("sí → llamá a imputar_comprobante");
        else if (PuedeDarDeAlta(l)) sb.Append("no todavía → llamá a imputar_comprobante: da de alta al proveedor " +
                                       "con los datos del papel y arma el borrador en el mismo paso");
        else sb.Append("no");
        // Error and scope reasons are added only on the plain "no" path; when the supplier can be
        // created they would contradict the suggested next step.
        if (!l.PuedeContinuar && !PuedeDarDeAlta(l) && !string.IsNullOrWhiteSpace(l.Error)) sb.Append(" — ").Append(l.Error);
        if (!l.PuedeContinuar && !PuedeDarDeAlta(l) && !string.IsNullOrWhiteSpace(l.MotivoAlcance)) sb.Append(" — ").Append(l.MotivoAlcance);
        // Cuando no está emitida a la empresa, además se dice la razón.
        if (!l.PuedeContinuar && !l.EmitidoALaEmpresa) sb.Append(" — ").Append(l.MotivoDestinatario);

        return sb.ToString();
    }

    /// <summary>
    /// Las facturas a las que se puede aplicar una nota sin asociada. El usuario elige con
    /// <c>elegir</c>, y la respuesta se pasa a imputar_comprobante como <b>asiento_asociado</b>.
    /// Con una sola candidata se ofrece además cargarla sin aplicar.
    /// </summary>
    private static void AgregarCandidatas(StringBuilder sb, CargaFacturaLecturaDTO l)
    {
        // Without candidates nothing is written, not even the heading.
        if (l.CandidatasAsociado.Count == 0) return;
        sb.Append("\n### Facturas a las que se puede aplicar\n");
        sb.Append("El papel no trae una factura asociada grabada. No la apliques por tu cuenta: preguntá con `elegir` ")
          .Append("(id = asiento; texto = número · fecha · total; con una sola candidata, sumá la opción de cargarla sin aplicar) ")
          .Append("y seguí a imputar_comprobante con asiento_asociado en esta misma corrida.\n");
        foreach (var c in l.CandidatasAsociado)
        {
            sb.Append("- asiento ").Append(c.Asiento).Append(" · ").Append(c.Numero).Append(" · ")
              .Append(c.Fecha.ToString("dd/MM/yyyy")).Append(" · total ")
              .Append(l.FormatearImporte(c.Total, false))
              .Append(c.Saldo > 0 ? " · saldo " + l.FormatearImporte(c.Saldo, false) : " · cancelada (la nota iría a cuenta)")
              .Append('\n');
        }
    }

    /// <summary>
    /// Lo que el sistema dijo de la orden de compra que cita el papel: veredicto, OC citada y
    /// en el sistema, monedas, comparación de importes, detalle y aviso de cancelación.
    /// </summary>
    internal static void AgregarOrdenDeCompra(StringBuilder sb, CargaFacturaLecturaDTO l)
    {
        // Without an OC validation nothing is written; the batch view relies on this when it calls
        // both helpers together.
        var oc = l.ValidacionOc;
        if (oc == null) return;

        sb.Append("\n### Orden de compra\n");

        // Any state other than the two known values, including null, is shown as pending, so the
        // agent never sees a raw internal state.
        var veredicto = oc.Estado switch
        {
            "coincide" => "coincide",
            "difiere" => "difiere",
            _ => "pendiente de validar",
        };
        sb.Append("- Veredicto: ").Append(veredicto).Append(" (repetilo tal cual; no lo recalcules)\n");

        if (!string.IsNullOrWhiteSpace(oc.OcPapel))
            sb.Append("- OC citada en el papel: ").Append(oc.OcPapel).Append('\n');

        // The system-side OC line is printed only when Numint is positive; date and currency are
        // each added only when present.
        if (oc.Numint > 0)
        {
            sb.Append("- OC en el sistema: ").Append(oc.Oc)
              .Append(oc.FechaOc is DateTime f ? " del " + f.ToString("dd/MM/yyyy") : "")
              .Append(string.IsNullOrWhiteSpace(oc.MonedaOc) ? "" : ", en " + oc.MonedaOc)
              .Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(oc.MonedaFactura))
            sb.Append("- Factura: en ").Append(oc.MonedaFactura).Append('\n');

        // Netos y totales de factura y OC en la moneda de comparación.
        var monedaCmp = oc.MonedaComparacion;
        // Amounts are compared only when a comparison currency is set and at least one OC amount
        // is nonzero; with both OC amounts at zero the comparison is skipped.
        if (!string.IsNullOrWhiteSpace(monedaCmp) && (oc.NetoOc != 0m || oc.TotalOc != 0m))
        {
            // Cultura fija para el formato de los importes.
            var cultura = System.Globalization.CultureInfo.GetCultureInfo("es-AR");
            sb.Append("- Comparado en ").Append(monedaCmp)
              .Append(": neto ").Append(oc.NetoFactura.ToString("N2", cultura)).Append(" (factura) / ")
              .Append(oc.NetoOc.ToString("N2", cultura)).Append(" (OC); total ")
              .Append(oc.TotalFactura.ToString("N2", cultura)).Append(" (factura) / ")
              .Append(oc.TotalOc.ToString("N2", cultura)).Append(" (OC)\n");
        }

        // Detail lines from the validation are copied verbatim, one per bullet.
        foreach (var linea in oc.Detalle)
            sb.Append("- ").Append(linea).Append('\n');

        // La cancelación va aparte del veredicto.
        if (!string.IsNullOrWhiteSpace(oc.AvisoCancelacion))
            sb.Append("- Cancelación (aparte del veredicto): ").Append(oc.AvisoCancelacion).Append('\n');
    }

    /// <summary>
    /// Los orígenes con saldo del proveedor (remitos u órdenes de compra). Si se consultaron y
    /// no hay ninguno, se dice igual para que no se busquen por otro lado.
    /// </summary>
    private static void AgregarOrigenes(StringBuilder sb, CargaFacturaLecturaDTO l)
    {
        // Origins that were never looked up produce no output; this is different from looking them
        // up and finding none.
        if (!l.OrigenesConsultados) return;

        // Origins were looked up and none have a balance: the answer says so explicitly and tells
        // the agent not to query rules. This line has no heading of its own.
        if (l.OrigenesConSaldo.Count == 0)
        {
            sb.Append("- Orígenes para aplicar (remitos u órdenes de compra con saldo): ninguno. ")
              .Append("No llames a reglas_comprobante_disponibles ni menciones el tema.\n");
            return;
        }

        sb.Append("\n### Orígenes con saldo para aplicar\n");
        foreach (var o in l.OrigenesConSaldo)
        {
            sb.Append("- origen_numero ").Append(o.Numero).Append(" · ").Append(o.Compro).Append(' ').Append(o.Nrocom)
              .Append(o.Fecha is DateTime f ? " del " + f.ToString("dd/MM/yyyy") : "")
              .Append(" · ").Append(o.Renglones.Count).Append(" renglones con saldo\n");
        }
        // With a single origin, imputar_comprobante picks it by itself; with several, the agent
        // must ask and pass origen_numero.
        sb.Append(l.OrigenesConSaldo.Count == 1
            ? "Hay uno solo: imputar_comprobante lo aplica sin que lo pases.\n"
            : "Hay varios: si el papel no dice cuál, preguntá con `elegir` y pasá origen_numero.\n");
    }

    private static string LineaCorta(CargaFacturaLecturaDTO l)
    {
        // Name falls back from the ERP supplier name to the issuer name read from the paper, then
        // to the file name.
        var quien = !string.IsNullOrWhiteSpace(l.NombreProveedor) ? l.NombreProveedor
                  : !string.IsNullOrWhiteSpace(l.RazonEmisor) ? l.RazonEmisor
                  : l.NombreArchivo;
        // Code, letter and number are shown only when a number was read, so a file with no number
        // shows just the name.
        var nro = string.IsNullOrWhiteSpace(l.NroComprobanteManual)
            ? ""
            : $" {l.CodigoComprobante} {l.Letra} {l.NroComprobanteManual}";
        var fecha = l.FechaEmision is DateTime f ? $" del {f:dd/MM/yyyy}" : "";
        // A zero or negative total is left out, which is also what happens for a remito.
        var total = l.Total > 0 ? " · " + l.FormatearImporte(l.Total) : "";
        // Trim removes the leading space that the number part would leave if the name were ever
        // empty.
        return (quien + nro + fecha + total).Trim();
    }

    /// <summary>
    /// Returns the first failing control in a fixed order: service error, out of scope, not a
    /// voucher, already loaded, not addressed to the company, then supplier missing.
    /// </summary>
    private static string Motivo(CargaFacturaLecturaDTO l)
    {
        if (!string.IsNullOrWhiteSpace(l.Error)) return l.Error;
        if (l.FueraDeAlcance && !string.IsNullOrWhiteSpace(l.MotivoAlcance)) return l.MotivoAlcance;
        if (!l.EsComprobante) return string.IsNullOrWhiteSpace(l.MotivoComprobante)
            ? "no parece un comprobante fiscal"
            : l.MotivoComprobante;
        if (l.YaCargado) return "ya está cargado";
        if (!l.EmitidoALaEmpresa) return string.IsNullOrWhiteSpace(l.MotivoDestinatario)
            ? "no está emitido a la empresa"
            : l.MotivoDestinatario;
        // Proveedor afuera: se distingue si se lo puede dar de alta con este mismo adjunto
        // o si falta el CUIT.
        if (l.ProveedorNuevo || l.CuentaProveedor <= 0)
            return PuedeDarDeAlta(l)
                ? "el proveedor no está dado de alta → imputar_comprobante lo da de alta y lo carga"
                : "el proveedor no está en CUENTAS (falta el CUIT del emisor)";

        // Reached only when PuedeContinuar is false and none of the checked conditions explains
        // why.
        return "no se puede cargar";
    }

    // imputar_comprobante da de alta al proveedor cuando sólo falta la cuenta y hay CUIT de 11 dígitos.
    private static bool PuedeDarDeAlta(CargaFacturaLecturaDTO l) =>
        (l.ProveedorNuevo || l.CuentaProveedor <= 0)
        && l.EsComprobante && !l.FueraDeAlcance && !l.YaCargado && l.EmitidoALaEmpresa
        && (l.CuitEmisor ?? string.Empty).Count(char.IsDigit) == 11;
}
