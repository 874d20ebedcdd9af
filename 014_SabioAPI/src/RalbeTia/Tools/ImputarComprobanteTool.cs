/*
 * Turns the invoice readings left earlier in the turn into an unsaved draft for the chat card.
 * ExecuteAsync rejects turns that query another company, then asks
 * ICargaFacturaIAService.ImputarAsync for a preview. A preview holds a primary document plus the
 * extra documents in Otras and the skipped ones in Omitidas. The preview is stored in
 * RalbeTiaPropuestaStore first, so its proposal id can go into both the single Quantity fact that
 * carries the whole batch and the returned metadata. The static Render and AgregarConciliacion
 * only write the model-facing markdown into a StringBuilder.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Services.Domain;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

// Segunda mitad de la carga de facturas: toma las lecturas del turno
// (`leer_comprobante` + `alta_proveedor`), imputa cada importe a un artículo del
// catálogo y deja un borrador sin grabar (la tarjeta del chat). La imputación y el
// borrador los arma `ICargaFacturaIAService`.
//
// Crea artículos: cero.
public sealed class ImputarComprobanteTool : IAgentTool
{
    public const string ToolName = "imputar_comprobante";

    /// <summary>
    /// Builds the imputation and the preview; this tool only relays the two optional arguments and
    /// the caller's identity.
    /// </summary>
    private readonly ICargaFacturaIAService _carga;
    /// <summary>
    /// Keeps the preview under an id so the stored draft and the emitted card refer to the same
    /// proposal.
    /// </summary>
    private readonly RalbeTiaPropuestaStore _propuestas;

    public ImputarComprobanteTool(
        ICargaFacturaIAService carga,
        RalbeTiaPropuestaStore propuestas)
    {
        _carga = carga;
        _propuestas = propuestas;

        // Built once per instance; neither parameter is listed as required, so a call with empty
        // arguments is valid.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                """
                Toma las lecturas que dejó `leer_comprobante` en este turno, imputa cada importe a un
                artículo del catálogo (historia del proveedor o artículo genérico: nunca crea artículos)
                y deja un borrador sin grabar (la tarjeta del chat) por cada comprobante viable. Si el lote
                tenía varios, los que no se pudieron cargar vienen con el motivo: repetilo, no lo inventes.

                Llamala si `leer_comprobante` o `alta_proveedor` dejaron alguna lectura viable.
                No rearmes el comprobante a mano. Si quedó un proveedor nuevo con CUIT y razón y no
                llamaste a `alta_proveedor`, esta tool lo da de alta antes de imputar.
                """,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["origen_numero"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] =
                            "NUMINT del remito u OC a aplicar (el que devolvió reglas_comprobante_disponibles). Si no lo pasás y hay un solo origen con saldo, se aplica solo."
                    },
                    ["asiento_asociado"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] =
                            "Asiento de la factura a la que se aplica una NC/ND que no trae asociada: el que eligió el usuario entre las candidatas de la lectura. Sin él, la nota queda sin aplicar."
                    }
                }
            },
            Category = ToolCategory.CategoriaIrreversible,
            RequiredCapability = "agent.carga.facturas",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(12000, 120)
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Ignores the arguments and always returns the same progress label.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        "Armando el borrador de la factura";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Checked before any service call, so on this path nothing is imputed, stored or emitted.
        if (context.Principal.ConsultaOtraEmpresa)
        {
            return ToolResult.Error(
                "Este turno está consultando otra empresa. Volvé a la empresa de la sesión para cargar.");
        }

        var preview = await _carga.ImputarAsync(
            context.Principal.Alias,
            context.Principal.Usuario,
            context.Emitter,
            cancellationToken,
            ToolArguments.GetInt(arguments, "origen_numero"),
            ToolArguments.GetInt(arguments, "asiento_asociado")).ConfigureAwait(false);
        // On failure the service's message is returned, or a generic one when it is null; no
        // proposal is stored and no card is emitted.
        if (!preview.Success)
        {
            return ToolResult.Error(preview.Error ?? "No se pudo armar el borrador.");
        }

        // The whole preview is saved under alias, user and kind "carga_factura", including Otras
        // and Omitidas.
        var propuestaId = _propuestas.Guardar(
            context.Principal.Alias,
            context.Principal.Usuario,
            "carga_factura",
            preview);

        // The headline card fields and the metadata come from the primary document only.
        var l = preview.Lectura;
        // The primary comes first and the others follow, so with two extra documents "cantidad" is
        // 3 and card entry 0 is the primary.
        var todas = new List<CargaFacturaPreviewDTO> { preview };
        todas.AddRange(preview.Otras);
        // A remito shows only its number and, as its total, the count of imputed lines. Any other
        // document joins code, letter and number, and Trim removes only outer spaces. The remito
        // flag is true whenever the preview carries a DraftRemito.
        var tarjetitas = todas
            .Select(p => new
            {
                proveedor = p.Lectura.NombreProveedor ?? string.Empty,
                comprobante = p.Lectura.EsRemito
                    ? $"Remito {p.Lectura.NroComprobanteManual}"
                    : $"{p.Lectura.CodigoComprobante} {p.Lectura.Letra} {p.Lectura.NroComprobanteManual}".Trim(),
                total = p.Lectura.EsRemito
                    ? $"{p.Imputaciones.Count} renglón(es) de la OC"
                    : p.Lectura.FormatearImporte(p.Lectura.Total, conVenta: true),
                remito = p.DraftRemito != null,
                cuenta = p.Lectura.CuentaProveedor,
                codigoComprobante = p.Lectura.CodigoComprobante
            })
            .ToList();

        // El lote entero viaja en la misma tarjeta.
        await context.Emitter.EmitFactAsync(
            AgentEventType.Quantity,
            new Dictionary<string, object?>
            {
                ["tipo"] = "carga_factura",
                ["propuesta"] = propuestaId,
                ["cuenta"] = l.CuentaProveedor,
                ["cuentaDescripcion"] = l.NombreProveedor,
                ["comprobante"] = $"{l.CodigoComprobante} {l.Letra} {l.NroComprobanteManual}",
                ["codigoComprobante"] = l.CodigoComprobante,
                ["total"] = l.FormatearImporte(l.Total, conVenta: true),
                ["renglones"] = preview.Imputaciones.Count,
                ["cantidad"] = todas.Count,
                ["facturas"] = JsonSerializer.Serialize(tarjetitas),
                ["omitidas"] = JsonSerializer.Serialize(
                    preview.Omitidas.Select(o => new { etiqueta = o.Etiqueta, motivo = o.Motivo }))
            },
            cancellationToken).ConfigureAwait(false);

        // Carries only the primary's line count, not the lines of the other documents in the
        // batch.
        var metadata = new Dictionary<string, object?>
        {
            ["propuesta"] = propuestaId,
            ["cuenta"] = l.CuentaProveedor,
            ["renglones"] = preview.Imputaciones.Count
        };

        return ToolResult.Ok(Render(preview), metadata);
    }

    /// <summary>
    /// Writes the sections in a fixed order: reconciliation for every document, the header, the
    /// primary's lines and warnings, OC checks, the other documents, and finally the skipped ones.
    /// </summary>
    private static string Render(CargaFacturaPreviewDTO p)
    {
        var sb = new StringBuilder();
        foreach (var doc in new[] { p }.Concat(p.Otras))
        {
            AgregarConciliacion(sb, doc);
        }

        sb.Append("## Borrador listo\n\n");
        if (p.Otras.Count > 0)
        {
            // The count includes the primary, so two entries in Otras yield "Quedaron 3
            // borradores".
            sb.Append("Quedaron ").Append(p.Otras.Count + 1)
                .Append(" borradores, sin grabar, en la tarjeta del chat: el usuario los revisa y los graba.\n\n");
        }
        else
        {
            sb.Append("El comprobante quedó en borrador, sin grabar, en la tarjeta del chat: el usuario lo revisa y lo graba.\n\n");
        }

        foreach (var i in p.Imputaciones)
        {
            // The primary's lines always show net amount and tax rate, even for a remito. The
            // other documents' lines switch to quantity for remitos and never show the rate.
            sb.Append("- ").Append(i.Codart).Append(" · ").Append(i.Descripcion)
                .Append(" · neto ").Append(p.Lectura.FormatearImporte(i.Neto, conVenta: false))
                .Append(" @ ").Append(i.Alicuota.ToString("0.##")).Append("% · ")
                .Append(i.Origen).Append(" — ").Append(i.Motivo).Append('\n');
        }

        foreach (var aviso in p.Advertencias)
        {
            // Each warning starts with a newline and ends without one, so the next section
            // supplies its own spacing.
            sb.Append("\n- Advertencia: ").Append(aviso);
        }

        var todas = new[] { p }.Concat(p.Otras);

        // La OC: que el usuario vea a qué OC se contrastó y cómo calzó, comprobante
        // por comprobante.
        foreach (var c in todas.Where(x => x.Lectura.ValidacionOc != null))
        {
            // A per-document heading is added only when the batch has more than one document; a
            // lone document's OC block stays unlabelled.
            if (p.Otras.Count > 0)
            {
                sb.Append("\n\n#### ").Append(c.Lectura.NombreProveedor).Append(' ')
                    .Append(c.Lectura.NroComprobanteManual);
            }

            sb.Append('\n');
            // Uses the same OC rendering as LeerComprobanteTool, so the check reads the same in
            // both tools.
            LeerComprobanteTool.AgregarOrdenDeCompra(sb, c.Lectura);
        }

        foreach (var c in p.Otras)
        {
            // Each extra document gets a heading with the supplier name and manual number,
            // followed by its own lines and warnings.
            sb.Append("\n\n#### ").Append(c.Lectura.NombreProveedor).Append(' ')
                .Append(c.Lectura.NroComprobanteManual).Append('\n');
            foreach (var i in c.Imputaciones)
            {
                sb.Append("- ").Append(i.Codart).Append(" · ").Append(i.Descripcion)
                    .Append(c.Lectura.EsRemito
                        ? $" · cantidad {i.Cantidad:0.##}"
                        : " · neto " + c.Lectura.FormatearImporte(i.Neto, conVenta: false))
                    .Append(" · ").Append(i.Origen).Append(" — ").Append(i.Motivo).Append('\n');
            }

            foreach (var aviso in c.Advertencias)
            {
                sb.Append("- Advertencia: ").Append(aviso).Append('\n');
            }
        }

        // Skipped documents are listed with their reasons; the same pairs also travel in the
        // card's "omitidas" field.
        if (p.Omitidas.Count > 0)
        {
            sb.Append("\n\n### No se cargaron\n");
            foreach (var o in p.Omitidas)
            {
                sb.Append("- ").Append(o.Etiqueta).Append(" — ").Append(o.Motivo).Append('\n');
            }
        }

        return sb.ToString();
    }

    // Qué aplicó de qué origen, qué le faltó, y qué sigue pendiente allá.
    private static void AgregarConciliacion(StringBuilder sb, CargaFacturaPreviewDTO p)
    {
        var l = p.Lectura;
        // The currency line is written before the empty-reconciliation check, so a foreign
        // document with nothing to reconcile still reports its rate.
        if (l.EsExtranjera)
        {
            sb.Append("Moneda ").Append(l.Moneda);
            // Without a rate it says VenCom asks for one. Otherwise the rate shows up to four
            // decimals, e.g. 1050.5 prints as "a 1050.5 (origin)".
            sb.Append(l.SinCotizacion
                ? " sin cotización: VenCom pide cargar la tasa."
                : $" a {l.Cotizacion:0.####} ({l.OrigenCotizacion}).");
            sb.Append('\n');
        }

        // This early return skips the trailing blank line added at the end of the method.
        if (p.Conciliacion.Count == 0)
        {
            return;
        }

        sb.Append("### ").Append(l.EsRemito ? "Remito" : "Factura")
            .Append(' ').Append(l.NroComprobanteManual)
            .Append(" contra la OC / remitos pendientes\n");

        foreach (var r in p.Conciliacion)
        {
            sb.Append("- [").Append(r.Estado).Append("] ").Append(r.Papel);
            // The arrow, source line and applied quantity appear only when an origin is named; a
            // quantity of 3.456 prints as 3.46.
            if (r.Origen.Length > 0)
            {
                sb.Append(" → ").Append(r.Origen).Append(" «").Append(r.RenglonOrigen).Append("» × ")
                    .Append(r.Aplicado.ToString("0.##"));
            }

            if (r.Detalle.Length > 0)
            {
                sb.Append(" — ").Append(r.Detalle);
            }

            sb.Append('\n');
        }

        if (p.PendientesSinFacturar.Count > 0)
        {
            sb.Append("Quedan pendientes en esos orígenes (la ")
                .Append(l.EsRemito ? "mercadería" : "factura")
                .Append(" no los trae):\n");
            // Only the first 15 pending entries are listed, with no count of the rest.
            foreach (var r in p.PendientesSinFacturar.Take(15))
            {
                sb.Append("- ").Append(r).Append('\n');
            }
        }

        // Separates this document's block from the next one or from the "Borrador listo" header.
        sb.Append('\n');
    }
}
