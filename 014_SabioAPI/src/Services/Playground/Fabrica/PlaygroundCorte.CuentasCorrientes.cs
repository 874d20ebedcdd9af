using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesCon;

namespace SabioAPI.Services.Playground.Fabrica;

public sealed partial class PlaygroundCorte : IProcesoLargo
{
    // ───────────────────── 6. CUENTAS CORRIENTES ─────────────────────
    //
    // Por cada cuenta corriente con saldo se graba un comprobante de
    // saldo inicial. El código de comprobante sale de CORTEHISTO según
    // el lado de la cuenta, si es presupuesto y el signo del saldo.

    private async Task<int> CuentasCorrientesAsync(
        SabioDbContext.SabioDbContext db, IServiceProvider servicios,
        ContextoPaso ctx, FotoCorte foto, Datos c, CancellationToken ct)
    {
        var codigos = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == "CORTEHISTO")
            .Select(p => new { p.Texto1, p.Texto2, p.Memo2 })
            .FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException(
                "Falta CORTEHISTO en la producción.");
        var vencom = Codigos(codigos.Texto1);
        var deupre = Codigos(codigos.Texto2);
        var comactual = (codigos.Memo2 ?? "").Trim();
        var todos = vencom.Concat(deupre).ToList();
        var talones = await db.Comproxtal.AsNoTracking()
            .Join(db.Talonarios.AsNoTracking(), x => x.Talona, t => t.Numero,
                  (x, t) => new { x, t })
            .Where(h => h.t.Boca == 1 && h.x.Letra == "X")
            .Select(h => new { Compro = h.x.Compro, Talona = h.x.Talona })
            .ToListAsync(ct);
        var porCodigo = talones.GroupBy(x => x.Compro.Trim(),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Talona,
                StringComparer.OrdinalIgnoreCase);

        var turno = await TurnoDeCajaAsync(db, servicios, ctx, ct);

        // Idempotencia: cuentas que ya tienen su comprobante de saldo en la
        // fecha de inicio. Un reintento tras el fallo de otra cuenta no
        // duplica saldos ya grabados.
        var yaProcesadas = (await db.Movcontables.AsNoTracking()
                .Where(m => m.Fecha == c.Inicio && todos.Contains(m.Compro))
                .Select(m => new { m.Ctacte, m.Compro })
                .ToListAsync(ct))
            .Select(m => $"{m.Ctacte}|{m.Compro.Trim()}")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var svc = servicios.GetRequiredService<Domain.IComprobantesContablesService>();
        // Balances that round to 0.00 get no voucher, so 0.004 is skipped while 0.005 is recorded
        // as 0.01.
        var cuentas = foto.CuentasHastaCorte
            .Where(x => Math.Round(Math.Abs(x.Saldo), 2) > 0m).ToList();
        int grabados = 0;
        for (int i = 0; i < cuentas.Count; i++)
        {
            var fila = cuentas[i];
            // Comprobante según el lado de la cuenta, si es presupuesto y
            // el signo del saldo.
            var lado = fila.Deudor ? vencom : deupre;
            // Each list is read by position: 0 real positive, 1 budget positive, 2 real negative,
            // 3 budget negative. A CORTEHISTO text yielding fewer than four codes throws here on
            // the first account of that side.
            string codigo = fila.Presup
                ? (fila.Saldo >= 0 ? lado[1] : lado[3])
                : (fila.Saldo >= 0 ? lado[0] : lado[2]);
            // The key mixes Ctacte with the code chosen for the current sign and budget flag, so
            // an account whose saldo changed sign since the earlier run is not skipped and gets a
            // voucher of the other type.
            if (yaProcesadas.Contains($"{fila.Ctacte}|{codigo}")) continue; // ya grabado (recovery)
            // Progress is reported every ten accounts and only reaches 80% here, leaving room for
            // later steps. Skipped accounts also skip this report.
            if (i % 10 == 0)
                ctx.Avance($"cuentas corrientes ({i + 1} de {cuentas.Count})",
                    (i * 80) / Math.Max(cuentas.Count, 1));
            // IdempotencyKey is built from the cut, the account and the code, so a repeated call
            // for the same account and type carries the same key.
            var req = new GrabarVenComRequest
            {
                CodigoComprobante = codigo,
                IdempotencyKey = $"corte-{c.Id}-{fila.Ctacte}-{codigo}",
                Cabecera = new GrabarVenComCabeceraDTO
                {
                    Cuenta = fila.Ctacte,
                    Fecha = c.Inicio,
                    Fecven = c.Inicio,
                    Moneda = 1,
                    Tasa = 1,
                    Lispre = 1,
                    Deposito = 1,
                    Cencos = 1,
                    Forpag = 2,
                    Obsolmedorn = Recortar(
                        $"Saldo inicial {(fila.Deudor ? "Deudores" : "Proveedores")} "
                        + $"{(fila.Presup ? "presupuesto" : "reales")} - {fila.Nombre}", 250),
                    Talonario = porCodigo.GetValueOrDefault(codigo),
                    TalonarioLetra = "X",
                    TurnoCaja = turno,
                    PercepcionIvaManual = 0m,
                    PercepcionIibbManual = 0m,
                    PercepcionGanManual = 0m,
                },
                Lineas =
                [
                    new GrabarVenComLineaDTO
                    {
                        Orden = 1,
                        Codart = comactual,
                        Descri = Recortar($"Saldo inicial {fila.Nombre}", 100),
                        Cantid = 1m,
                        Preuni = Math.Round(Math.Abs(fila.Saldo), 2, MidpointRounding.AwayFromZero),
                        Iva = 0m,
                        Lispre = 1,
                        Cencos = 1,
                        DiscriminaIva = false,
                        MueveStock = false,
                    },
                ],
            };
            var resp = await svc.GrabarComprobanteVentaAsync(req);
            // Any failure aborts the whole step; accounts already recorded stay, and the rerun
            // skips them via yaProcesadas.
            if (!resp.Success)
                throw new InvalidOperationException(
                    $"Saldo de {fila.Nombre} ({codigo}): "
                    + (resp.Error?.Detail ?? (resp.ErroresValidacion.Count > 0
                        ? string.Join(" ", resp.ErroresValidacion) : "no se pudo grabar")));
            grabados++;
        }
        ctx.Bitacora($"Cuentas corrientes: {grabados:N0} comprobantes de saldo grabados "
            + $"({cuentas.Count:N0} cuentas con saldo).");
        // Returns accounts with saldo, not vouchers recorded in this run.
        return cuentas.Count;
    }
}
