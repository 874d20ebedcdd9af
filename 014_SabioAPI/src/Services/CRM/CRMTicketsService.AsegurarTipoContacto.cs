/*
 * Returns the number of the Tipocuenta row named NombreTipoContacto, creating that row when no
 * name matches it after trimming and ignoring case.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        static async Task<short> AsegurarTipoContacto(SabioDbContext.SabioDbContext db)
        {
            var tipos = await db.Tipocuenta.AsNoTracking()
                .Select(t => new { t.Numero, t.Nombre }).ToListAsync();
            var existente = tipos.FirstOrDefault(t => (t.Nombre ?? "").Trim().Equals(NombreTipoContacto, StringComparison.OrdinalIgnoreCase));
            if (existente != null) return existente.Numero;
            // New numbers continue from the highest existing one: an empty table gives 1, and a
            // maximum of 7 gives 8.
            short nuevo = tipos.Count == 0 ? (short)0 : tipos.Max(t => t.Numero);
            nuevo = (short)(nuevo + 1);
            // When any Plancuentas row exists, the new type takes the first one's Cuenta;
            // otherwise Cuenta stays unset.
            var planDefault = await db.Plancuentas.Select(p => p.Cuenta).FirstOrDefaultAsync();
            var t2 = new TipocuentaModel { Numero = nuevo, Nombre = NombreTipoContacto };
            if (!string.IsNullOrEmpty(planDefault)) t2.Cuenta = planDefault;
            db.Tipocuenta.Add(t2);
            // Saves immediately, so the returned number refers to a stored row.
            await db.SaveChangesAsync();
            return nuevo;
        }
    }
}
