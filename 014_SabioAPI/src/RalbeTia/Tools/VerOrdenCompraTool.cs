/*
 * Finds a non-annulled purchase order by its number, with an optional point of sale and an
 * optional supplier filter. The header is read with its supplier account and name. Zero matches
 * return an error, while several matches return an Ok listing the candidates so the caller can
 * retry with proveedor. For a single match, the code loads the order's lines. It sums delivered
 * quantities from rows whose Ctrcom points at each line. It sums invoiced quantities through the
 * accounting link table. Everything is printed as a pipe-separated table. Numbers are formatted
 * with the es-AR culture.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// <c>orden_compra</c> + renglones, con lo entregado y lo facturado contra ella. Es la pieza
/// para cruzar una factura con su OC sin armar SQL.
/// </summary>
public sealed partial class VerOrdenCompraTool : IAgentTool
{
    public const string ToolName = "ver_orden_compra";

    /// <summary>
    /// es-AR uses a comma for decimals and a period for thousands, so "N2" turns 1234.5 into
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

    private readonly ISabioDbContextFactory _dbFactory;

    public VerOrdenCompraTool(ISabioDbContextFactory dbFactory)
    {
        _dbFactory = dbFactory;
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Una orden de compra por su número (como la cita la factura: \"4342\", \"0001-00004342\"): proveedor, fecha, moneda y\r\n" +
                "tasa, cada renglón con cantidad, precio unitario en la moneda de la OC, bonificación e IVA, y por renglón lo\r\n" +
                "entregado (remitos que salieron de ella) y lo facturado. `proveedor` (número de cuenta o parte del nombre) si hay\r\n" +
                "varias con ese número. Para comparar contra una factura sin armar SQL.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["numero"] = new JsonObject { ["type"] = "string", ["description"] = "Número de la OC, con o sin punto de venta." },
                    ["proveedor"] = new JsonObject { ["type"] = "string", ["description"] = "Cuenta o parte del nombre del proveedor (opcional)." }
                },
                ["required"] = new JsonArray("numero")
            },
            Grupo = GruposDeTools.Compras,
            Category = ToolCategory.Read,
            RequiredCapability = "agent.carga.facturas",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 12000, TimeoutSeconds: 30)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
        => "Abriendo la orden de compra " + ToolArguments.GetString(arguments, "numero");

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // "4342" o "0001-00004342": el número va en los últimos ocho dígitos de NROCOM y el punto de venta en los cuatro primeros.
        var pedido = ToolArguments.GetString(arguments, "numero")?.Trim() ?? string.Empty;
        // "0001-00004342" splits into ["0001", "00004342"], and "4342" splits into ["4342"]. Empty
        // pieces and surrounding spaces are dropped.
        var partes = pedido.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The last piece is always the order number. Input is rejected when it has more than two
        // pieces, any non-digit character, a last piece that does not fit in an int, or a number
        // of zero, such as "0000".
        if (partes.Length is 0 or > 2 || !partes.All(p => p.All(char.IsDigit)) || !int.TryParse(partes[^1], out var numero) || numero <= 0)
            return ToolResult.Error("`numero` es el de la orden de compra: \"4342\" o \"0001-00004342\".");
        // The number is left-padded to eight digits, so 4342 becomes "00004342", and is matched
        // against the end of Nrocom.
        var nro8 = numero.ToString("00000000");
        // The point of sale is padded to four digits, so "1" becomes "0001", and is matched
        // against the start of Nrocom. With a single piece, or a first piece that does not parse,
        // pv4 stays null and no prefix filter is applied.
        var pv4 = partes.Length == 2 && int.TryParse(partes[0], out var pv) ? pv.ToString("0000") : null;
        var proveedor = ToolArguments.GetString(arguments, "proveedor")?.Trim() ?? string.Empty;

        await using var db = _dbFactory.CreateDbContext(context.Principal.Alias);
        // The database filter keeps receipts whose Compro starts with "OC", whose Fecanu is null
        // and whose number matches the patterns above. Each receipt is joined to Cuentas through
        // Ctacte to get the supplier. Rows come newest first, capped at 50. The supplier filter
        // then runs in memory on those rows. It matches either the account number as text or a
        // case-insensitive fragment of the name.
        var ocs = (await db.Movnocontables.AsNoTracking()
            .Where(m => m.Compro.StartsWith("OC") && m.Fecanu == null && m.Nrocom != null && m.Nrocom.EndsWith(nro8)
                        && (pv4 == null || m.Nrocom.StartsWith(pv4)))
            .Join(db.Cuentas, m => m.Ctacte, c => c.Numint, (m, c) => new { m.Numint, m.Compro, m.Nrocom, m.Fecha, m.Moneda, m.Tasa, m.Total, Cuenta = c.Numero, Proveedor = c.Nombre })
            .OrderByDescending(m => m.Fecha).Take(50).ToListAsync(cancellationToken))
            .Where(o => proveedor.Length == 0 || o.Cuenta.ToString() == proveedor || (o.Proveedor ?? string.Empty).Contains(proveedor, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (ocs.Count == 0)
            return ToolResult.Error($"No encontré una orden de compra {pedido}{(proveedor.Length > 0 ? " de «" + proveedor + "»" : string.Empty)} sin anular.");
        if (ocs.Count > 1)
            return ToolResult.Ok($"Hay {ocs.Count} órdenes de compra con ese número; pasá `proveedor` para elegir una:\n" + string.Join("\n", ocs.Select(o =>
                $"- {o.Compro} {o.Nrocom} del {o.Fecha:dd/MM/yyyy}: {o.Cuenta} {o.Proveedor?.Trim()}, total {(o.Total ?? 0m).ToString("N2", Cultura)}")));

        var oc = ocs[0];
        // Only a currency number above 1 is looked up in Monedas. A null value or a value of 1 or
        // less prints "pesos", and an unnamed currency falls back to "moneda N".
        var moneda = oc.Moneda is > 1
            ? (await db.Monedas.AsNoTracking().Where(m => m.Numero == oc.Moneda).Select(m => m.Nombre).FirstOrDefaultAsync(cancellationToken))?.Trim() ?? $"moneda {oc.Moneda}"
            : "pesos";
        // Lines are ordered by Orden. The printed line number is this position counted from 1, not
        // a stored field.
        var renglones = await db.Detmovnoconart.AsNoTracking().Where(d => d.Numero == oc.Numint).OrderBy(d => d.Orden)
            .Select(d => new { d.Numint, d.Codart, d.Descri, d.Cantid, d.Preuni, d.Descue, d.Iva }).ToListAsync(cancellationToken);
        // These line ids drive both aggregate queries below. Each result dictionary is keyed by
        // the order line's Numint.
        var ids = renglones.Select(r => r.Numint).ToList();
        // Lo entregado: los renglones (remitos) que salieron de cada uno (su CTRCOM lo apunta).
        var entregado = await db.Detmovnoconart.AsNoTracking().Where(d => ids.Contains(d.Ctrcom) && d.Ctrcom != d.Numint)
            .GroupBy(d => d.Ctrcom).Select(g => new { g.Key, Cantidad = g.Sum(x => x.Cantid ?? 0m) })
            .ToDictionaryAsync(x => x.Key, x => x.Cantidad, cancellationToken);
        // Lo facturado: los renglones contables aplicados a cada uno (DETCONXNOCONXART con ORICON = 1).
        var facturado = await (from x in db.Detconxnoconxart.AsNoTracking()
                               join d in db.Detmovcontables.AsNoTracking() on new { x.Asient, x.Reglon } equals new { d.Asient, d.Reglon }
                               where ids.Contains(x.Numint) && x.Oricon == 1
                               group d by x.Numint into g
                               select new { g.Key, Cantidad = g.Sum(y => y.Cantid) })
            .ToDictionaryAsync(x => x.Key, x => x.Cantidad, cancellationToken);

        var salida = new StringBuilder()
            .Append($"{oc.Compro} {oc.Nrocom} del {oc.Fecha:dd/MM/yyyy} — proveedor {oc.Cuenta} {oc.Proveedor?.Trim()}\n")
            .Append($"Moneda: {moneda}{(oc.Moneda is > 1 ? " a " + (oc.Tasa ?? 0m).ToString("0.####", Cultura) : string.Empty)} · Total: {(oc.Total ?? 0m).ToString("N2", Cultura)}\n\n")
            .Append("Renglón | Artículo | Descripción | Cantidad | Precio unit. | Bonif. % | IVA % | Entregado | Facturado\n");
        var n = 0;
        // GetValueOrDefault prints 0 for any line with no deliveries or invoices, so every line
        // shows both columns.
        foreach (var r in renglones)
            salida.Append($"{++n} | {r.Codart?.Trim()} | {r.Descri?.Trim()} | {(r.Cantid ?? 0m).ToString("0.##", Cultura)} | {(r.Preuni ?? 0m).ToString("N4", Cultura)} | " +
                          $"{(r.Descue ?? 0m).ToString("0.##", Cultura)} | {(r.Iva ?? 0m).ToString("0.##", Cultura)} | " +
                          $"{entregado.GetValueOrDefault(r.Numint).ToString("0.##", Cultura)} | {facturado.GetValueOrDefault(r.Numint).ToString("0.##", Cultura)}\n");
        // The metadata carries the order's internal id and its line count.
        return ToolResult.Ok(salida.ToString(), new Dictionary<string, object> { ["numint"] = oc.Numint, ["renglones"] = renglones.Count });
    }
}
