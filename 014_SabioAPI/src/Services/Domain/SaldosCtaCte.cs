using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

public sealed class SaldoMovimiento
{
    public int Asient { get; init; }
    public int Ctacte { get; init; }
    public decimal Saldo { get; init; }
}

public static partial class SaldosCtaCte
{
    /// <summary>
    /// A balance within half a cent either way counts as settled, so rounding leftovers do not
    /// leave a document pending.
    /// </summary>
    public const decimal ToleranciaSaldoCompro = 0.005m;

    /// <summary>
    /// The pending balance of each movement, from the V_MOVCONTABLES_SALDOS view: rows settled
    /// within the tolerance above drop out. Composable, so callers join and group it in the query.
    /// </summary>
    public static IQueryable<SaldoMovimiento> Pendientes(SabioDbContext.SabioDbContext db) =>
        from s in db.V_Movcontables_Saldos.AsNoTracking()
        join m in db.V_Movcontables_1.AsNoTracking() on s.Asient equals m.Asient
        where s.Saldo > ToleranciaSaldoCompro || s.Saldo < -ToleranciaSaldoCompro
        select new SaldoMovimiento { Asient = s.Asient, Ctacte = m.Ctacte, Saldo = s.Saldo ?? 0m };
}

public sealed class SaldoComprobanteCuenta
{
    public int Asient { get; init; }
    public DateTime Fecha { get; init; }
    public string Signo { get; init; } = "+";
    public DateTime? Fecven { get; init; }
    public short Forpag { get; init; }
    public decimal? Saldo { get; init; }

    /// <summary>
    /// A null balance is never pending.
    /// </summary>
    public bool Pendiente => Saldo is { } s && (s > SaldosCtaCte.ToleranciaSaldoCompro || s < -SaldosCtaCte.ToleranciaSaldoCompro);

    /// <summary>
    /// The balance is negated unless the sign is exactly "+"; a null balance counts as zero.
    /// </summary>
    public decimal SaldoConSigno => (Saldo ?? 0) * (Signo == "+" ? 1 : -1);
}
