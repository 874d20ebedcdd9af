using Comunes.Models.Cuentas;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>Servicio de Cuentas Corrientes de Clientes y Proveedores</summary>
public interface ICuentasCorrientesService
{
    /// <summary>Obtiene los movimientos de la cuenta corriente</summary>
    Task<List<MovimientoCtaCte>> ObtenerMovimientosAsync(SabioDbContext.SabioDbContext db, FiltroCtaCtesModel filtros, int numCta);

    /// <summary>Obtiene el saldo calculado de la cuenta corriente de la persona</summary>
    Task<decimal> ObtenerSaldoAsync(SabioDbContext.SabioDbContext db, int numCta, DateTime fecha = default, int nPre = -2);
}
