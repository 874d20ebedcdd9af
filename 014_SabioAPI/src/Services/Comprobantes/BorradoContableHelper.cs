namespace SabioAPI.Services.Comprobantes
{
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.EntityFrameworkCore;
    using SabioDbContext;

    /// <summary>
    /// Ayudas para el borrado de un comprobante contable: control de referencias,
    /// limpieza de las hijas web y desvinculación de aplicaciones y liquidaciones.
    /// </summary>
    internal static class BorradoContableHelper
    {
        /// <summary>Verifica si el asiento tiene referencias y devuelve la cadena legible, o null.</summary>
        public static async Task<string?> ControlarReferenciasAsync(SabioDbContext db, int asient)
        {
            // With no $CONTROLA parameter or an empty Memo1, no reference check runs and the
            // delete proceeds.
            var sql = await db.Parametros.AsNoTracking()
                .Where(p => p.Codigo == "$CONTROLA")
                .Select(p => p.Memo1)
                .FirstOrDefaultAsync();
            if (string.IsNullOrWhiteSpace(sql)) return null;

            var r = await DbHelper.ExecStoredProcedureSingleAsync(db,
                "Controlar_Comprobantes_X_Nro_Interno",
                ("Asient_Input", asient),
                ("Tr_Integridad", sql.Trim()));
            // A failed procedure call blocks the delete, the same as having references.
            if (!r.WasSuccessful) return "No se pudieron verificar las referencias del comprobante.";
            return !string.IsNullOrWhiteSpace(r.Item1) ? r.Item1 : null;
        }

        /// <summary>Borra las hijas web del asiento (Dtos_X_Cont y Caea_X_Movcontables).</summary>
        public static async Task BorrarHijasWebAsync(SabioDbContext db, int asient)
        {
            // Both deletes run directly in the database and skip the change tracker, so entities
            // already loaded in this context can be stale.
            await db.Dtos_X_Cont.Where(d => d.Asient == asient).ExecuteDeleteAsync();
            await db.Caea_X_Movcontables.Where(c => c.Asient == asient).ExecuteDeleteAsync();
        }

        /// <summary>
        /// Busca el comprobante de sobrefacturación (código en el parámetro ARTSOBREFA) que
        /// aplica a este asiento y devuelve su asiento, o 0 si no hay parámetro o no existe.
        /// </summary>
        public static async Task<int> ContraSobrefacturacionAsync(SabioDbContext db, int asient)
        {
            string? codSobre = await db.Parametros.AsNoTracking()
                .Where(p => p.Codigo == "ARTSOBREFA")
                .Select(p => p.Memo1)
                .FirstOrDefaultAsync();

            if (string.IsNullOrWhiteSpace(codSobre)) return 0;

            codSobre = codSobre.Trim();

            // The condition Asient != asient keeps the voucher itself out of the match.
            // FirstOrDefault on an int returns 0 when there is no match, the same as having no
            // parameter.
            var generador = await db.Movcontables.AsNoTracking()
                .Where(m => m.Compro == codSobre && m.Contra == asient && m.Asient != asient)
                .Select(m => m.Asient)
                .FirstOrDefaultAsync();

            return generador;
        }

        /// <summary>
        /// Desvincula de un comprobante borrado los rastros que apuntan a su asiento:
        /// - libera Liqpro en Detmovcontables y Detimpuestos
        /// - borra los Det_Liquidaciones_X_Monto del asiento
        /// - si existe el parámetro PERMUNTUCU, desvincula (Contra=0) los movimientos con
        ///   retenciones (Retgan/Dedne2) que aplicaban al asiento.
        /// </summary>
        public static async Task LimpiarTrasBorrarAsync(SabioDbContext db, int asient)
        {
            // Liqpro is reset to 0 instead of deleting the rows, so detail lines settled by the
            // deleted voucher stay and become free to settle again.
            await db.Detmovcontables.Where(d => d.Liqpro == asient).ExecuteUpdateAsync(u => u.SetProperty(d => d.Liqpro, 0));
            await db.Detimpuestos.Where(d => d.Liqpro == asient).ExecuteUpdateAsync(u => u.SetProperty(d => d.Liqpro, 0));
            await db.Det_Liquidaciones_X_Monto.Where(dm => dm.Comliq == asient).ExecuteDeleteAsync();

            // PERMUNTUCU only needs to exist; its value is not read.
            if (await db.Parametros.AsNoTracking().AnyAsync(p => p.Codigo == "PERMUNTUCU"))
            {
                // Only movements that carry a nonzero Retgan or Dedne2 are unlinked; other
                // movements applied to this voucher keep their Contra.
                await db.Movcontables.Where(m => m.Contra == asient
                        && ((m.Retgan != null && m.Retgan != 0) || (m.Dedne2 != null && m.Dedne2 != 0)))
                    .ExecuteUpdateAsync(u => u.SetProperty(m => m.Contra, 0));
            }
        }

        // Nombre legible de un comprobante (comprobante + número).
        private static string Nombre(string? compro, string? nrocom)
            => ((compro?.Trim() ?? "") + " " + (nrocom?.Trim() ?? "")).Trim();
    }
}
