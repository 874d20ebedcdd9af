/*
 * Reads the purchase voucher types of one database alias and picks a voucher code for each
 * purchase step: order, delivery note and invoice. It then turns each requested circuit option
 * into a chain of codes. Consecutive code pairs form links, and links not already in a stored
 * parameter go through the voucher service's propose-then-apply pipeline under one draft session.
 * Outcomes land in r: Hechos for built circuits, Pendientes for unresolved options, Fallas when
 * proposing or applying fails, and Aplicadas only when nothing is pending.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Playground;
using QuataTia.DTOs.RalbeTia;
using QuataTia.Relevamiento;
using SabioDbContext;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundRelevamientoBase
{
    /// <summary>
    /// Lee los comprobantes de compra y arma el circuito desde dato vivo.
    /// </summary>
    private async Task ResolverComprasAsync(string alias,
        List<string> opciones, string operador, Resultado r,
        CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        var comprobantes = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Tipo == 2)
            .Select(c => new { c.Codigo, c.Tabla, c.Afestk, c.Sigstk, c.Libiva, c.Presup })
            .ToListAsync(ct);

        // Vouchers with a nonzero Presup are dropped, while a null Presup counts as zero and
        // stays. Codes are trimmed and upper-cased so they match the preferred codes and the
        // stored links compared later. Ordinal order makes the fallback pick in Comprador
        // deterministic.
        var tipos = comprobantes
            .Where(c => c.Presup.GetValueOrDefault() == 0)
            .Select(c => new TipoDeCompra(
                c.Codigo.Trim().ToUpperInvariant(),
                string.Equals(c.Tabla?.Trim(), TablaNoContable, StringComparison.OrdinalIgnoreCase),
                c.Afestk,
                (c.Sigstk ?? string.Empty).Trim() == "+",
                c.Libiva == 2))
            .OrderBy(c => c.Codigo, StringComparer.Ordinal)
            .ToList();

        // Primero el candidato que realmente mueve stock; si no hay, cualquier factura de compra.
        var orden = Comprador(tipos, "OC1", c => c.NoContable && !c.MueveStock);
        var remito = Comprador(tipos, "RCO", c => c.NoContable && (!c.MueveStock || c.Entra));
        var facturaComprador = Comprador(tipos, "COM", c => LlevaLibroIva(c) && c.MueveStock)
            ?? Comprador(tipos, "COM", LlevaLibroIva);
        // When the chosen delivery note already moves stock, the invoice after it must be one that
        // does not, so only one step of that chain moves stock. Otherwise the direct-path invoice
        // is reused.
        var facturaRemito = remito is { MueveStock: true }
            ? Comprador(tipos, "COM", c => LlevaLibroIva(c) && !c.MueveStock)
            : facturaComprador;

        var tramos = new List<string>();
        var circuitos = new List<string>();
        var pendientes = new List<string>();
        foreach (var opcion in opciones)
        {
            if (string.Equals(opcion, CompraNoCarga, StringComparison.OrdinalIgnoreCase))
                continue;

            // Each step name maps, ignoring case, to its index in PasosDeCompra, or to -1 when
            // unknown.
            var pasos = RelevamientoArbol.Pasos(opcion)
                .Select(p => Array.FindIndex(PasosDeCompra,
                    x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Indices must be known, strictly ascending and unrepeated. For example, [0,2] passes,
            // [2,0] fails the ordering, and [1,1] fails because its distinct form is [1].
            if (pasos.Count == 0 || pasos.Contains(-1)
                || !pasos.SequenceEqual(pasos.Distinct().OrderBy(i => i)))
            {
                pendientes.Add($"compras.circuito: {opcion}");
                continue;
            }

            var conRemito = pasos.Contains(1);
            var factura = conRemito ? facturaRemito : facturaComprador;
            // Only the first missing piece is reported per option, checked in the order: order,
            // delivery note, invoice.
            if (pasos.Contains(0) && orden == null)
            {
                AnotarFalta(pendientes, opcion, "una orden de compra");
            }
            else if (conRemito && remito == null)
            {
                AnotarFalta(pendientes, opcion, "un remito de compra");
            }
            else if (pasos.Contains(2) && factura == null)
            {
                AnotarFalta(pendientes, opcion, conRemito ? FaltaFacturaDeRemito : "una factura de compra");
            }
            else
            {
                // Index 0 takes the order code, 1 takes the delivery note code, and any other
                // index takes the invoice code.
                var codigos = pasos.Select(i => i switch
                {
                    0 => orden!.Codigo,
                    1 => remito!.Codigo,
                    _ => factura!.Codigo,
                }).ToList();
                // Codes OC1, RCO, COM add the links OC1->RCO and RCO->COM, while a single-code
                // circuit adds no link.
                for (var i = 0; i + 1 < codigos.Count; i++)
                    tramos.Add($"{codigos[i]}->{codigos[i + 1]}");
                circuitos.Add(codigos.Count == 1 ? $"{codigos[0]} directa" : string.Join(" → ", codigos));
            }
        }

        var estado = await db.Parametros.AsNoTracking().Where(p => p.Codigo == ParametroCircuito)
            .Select(p => p.Texto1).FirstOrDefaultAsync(ct);
        // The stored value is a semicolon list, and spaces are removed and letters upper-cased so
        // that "oc1 -> rco" matches the built link OC1->RCO.
        var vigentes = (estado ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.Replace(" ", string.Empty).ToUpperInvariant())
            .ToHashSet(StringComparer.Ordinal);
        // Los tramos faltantes van al pipeline de tramos (proponer/aplicar),
        // no directo a SQL.
        var faltantes = tramos.Distinct(StringComparer.Ordinal)
            .Where(t => !vigentes.Contains(t))
            .ToList();
        if (faltantes.Count > 0)
        {
            var sesion = new ComprobanteWriteSesion(SesionBorrador, TurnoPropuesta, operador);
            this.comprobantes.LimpiarBorrador(alias, sesion);
            var propuesta = await this.comprobantes.ProponerTramosAsync(
                alias, new ComprobanteTramosRequestDTO { Agregar = faltantes }, sesion, ct);
            // A failed proposal returns at once, so this run adds no Hechos, Pendientes or
            // Aplicadas entries.
            if (!propuesta.Ok)
            {
                r.Fallas.Add($"circuito de compras: {propuesta.Mensaje}");
                return;
            }
            // Applying reuses the proposal session with only the turn replaced.
            var aplicado = await this.comprobantes.AplicarAsync(alias,
                sesion with { TurnId = TurnoAplicar }, ct);
            // An apply failure is tolerated when NadaPendiente accepts its message.
            if (!aplicado.Ok && !NadaPendiente(aplicado.Mensaje))
            {
                r.Fallas.Add($"circuito de compras: {aplicado.Mensaje}");
                return;
            }
        }
        // The fact line reports either the links just added or that the circuit was already in
        // place.
        if (circuitos.Count > 0)
        {
            r.Hechos.Add($"Circuito de compras: {string.Join("; ", circuitos)}"
                + (faltantes.Count > 0
                    ? $" (tramos nuevos: {string.Join(", ", faltantes)})."
                    : " (ya estaba armado)."));
        }
        r.Pendientes.AddRange(pendientes);
        // compras.circuito counts as applied only when every option resolved. Skipped
        // CompraNoCarga options never count as pending.
        if (pendientes.Count == 0)
            r.Aplicadas.Add("compras.circuito");
    }

    /// <summary>El tipo de compra para un paso: el de código <paramref name="preferido"/> si cumple, si no el primero que cumpla.</summary>
    private static TipoDeCompra? Comprador(List<TipoDeCompra> tipos, string preferido, Func<TipoDeCompra, bool> cumple)
        => tipos.FirstOrDefault(t => t.Codigo == preferido && cumple(t)) ?? tipos.FirstOrDefault(cumple);

    private static void AnotarFalta(List<string> pendientes, string opcion, string falta)
        => pendientes.Add($"compras.circuito: {opcion} (falta {falta})");
}
