/*
 * Reads the caller's most recent stored invoice-loading proposal, plus the other previews it
 * carries, and renders them as Markdown text for the agent without writing anything. An optional
 * `filtro` narrows the previews by supplier text or by comprobante number digits. When more than
 * six previews remain, each gets a single summary line. Otherwise each gets a full block from
 * Detalle: paper lines, built draft lines, reconciliation, pending items, the OC check and
 * warnings. Any missing data or empty match is returned as ToolResult.Error with text the agent
 * can relay.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// La conciliación de facturación de compra para el agente: lo ya armado en el servidor, en vez de
/// volver a leer los comprobantes. «revisá estos borradores», «qué borrador viene a un precio distinto», «a qué
/// remito se aplicó este», «por qué dice excede el saldo». No inventa borradores que no haya y no graba nada.
/// </summary>
public sealed class VerBorradoresCompraTool : IAgentTool
{
    public const string ToolName = "ver_borradores_compra";

    public VerBorradoresCompraTool(RalbeTiaPropuestaStore propuestas)
    {
        _propuestas = propuestas;
    }

    /// <summary>
    /// The schema declares one optional string property and no required list, so a call with empty
    /// arguments is valid and means "show all".
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Los borradores de facturas y remitos de compra que ya armaste en esta charla, renglón por renglón: artículo,\r\n"
            + "descripción, cantidad, precio unitario, alícuota, neto, cuenta contable, contra qué orden de compra o remito se\r\n"
            + "aplicó, el estado de la conciliación (ok, difiere_precio, excede_saldo, no_en_origen), la comparación con la OC,\r\n"
            + "la moneda y la cotización. No relee los papeles ni graba nada. Usala para explicar o revisar un borrador (por qué\r\n"
            + "difiere, qué alícuota tomó, a qué remito fue), en vez de volver a leer los comprobantes.\r\n"
            + "`filtro`: parte del proveedor o del número para ver sólo esos. Sin filtro, todos (un resumen si son muchos).",
        Grupo = GruposDeTools.Compras,
        Category = ToolCategory.ReadOnly,
        RequiredCapability = "agent.carga.facturas",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(16_000, 20),
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["filtro"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Parte del proveedor o del número (ej. Delta, 131046).",
                },
            },
        },
    };

    /// <summary>
    /// Only read here, through UltimaId and Recuperar, and always with the caller's alias and user.
    /// </summary>
    private RalbeTiaPropuestaStore _propuestas;

    public string DescribeCall(JsonElement arguments)
        => "Mirando los borradores de compra";

    public Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Both values key every store lookup below, so only previews stored under this alias and
        // user are read.
        string alias = context.Principal.Alias;
        string usuarioId = context.Principal.Usuario;

        // A null id skips Recuperar entirely. Recuperar can also yield null, and both cases end in
        // the error below.
        string? ultimaId = _propuestas.UltimaId(alias, usuarioId, "carga_factura");
        CargaFacturaPreviewDTO? ultima = ultimaId is null
            ? null
            : _propuestas.Recuperar<CargaFacturaPreviewDTO>(alias, usuarioId, "carga_factura", ultimaId);
        if (ultima is null)
        {
            return Task.FromResult(ToolResult.Error(
                "No hay borradores de compra armados en el servidor para esta persona: vencieron o se reinició la"
                + " API después de armarlos (los que ya estaban siguen en la tarjeta y en VenCom del navegador). Para"
                + " revisarlos acá hay que volver a cargar los comprobantes (adjuntarlos de nuevo); no se graba nada."));
        }
        // The latest preview goes first and its Otras follow, so the output order and the "N de M"
        // header count this whole batch.
        var preguntados = new List<CargaFacturaPreviewDTO> { ultima };
        preguntados.AddRange(ultima.Otras);

        // A missing or whitespace-only `filtro` becomes empty and is treated as no filter.
        var filtro = (ToolArguments.GetString(arguments, "filtro") ?? string.Empty).Trim();
        List<CargaFacturaPreviewDTO> mostrados = filtro.Length == 0
            ? preguntados
            : [.. preguntados.Where(p => Coincide(p.Lectura, filtro))];

        // Reachable only with a non-empty filter, since the list always holds at least `ultima`.
        // Listing every label lets the agent retry with a valid filter.
        if (mostrados.Count == 0)
        {
            return Task.FromResult(ToolResult.Error(
                $"Ningún borrador coincide con «{filtro}». Hay: "
                + string.Join(", ", preguntados.Select(Etiqueta))));
        }

        var sb = new StringBuilder($"## Borradores de compra ({mostrados.Count} de {preguntados.Count})\n\n");

        // For example, 7 matches print seven summary lines and a hint to filter. The "No se
        // cargaron" section is not printed in this branch.
        if (mostrados.Count > 6)
        {
            foreach (CargaFacturaPreviewDTO p in mostrados)
            {
                sb.Append("- ").Append(Etiqueta(p)).Append(" · ").Append(Resumen(p)).Append('\n');
            }

            sb.Append("\nPara ver los renglones de uno, volvé a llamar con `filtro` (proveedor o número).");
            return Task.FromResult(ToolResult.Ok(sb.ToString()));
        }

        foreach (CargaFacturaPreviewDTO p in mostrados)
        {
            Detalle(sb, p);
        }

        // Omitted items hang only off the latest preview and carry no supplier data to filter on,
        // so they are listed only when no filter was given.
        if (ultima.Omitidas.Count > 0 && filtro.Length == 0)
        {
            sb.Append("\n### No se cargaron\n");
            foreach (CargaFacturaOmitidaDTO o in ultima.Omitidas)
            {
                sb.Append("- ").Append(o.Etiqueta).Append(" — ").Append(o.Motivo).Append('\n');
            }
        }

        return Task.FromResult(ToolResult.Ok(sb.ToString()));
    }

    /// <summary>
    /// Used for the "N2" and "0.##" formats below, so group and decimal separators follow Argentine
    /// Spanish.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// Text matches are case-insensitive against the supplier name (or RazonEmisor when it is null)
    /// and against RazonEmisor. Number matches compare digits only and need at least three. For
    /// example, "131046" matches "0001-00131046" because "000100131046" contains it, while "12" can
    /// only match as text.
    /// </summary>
    private static bool Coincide(CargaFacturaLecturaDTO l, string filtro)
    {
        string num = new(filtro.Where(char.IsDigit).ToArray());
        return (l.NombreProveedor ?? l.RazonEmisor).Contains(filtro, StringComparison.OrdinalIgnoreCase)
               || l.RazonEmisor.Contains(filtro, StringComparison.OrdinalIgnoreCase)
               || (num.Length >= 3
                   && new string(l.NroComprobanteManual.Where(char.IsDigit).ToArray())
                       .Contains(num, StringComparison.Ordinal));
    }

    /// <summary>
    /// Remitos are labelled "Remito"; invoices use their code and letter. Both continue with the
    /// manual number and the trimmed supplier name.
    /// </summary>
    private static string Etiqueta(CargaFacturaPreviewDTO p)
        => (p.Lectura.EsRemito ? "Remito" : $"{p.Lectura.CodigoComprobante} {p.Lectura.Letra}")
           + " " + p.Lectura.NroComprobanteManual
           + " " + (p.Lectura.NombreProveedor ?? p.Lectura.RazonEmisor ?? "").Trim();

    /// <summary>
    /// `conOrigen` counts imputations tied to an origin document (NumintOrigen &gt; 0). `aLapiz`
    /// counts reconciliation entries whose state is anything but "ok". Remitos show a line count
    /// where invoices show the total.
    /// </summary>
    private static string Resumen(CargaFacturaPreviewDTO p)
    {
        int conOrigen = p.Imputaciones.Count(i => i.NumintOrigen > 0);
        int aLapiz = p.Conciliacion.Count(c => c.Estado != "ok");
        var partes = new List<string>
        {
            p.Lectura.EsRemito ? $"{p.Imputaciones.Count} renglones" : p.Lectura.FormatearImporte(p.Lectura.Total, true),
            $"{conOrigen} aplicados a OC/remito",
        };
        if (aLapiz > 0)
        {
            partes.Add($"{aLapiz} con diferencias");
        }

        if (p.Lectura.ValidacionOc is not null)
        {
            partes.Add("OC " + p.Lectura.ValidacionOc.Oc + ": " + p.Lectura.ValidacionOc.Estado);
        }

        return string.Join(" · ", partes);
    }

    private static void Detalle(StringBuilder sb, CargaFacturaPreviewDTO p)
    {
        CargaFacturaLecturaDTO l = p.Lectura;
        sb.Append("### ").Append(Etiqueta(p)).Append('\n');
        // A missing emission date prints "?".
        sb.Append("Fecha ").Append(l.FechaEmision?.ToString("dd/MM/yyyy") ?? "?");
        if (!l.EsRemito)
        {
            sb.Append(" · total ").Append(l.FormatearImporte(l.Total, true));
            // The exchange rate is shown only for foreign-currency invoices, and an absent rate is
            // stated explicitly.
            if (l.EsExtranjera)
            {
                sb.Append(" · cotización ")
                    .Append(l.SinCotizacion ? "sin cotización" : $"{l.Cotizacion:0.####} ({l.OrigenCotizacion})");
            }
        }

        if (!string.IsNullOrWhiteSpace(l.OrdenCompra))
        {
            sb.Append(" · cita OC ").Append(l.OrdenCompra);
        }

        if (l.Remitos.Count > 0)
        {
            sb.Append(" · cita remitos ").Append(string.Join(", ", l.Remitos));
        }

        sb.Append('\n');

        if (l.Renglones.Count > 0)
        {
            sb.Append("Papel:\n");
            // At most 30 paper lines are printed. Discount and net are appended only when
            // positive.
            foreach (CargaFacturaRenglonDTO r in l.Renglones.Take(30))
            {
                sb.Append("  · ")
                    .Append(string.IsNullOrWhiteSpace(r.CodigoProveedor) ? "" : "[" + r.CodigoProveedor.Trim() + "] ")
                    .Append(r.Descripcion.Trim())
                    .Append(" · ").Append(r.Cantidad.ToString("0.##", Cultura))
                    .Append(" × ").Append(r.PrecioUnitario.ToString("N2", Cultura))
                    .Append(r.DescuentoPorc > 0 ? $" -{r.DescuentoPorc:0.##}%" : "")
                    .Append(" · IVA ").Append(r.AlicuotaIva.ToString("0.##", Cultura)).Append('%')
                    .Append(r.ImporteNeto > 0 ? " · neto " + r.ImporteNeto.ToString("N2", Cultura) : "")
                    .Append('\n');
            }
        }

        // Per-rate net and VAT are skipped for remitos, which carry no amounts.
        if (l.NetoPorAlicuota.Count > 0 && !l.EsRemito)
        {
            sb.Append("Por alícuota: ").Append(string.Join(" · ",
                l.NetoPorAlicuota.Select(a => $"{a.Alicuota:0.##}% neto {a.Neto.ToString("N2", Cultura)} IVA {a.Iva.ToString("N2", Cultura)}")))
                .Append('\n');
        }

        // A remito draft, when present, takes precedence over the invoice draft.
        List<QuataTia.DTOs.ComprobantesNoCon.LineaCarritoConArticuloDTO> armadas =
            p.DraftRemito?.Lineas ?? p.Draft.Lineas;
        sb.Append("Borrador:\n");
        // Imputations and draft lines are paired by position up to the longer list. For example,
        // with 3 imputations and 2 draft lines, row 3 falls back to the imputation's code,
        // description and quantity; a missing quantity prints 0.
        for (int i = 0; i < Math.Max(p.Imputaciones.Count, armadas.Count); i++)
        {
            CargaFacturaImputacionDTO? imp = i < p.Imputaciones.Count ? p.Imputaciones[i] : null;
            QuataTia.DTOs.ComprobantesNoCon.LineaCarritoConArticuloDTO? dr =
                i < armadas.Count ? armadas[i] : null;
            sb.Append("  · ")
                .Append(dr?.CodArt ?? imp?.Codart)
                .Append(' ').Append(dr?.Descripcion ?? imp?.Descripcion)
                .Append(" · ").Append((dr?.Cantidad ?? imp?.Cantidad ?? 0m).ToString("0.####", Cultura));
            // Unit price and VAT come from the draft article and are shown only for invoices.
            if (dr?.Articulo is not null && !l.EsRemito)
            {
                sb.Append(" × ").Append(dr.Articulo.PrecioUnitario.ToString("N4", Cultura))
                    .Append(" · IVA ").Append(dr.Articulo.PorcentajeIVA.ToString("0.##", Cultura)).Append('%');
            }

            if (imp is not null && !l.EsRemito)
            {
                sb.Append(" · neto ").Append(l.FormatearImporte(imp.Neto, false));
            }

            if (!string.IsNullOrWhiteSpace(dr?.Articulo?.CuentaContable))
            {
                sb.Append(" · cta ").Append(dr.Articulo.CuentaContable);
            }

            if (imp is not null)
            {
                // The origin and state explain where this line was applied and why it may differ,
                // which is what the agent is asked about.
                sb.Append(" · ").Append(imp.Origen);
                if (!string.IsNullOrWhiteSpace(imp.Estado))
                {
                    sb.Append(" [").Append(imp.Estado).Append(']');
                }

                if (!string.IsNullOrWhiteSpace(imp.Motivo))
                {
                    sb.Append(" — ").Append(imp.Motivo);
                }
            }

            sb.Append('\n');
        }

        if (p.Conciliacion.Count > 0)
        {
            sb.Append("Conciliación contra OC / remitos:\n");
            foreach (CargaFacturaConciliacionDTO c in p.Conciliacion)
            {
                sb.Append("  · [").Append(c.Estado).Append("] ").Append(c.Papel);
                // The arrow, origin line and applied quantity appear only when the entry was
                // matched to an origin.
                if (c.Origen.Length > 0)
                {
                    sb.Append(" → ").Append(c.Origen).Append(" «").Append(c.RenglonOrigen).Append("» × ")
                        .Append(c.Aplicado.ToString("0.##", Cultura));
                }

                // Paper and OC prices are compared only when the entry carries an OC price.
                if (c.PrecioOc is decimal oc)
                {
                    sb.Append(" · precio papel ").Append(c.PrecioPapel.ToString("N2", Cultura))
                        .Append(" / OC ").Append(oc.ToString("N2", Cultura));
                }

                if (c.Detalle.Length > 0)
                {
                    sb.Append(" — ").Append(c.Detalle);
                }

                sb.Append('\n');
            }
        }

        // At most 10 pending origin items are listed per preview.
        foreach (string pend in p.PendientesSinFacturar.Take(10))
        {
            sb.Append("  Pendiente en origen: ").Append(pend).Append('\n');
        }

        if (l.ValidacionOc is not null)
        {
            // Delegates to LeerComprobanteTool so the OC check reads the same here as when the
            // document was first read.
            LeerComprobanteTool.AgregarOrdenDeCompra(sb, l);
        }

        // Shown only for invoices and only when the draft total and the paper disagree.
        if (p.DiferenciaConElPapel != 0 && !l.EsRemito)
        {
            sb.Append("Diferencia con el papel: ").Append(l.FormatearImporte(p.DiferenciaConElPapel, false))
                .Append('\n');
        }

        // Distinct keeps a warning raised by several lines from printing more than once.
        foreach (string ad in p.Advertencias.Distinct())
        {
            sb.Append("- ").Append(ad).Append('\n');
        }

        // The trailing blank line separates consecutive preview blocks.
        sb.Append('\n');
    }
}
