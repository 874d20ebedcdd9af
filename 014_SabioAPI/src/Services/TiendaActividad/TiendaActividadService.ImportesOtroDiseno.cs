/*
 * Works out cart amounts for the store. ImportesAsync gets every cart through CarritosDeAsync,
 * keeps the asked accounts, and checks stock only when all accounts are asked or some pending cart
 * has no receipt. Accounts with positive stock become importes, and ValorizarLoteAsync then values
 * them together with the pending account-to-receipt map. ComprobanteDeLaTiendaAsync finds the
 * store's receipt code in the general parameters first and, failing that, in the B2B
 * configuration.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad
{

    public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
    {
        private static async Task<string> ComprobanteDeLaTiendaAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            var parame = await db.Parames_Generals.AsNoTracking().Select(p => p.Parame).FirstOrDefaultAsync(ct);
            // When the general parameters give no code, the first B2b_Config row is used, and its
            // value may be null as well.
            string codigo = ParametroDeLaTienda(parame, "Comprobante");
            if (codigo != null)
            {
                return codigo;
            }

            var comprobante = await db.B2b_Config.AsNoTracking().Select(c => c.Comprobante).FirstOrDefaultAsync(ct);
            return comprobante;
        }

        public Task<TiendaCarritosImportesDTO> ImportesAsync(List<int> cuentas, CancellationToken ct = default)
        {
            return ConBaseAsync(async (SabioDbContext.SabioDbContext db, string alias) =>
            {
                (TiendaCarritosImportesDTO, List<int>) pendientesQuery = (new TiendaCarritosImportesDTO { Importes = [] }, []);
                var carritos = await CarritosDeAsync(db, alias, null, 0, ct, null);
                // ToDictionary throws if two carts share the same Cuenta.
                var todos = carritos.Select(x => x.Item1).ToDictionary(x => x.Cuenta, x => x.Id_Comprobante);
                // A null list means every cart; otherwise only the listed accounts that have a
                // cart are kept.
                var pedientes = (cuentas == null) ? todos : todos.Where(x => cuentas.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
                // Example: with cuentas = [7] and cart 7 holding a null Id_Comprobante, stock is
                // checked; with a non-null receipt it is not.
                var cambioStock = cuentas == null || pedientes.Keys.Any(r => todos[r] == null);
                if (cambioStock)
                {
                    DateTime toBeProcessed = DateTime.UtcNow.ApplyTimeZone(TimeZoneInfo.Local);
                    // Drops the milliseconds, so 10:15:42.731 becomes 10:15:42.000.
                    DateTime date = toBeProcessed.AddMilliseconds(-toBeProcessed.Millisecond);
                    // If the result disagrees with the local clock's hour, minute or second, the
                    // local DateTime.Now is used as is.
                    if (date != new DateTime(date.Year, date.Month, date.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second))
                    {
                        date = DateTime.Now;
                    }

                    // Adds up the positive quantities per account, counting only active,
                    // non-deleted users outside any blocking group, in movements with Operacion >
                    // 0 whose date window contains date.
                    var stockPositivos = await (from u in db.Usuarios
                                                join uc in db.Usuario_Cta on u.Id equals uc.Cuenta
                                                join ucd in db.Usuario_Cta_Det on uc.Id equals ucd.Id_Usuario_Cta
                                                join pm in db.Parames_Movstock on ucd.Id_stock equals pm.Id
                                                join pmd in db.Parames_Movstockdetalle on pm.Id_Mov equals pmd.Id
                                                where (from x in u.Usuarios_Grupo
                                                       where x.Grupo.Bloquear == true
                                                       select x).Count() == 0
                                                   && date >= pm.Fecha_Desde && date <= pm.Fecha_Hasta
                                                   && pmd.Cantidad > 0
                                                   && u.Estado && u.Activo == true && u.Baja != true && pm.Operacion > 0
                                                group pmd.Cantidad by uc.Cuenta into grp
                                                select new
                                                {
                                                    Cuenta = grp.Key,
                                                    TotalStock = (long)grp.Sum((int? x) => x)
                                                }).ToDictionaryAsync(x => x.Cuenta, x => x.TotalStock);

                    // Only accounts that are both pending and have stock get an entry.
                    pendientesQuery = (new TiendaCarritosImportesDTO
                    {
                        Importes = (from x in stockPositivos
                                    where pedientes.Keys.Contains(x.Key)
                                    select new TiendaCarritoImporteDTO
                                    {
                                        Cuenta = x.Key,
                                        StockDisponible = (x.Value > 0)
                                    }).ToList()
                    }, pedientes.Keys.Except(stockPositivos.Keys).ToList());
                }

                // Without a stock check, the list passed here is empty.
                return await ValorizarLoteAsync(pendientesQuery.Item1.Importes, pedientes, ct);
            }, "los importes de los carritos");
        }
    }
}
