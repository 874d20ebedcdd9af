/*
 * Builds a credit-limit alert list for one company alias. It first checks whether any enabled
 * account has a positive credit limit. It then sums each such account's pending current-account
 * balance in the database. It keeps the accounts whose balance reaches the configured percentage
 * of their limit, and also those already over it if IncluirSuperados is set. The result comes back
 * as rows sorted by percentage used, together with columns and a summary line.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones;

public sealed class AccionAvisoLimiteCredito : AccionAvisoListado
{
    public AccionAvisoLimiteCredito(ISabioDbContextFactory dbFactory) : base(dbFactory)
    {
    }

    public override string Plantilla => "LIMITE";

    protected override string Nombre => "Clientes cerca de su límite de crédito";

    protected override string Descripcion =>
        "Te avisa qué clientes están por pasar su límite de crédito (o ya lo pasaron), con cuánto les queda disponible.";

    protected override string Icono => "trending-up";

    protected override string[] Formularios =>
        ["CuentaCorriente", "frmCtaCte", "FrmCtaCte", "CtaCte", "ConsultaSaldosPanel", "MovimientosCtaCte", "frmMovCC", "FrmMovCC", "FRMMOVCC"];

    protected override string NombrePantallas => "la cuenta corriente de los clientes";

    protected override string EtiquetaPorcentaje => "Avisar desde el (% del límite usado)";

    /// <summary>Tope del porcentaje para mostrar. Por encima se están pasando el límite por mucho.</summary>
    private const decimal MaxPorcentajeMostrado = 9_999m;

    protected override string Detalle(AutomatizacionConfigDTO config)
    {
        return config.IncluirSuperados
            ? $"Clientes con el {config.Porcentaje} % o más de su límite de crédito usado, incluidos los que ya lo pasaron"
            : $"Clientes con entre el {config.Porcentaje} % y el 100 % de su límite de crédito usado (por pasarlo)";
    }

    protected override async Task<string?> NoAplicaEnEmpresaAsync(string alias)
    {
        using var db = Db(alias);
        var hay = await db.Cuentas.AsNoTracking()
            .AnyAsync(c => c.Limcta > 0 && c.Habili == true);
        // Returning a message instead of null signals that the alert does not apply to this
        // company.
        return hay ? null : "Ningún cliente tiene límite de crédito cargado.";
    }

    protected override async Task<AvisoListado?> ConsultarAsync(
        string alias, AutomatizacionConfigDTO config, DateTime hoy, CancellationToken ct)
    {
        using var db = Db(alias);

        var cuentas = db.Cuentas.AsNoTracking()
            .Where(c => c.Limcta > 0 && c.Habili == true);

        // Balances are summed per account in the query, and the join limits them to enabled
        // accounts with a limit, so an account without pending balances yields no row.
        var saldos = await SaldosCtaCte.Pendientes(db)
            .Join(cuentas, s => s.Ctacte, c => c.Numint, (s, c) => new { s, c })
            .GroupBy(a => a.s.Ctacte, a => a.s)
            .Select(g => new { Ctacte = g.Key, Saldo = g.Sum(x => x.Saldo) })
            .ToListAsync(ct);

        var clientes = await cuentas
            .Select(c => new { c.Numint, c.Numero, c.Nombre, Limite = c.Limcta!.Value })
            .ToListAsync(ct);

        // Converts the configured percentage to a fraction, e.g. 80 becomes 0.8.
        var umbral = config.Porcentaje / 100m;

        var filasOrdenadas = saldos
            .Join(clientes, s => s.Ctacte, c => c.Numint, (s, c) => new { s, c })
            .Where(a => a.s.Saldo >= a.c.Limite * umbral &&
                        (config.IncluirSuperados || a.s.Saldo <= a.c.Limite))
            // Se acota: más del 9999 % ya no aporta y manda decimales largos al centenar.
            .Select(a => new { a, Usado = Math.Min(a.s.Saldo / a.c.Limite * 100m, MaxPorcentajeMostrado) })
            .OrderByDescending(x => x.Usado)
            .Select(x => new
            {
                x.a.c.Nombre,
                x.a.c.Numero,
                x.a.c.Limite,
                x.a.s.Saldo,
                Usado = (int)Math.Round(x.Usado),
                Disponible = x.a.c.Limite - x.a.s.Saldo
            })
            .ToList();

        var columnas = new List<AvisoColumna>
        {
            new("Cliente", AvisoTipoColumna.Texto),
            new("Cuenta", AvisoTipoColumna.Numero),
            new("Límite", AvisoTipoColumna.Importe),
            new("Saldo", AvisoTipoColumna.Importe),
            new("% usado", AvisoTipoColumna.Numero),
            new("Disponible", AvisoTipoColumna.Importe)
        };

        var valores = filasOrdenadas
            .Select(c => (object?[])[c.Nombre?.Trim(), c.Numero, c.Limite, c.Saldo, c.Usado, c.Disponible])
            .ToList();

        // Counts clients already past their limit, shown only in the summary with superados
        // included.
        var superados = filasOrdenadas.Count(c => c.Disponible < 0m);
        // Adds plural endings only when the count is not 1.
        var detalle = config.IncluirSuperados
            ? $"{filasOrdenadas.Count} cliente{(filasOrdenadas.Count == 1 ? "" : "s")} en el {config.Porcentaje} % o más de su límite" +
              (superados > 0 ? $" ({superados} ya lo pasa{(superados == 1 ? "" : "n")})" : "")
            : $"{filasOrdenadas.Count} cliente{(filasOrdenadas.Count == 1 ? "" : "s")} por pasar su límite de crédito";

        return new AvisoListado(columnas, valores, detalle);
    }
}
