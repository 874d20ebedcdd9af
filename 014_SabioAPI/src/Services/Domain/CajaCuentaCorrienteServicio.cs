using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Códigos de comprobante con que la cuenta corriente separa lo que debe la cuenta de lo que
/// paga, como los usa CrmCobrosService para el saldo vencido: los de la empresa en COMPROBANTES,
/// las facturas y notas de débito (ventas, TIPO 1 con signo "+") y los recibos (cobros, TIPO 4),
/// como los distingue el buscador de comprobantes.
/// </summary>
public sealed class CajaCuentaCorrienteServicio
{
    public List<string> CodigosFactura { get; private init; } = [];

    public List<string> CodigosCobro { get; private init; } = [];

    public static async Task<CajaCuentaCorrienteServicio> LeerAsync(SabioDbContext.SabioDbContext db, CancellationToken ct) => new()
    {
        CodigosFactura = await db.Comprobantes.AsNoTracking().Where(c => c.Tipo == 1 && c.Signo == "+").Select(c => c.Codigo.Trim()).ToListAsync(ct),
        CodigosCobro = await db.Comprobantes.AsNoTracking().Where(c => c.Tipo == 4).Select(c => c.Codigo.Trim()).ToListAsync(ct),
    };
}
