using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia;
using SabioDbContext;
using Serilog;
namespace SabioAPI.Services;
/// <summary>Permite consultar la cta cte de un determinado dómino</summary>
public partial class ConsultaCtaCteService : ServiceErrorBase, IConsultaCtaCteService
{
    /// <summary>
    /// Resuelve la sucursal del depósito del usuario autenticado. Solo aplica a
    /// clientes (TipoUsuario=0); para los demás tipos devuelve 0 (ver todos).
    /// </summary>
    private async Task<short> DepositoDelUsuarioAsync(SabioDbContext.SabioDbContext db)
    {
        // Anything other than a customer, or a customer whose UserId claim is missing or not a
        // valid short, gets 0, which callers treat as all branches. If the user or their warehouse
        // has no matching row, FirstOrDefaultAsync also yields 0, so an unlinked customer is
        // scoped the same as staff.
        if (Claim("TipoUsuario") != 0.ToString(System.Globalization.CultureInfo.InvariantCulture)
            || !short.TryParse(Claim("UserId"), out var usuario))
            return 0;
        // Query composable: join Usuarios×Depositos filtrado por el propio usuario.
        // EF traduce a un SELECT con JOIN; devuelve el Numsuc de su depósito.
        return await db.Usuarios.AsNoTracking()
            .Join(db.Depositos.AsNoTracking(),
                u => u.Deposi,
                d => d.Numero,
                (u, d) => new { u, d })
            .Where(x => x.u.Numero == usuario)
            .Select(x => x.d.Numsuc)
            .FirstOrDefaultAsync();
    }
}
