/*
 * Seeds a playground database with cash boxes and sales flows, recording each outcome in the
 * Resultado lists Hechos, Fallas, Pendientes and Aplicadas. Both methods use the same sequence:
 * clear the draft session, propose a change, then apply it with the same session switched to
 * TurnoAplicar. An apply failure whose message NadaPendiente accepts is treated as already done.
 * Proposal and apply failures go into Fallas instead of ending the run.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundRelevamientoBase
{
    /// <summary>
    /// Cajas que necesita la prueba, y si son poco inventa las que siguen. Cada una lleva su
    /// cuenta contable y su permiso por unidad de negocio: sin eso el cierre se rechaza por
    /// unineg inválida, así que las nuevas copian las de las existentes.
    /// </summary>
    private async Task CrearCajasAsync(string alias, int cantidad, string operador, CancellationToken ct, Resultado r)
    {
        var listado = await this.comprobantes.ListarCajasAsync(alias, ct, true);
        var cajas = listado.Cajas;

        // With enough boxes already present nothing is created, and the step is still marked as
        // applied.
        if (cajas.Count >= cantidad)
        {
            r.Hechos.Add($"Cajas: la base ya tiene {cajas.Count}.");
            r.Aplicadas.Add("tesoreria.cajas");
            return;
        }

        // Prefers a box that has an accounting account, so the new boxes inherit both its first
        // account and its business unit.
        var existente = cajas.FirstOrDefault(c => c.Cuentas.Count > 0) ?? cajas.FirstOrDefault();
        string? cuenta = existente?.Cuentas.FirstOrDefault();

        short unineg;
        if (existente is not null)
            unineg = existente.Unineg;
        else
        {
            // With no boxes at all, the business unit comes from the user "sysamos", or 1 if that
            // user is missing or has none.
            await using var db = dbFactory.CreateDbContext(alias);
            unineg = await db.Usuarios.AsNoTracking()
                .Where(u => u.Login == "sysamos")
                .Select(u => u.Unineg).FirstOrDefaultAsync(ct) ?? 1;
        }

        var existentes = cajas.Select(c => c.Nombre.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var nombres = new List<string>();
        // Numbering continues after the current count, and names are compared ignoring case.
        // Example: 2 boxes and cantidad 4 tries "Caja 3" and "Caja 4", and a name already taken is
        // skipped for the next number. The n < 1000 cap can leave the list shorter than requested.
        for (var n = cajas.Count + 1; nombres.Count < cantidad - cajas.Count && n < 1000; n++)
        {
            var nombre = $"Caja {n}";
            if (existentes.Add(nombre)) nombres.Add(nombre);
        }

        var sesion = new ComprobanteWriteSesion(SesionBorrador, TurnoPropuesta, operador);
        // Clearing the draft keeps earlier proposals from being applied along with this one.
        this.comprobantes.LimpiarBorrador(alias, sesion);

        var validez = await this.comprobantes.ProponerCajaAsync(alias, new ComprobanteCajaRequestDTO
        {
            Accion = "alta",
            Nombres = nombres,
            Cuentas = cuenta is null ? null : nombres.Select(_ => cuenta).ToList(),
            Unineg = unineg,
        }, sesion, ct);

        if (!validez.Ok)
        {
            r.Fallas.Add($"cajas: {validez.Mensaje}");
            return;
        }

        // The apply reuses the proposal's session, changing only the turn.
        var aplicado = await this.comprobantes.AplicarAsync(alias, sesion with { TurnId = TurnoAplicar }, ct);
        if (!aplicado.Ok && !NadaPendiente(aplicado.Mensaje))
        {
            r.Fallas.Add($"cajas: {aplicado.Mensaje}");
            return;
        }

        r.Hechos.Add($"Cajas: {nombres.Count} nueva(s) ({string.Join(", ", nombres)}), cada una con su permiso; quedan {cantidad}. " +
                     (cuenta is null
                         ? "Nacieron sin cuenta contable."
                         : $"Imputan a la cuenta {cuenta}, la de «{existente!.Nombre.Trim()}»: si cada caja lleva la suya, se cambia en Cajas."));

        // Boxes without an account are reported as pending rather than applied.
        if (cuenta is null)
            r.Pendientes.Add("tesoreria.cajas: las cajas nuevas no tienen cuenta contable y no imputan hasta cargársela en Cajas");
        else
            r.Aplicadas.Add("tesoreria.cajas");
    }

    private async Task ConfigurarFlujosAsync(string alias, List<CircuitoDeVenta> circuitos, string mueve, string operador, string? controla, CancellationToken ct, Resultado r)
    {
        if (circuitos.Count == 0) return;

        // The stock mover is chosen once, from the first circuit, and used for every circuit.
        // "remito" is overridden to "factura" when the answer says the invoice or ticket moves
        // stock.
        var mueveStock = circuitos[0].ConRemito ? "remito" : "factura";
        if (mueveStock == "remito" && mueve == "La factura o el ticket") mueveStock = "factura";

        foreach (var circuito in circuitos)
        {
            // Each circuit gets a freshly cleared session, so a failed circuit does not block the
            // next one.
            var sesion = new ComprobanteWriteSesion(SesionBorrador, TurnoPropuesta, operador);
            this.comprobantes.LimpiarBorrador(alias, sesion);

            var propuesta = await this.comprobantes.ProponerFlujoAsync(alias, new ComprobanteFlujoRequestDTO
            {
                Pasos = circuito.Familias,
                MueveStock = mueveStock,
                ReusarExistentes = true,
            }, sesion, ct);

            if (!propuesta.Ok)
            {
                r.Fallas.Add($"circuito «{circuito.Texto}»: {propuesta.Mensaje}");
                continue;
            }

            var aplicado = await this.comprobantes.AplicarAsync(alias, sesion with { TurnId = TurnoAplicar }, ct);

            if (aplicado.Ok)
                r.Hechos.Add($"Circuito «{circuito.Texto}», el stock lo mueve {(mueveStock == "remito" ? "el remito" : "la factura")}.");
            else if (NadaPendiente(aplicado.Mensaje))
                r.Hechos.Add($"El circuito «{circuito.Texto}» ya estaba armado.");
            else
                r.Fallas.Add($"circuito «{circuito.Texto}»: {aplicado.Mensaje}");
        }

        // Adds a pending item only when an answer was given and Si rejects it.
        if (controla is not null && !Si(controla))
            r.Pendientes.Add("stock.controla: No (apagar el control de stock de los comprobantes)");
    }
}
