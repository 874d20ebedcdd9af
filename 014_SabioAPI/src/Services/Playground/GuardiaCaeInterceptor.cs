using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using System;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.GlobalUsings;

namespace SabioAPI.Services.Playground
{
    /// <summary>
    /// El candado de las bases demo en la capa de entidades: ninguna escritura que pase por
    /// SaveChanges prende el CAEA de un talonario (<c>TalonariosModel</c>) ni escribe el
    /// certificado del CAE (<c>ParametrosModel</c>) en una base demo.
    /// <para/>
    /// Sólo actúa sobre las bases demo; en una base real no hace nada.
    /// </summary>
    public sealed class GuardiaCaeInterceptor : SaveChangesInterceptor
    {
        /// <summary>
        /// The sync and async paths both check, so neither form of SaveChanges gets past.
        /// </summary>
        public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
        {
            Revisar(eventData.Context);
            return base.SavingChanges(eventData, result);
        }

        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
            DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            Revisar(eventData.Context);
            return base.SavingChangesAsync(eventData, result, cancellationToken);
        }

        /// En una base demo, rechaza con el mensaje de la demo las altas y cambios que prenden
        /// CAEA o tocan el certificado.
        private static void Revisar(DbContext? db)
        {
            // The demo check happens once per save, before any entries are looked at.
            if (db is null || !BasesDemo.EsDemo(db)) return;

            foreach (var entrada in db.ChangeTracker.Entries())
            {
                // Deletes and unchanged entries pass. Removing a certificate or an enabled
                // talonario is not blocked.
                if (entrada.State is not (EntityState.Modified or EntityState.Added)) continue;

                bool toca;
                switch (entrada.Entity)
                {
                    case SabioDbContext.TalonariosModel t:
                        // Only the current value is checked. A modified talonario that already had
                        // CAEA on is rejected on any save.
                        toca = t.Escaea == true; // apagarlo sí se permite
                        break;
                    case SabioDbContext.ParametrosModel p:
                        // GENCAE* parameters can still be written here; only CAECERT and its
                        // variants are blocked.
                        toca = BasesDemo.EsCertificado(p.Codigo);
                        break;
                    default:
                        toca = false;
                        break;
                }
                // Throwing before the base call aborts the whole save, so no other entry in the
                // batch is written.
                if (toca) throw new InvalidOperationException(BasesDemo.MsgCae);
            }
        }
    }
}
