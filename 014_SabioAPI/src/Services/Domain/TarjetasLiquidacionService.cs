/*
 * Reads and edits card coupon data through the SabioDbContext passed to every method. It lists
 * pending coupons from the V_Tarjetas view, lists coupons tied to an accounting seat through
 * Movcupones, lists active card brands, runs a filtered and paged card query, and joins a coupon
 * to its collection records. It also deletes a coupon movement together with its seat lines, and
 * updates a coupon's card data. The class keeps no state of its own. Reads use AsNoFracking-free
 * tracking only in the update, which needs a tracked entity for SaveChangesAsync.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public class TarjetasLiquidacionService : ITarjetasLiquidacionService
    {
        /// <summary>
        /// Each filter is applied only when its value is above zero, so a filter object left at
        /// zero returns every row of the view, subject to soloReales. Rows are sorted by Descri and
        /// then by Fecha.
        /// </summary>
        public async Task<List<CuponLiquidacionItemDTO>> ObtenerCuponesPendientesAsync(
            SabioDbContext.SabioDbContext db,
            CuponesLiquidacionFiltrosDTO filtros,
            bool soloReales = true)
        {
            IQueryable<V_TarjetasModel> q = db.V_Tarjetas.AsNoTracking();

            if (filtros.Estado > 0)
                q = q.Where(v => v.Numest == filtros.Estado);

            if (filtros.TurnoCaja > 0)
                q = q.Where(v => v.Movcaj == filtros.TurnoCaja);

            if (filtros.TipoTar > 0)
                q = q.Where(v => v.Tiptar == filtros.TipoTar);

            if (filtros.Tarjeta > 0)
                q = q.Where(v => v.Tarjet == filtros.Tarjeta);

            // Under EF Core's SQL translation, rows whose Presup is null fail this equality as
            // well, so only rows with Presup exactly 0 remain.
            if (soloReales)
                q = q.Where(v => v.Presup == 0);

            // The projection runs in the database. Every item starts with Aplica false, a null
            // Monto becomes 0 and a null Descri becomes an empty string.
            List<CuponLiquidacionItemDTO> items = await q
                .OrderBy(v => v.Descri)
                .ThenBy(v => v.Fecha)
                .Select(v => new CuponLiquidacionItemDTO
                {
                    Numint = v.Numint,
                    Destar = v.Descri ?? string.Empty,
                    Fecha = v.Fecha,
                    Nrocom = v.Nrocom,
                    Autori = v.Autori,
                    Numtar = v.Numtar,
                    Titula = v.Titula,
                    Monto = v.Monto ?? 0,
                    Aplica = false,
                    Tiptar = v.Tiptar,
                    Numest = v.Numest,
                })
                .ToListAsync();

            return items;
        }

        /// <summary>
        /// Returns the coupons that have at least one Movcupones row under the given seat. The Any
        /// check becomes an EXISTS test, so a coupon with several movements under that seat still
        /// appears once.
        /// </summary>
        public async Task<List<CuponLiquidacionItemDTO>> ObtenerCuponesLiquidadosAsync(
            SabioDbContext.SabioDbContext db,
            int asiento)
        {
            // Only the needed columns are read here. The mapping to the DTO runs in memory after
            // ToListAsync.
            var list = await db.V_Cupones
                .AsNoTracking()
                .Where(c => db.Movcupones.Any(m => m.Numint == c.Numint && m.Asient == asiento))
                .Select(c => new
                {
                    c.Numint,
                    c.Tarjet,
                    c.Numtar,
                    c.Autori,
                    c.Titula,
                    c.Monto,
                    c.Tippag,
                    c.Telefo,
                    c.Id_Web,
                })
                .ToListAsync();

            // A null Tippag falls back to "T" plus the Tarjet number, so Tarjet 5 gives "T5".
            // Fecha is set to DateTime.MinValue because no date is read. Tiptar comes from the
            // sign of Monto: -10 gives 1, 0 or 25 gives 0, and a null Monto gives null. Nrocom and
            // Numest keep their defaults.
            return list.Select(c => new CuponLiquidacionItemDTO
            {
                Numint = c.Numint,
                Destar = c.Tippag ?? $"T{c.Tarjet}",
                Fecha = DateTime.MinValue,
                Autori = c.Autori,
                Numtar = c.Numtar,
                Titula = c.Titula,
                Monto = c.Monto ?? 0,
                Aplica = true,
                Tiptar = c.Monto.HasValue ? (c.Monto < 0 ? (short)1 : (short)0) : (short?)null
            }).ToList();
        }

        /// <summary>
        /// Following EF Core's C# null semantics, brands whose Desact is false or null are kept,
        /// and only true excludes a brand.
        /// </summary>
        public async Task<List<MarcaTarjetaItemDTO>> ObtenerMarcasTarjetaAsync(
            SabioDbContext.SabioDbContext db)
        {
            return await db.Tarjetas.AsNoTracking()
                .Where(t => t.Desact != true)
                .OrderBy(t => t.Descri)
                .Select(t => new MarcaTarjetaItemDTO
                {
                    Numero = t.Numero,
                    Descripcion = t.Descri ?? string.Empty,
                    Tipo = t.Tipo,
                })
                .ToListAsync();
        }

        /// <summary>
        /// Every filter above zero, or non-blank for text, narrows the query. TotalCount is taken
        /// before paging, and then a single page of items is read.
        /// </summary>
        public async Task<ConsultaTarjetasResponseDTO> ConsultarTarjetasAsync(
            SabioDbContext.SabioDbContext db,
            ConsultaTarjetasFiltrosDTO filtros,
            bool soloReales = true)
        {
            ConsultaTarjetasResponseDTO response = new() { Success = true };
            IQueryable<V_TarjetasModel> q = db.V_Tarjetas.AsNoTracking();

            if (filtros.Estado > 0)
                q = q.Where(v => v.Numest == filtros.Estado);

            if (filtros.Tarjeta > 0)
                q = q.Where(v => v.Tarjet == filtros.Tarjeta);

            if (filtros.TipoTar > 0)
                q = q.Where(v => v.Tiptar == filtros.TipoTar);

            if (filtros.Caja > 0)
                q = q.Where(v => v.Nrocaj == filtros.Caja);

            if (filtros.TurnoCaja > 0)
                q = q.Where(v => v.Movcaj == filtros.TurnoCaja);

            if (filtros.Cuenta > 0)
                q = q.Where(v => v.Cuenta == filtros.Cuenta);

            if (filtros.Proveedor > 0)
                q = q.Where(v => v.Ctacte == filtros.Proveedor);

            if (filtros.Sucursal > 0)
                q = q.Where(v => v.Numsuc == filtros.Sucursal);

            // The match ignores case and finds the text anywhere in the holder name, because the
            // input is trimmed and upper-cased and the column is upper-cased too. For example, "
            // abc " matches a holder "ZABCD".
            if (!string.IsNullOrWhiteSpace(filtros.Titular))
            {
                string titular = filtros.Titular.Trim().ToUpperInvariant();
                q = q.Where(v => v.Titula != null && v.Titula.ToUpper().Contains(titular));
            }

            // The card number is trimmed but otherwise compared as typed, so "1234" matches any
            // Numtar that contains those digits in that order.
            if (!string.IsNullOrWhiteSpace(filtros.NroTarjeta))
            {
                string nro = filtros.NroTarjeta.Trim();
                q = q.Where(v => v.Numtar != null && v.Numtar.Contains(nro));
            }

            // Only the date part of each bound is used. The whole FechaHasta day is included,
            // whatever the time carried by Fecha.
            if (filtros.FechaDesde.HasValue)
                q = q.Where(v => v.Fecha >= filtros.FechaDesde.Value.Date);

            if (filtros.FechaHasta.HasValue)
                q = q.Where(v => v.Fecha < filtros.FechaHasta.Value.Date.AddDays(1));

            if (soloReales)
                q = q.Where(v => v.Presup == 0);

            // The count runs on the filtered query before Skip and Take, so it reports all
            // matches, not just the size of the page.
            response.TotalCount = await q.CountAsync();

            // Page values below 1 become 1, and the page size is clamped to the range 1 to 500.
            // For example, Pagina 3 with PageSize 50 skips 100 rows, a PageSize of 0 becomes 1,
            // and 1000 becomes 500.
            int pagina = Math.Max(1, filtros.Pagina);
            int pageSize = Math.Clamp(filtros.PageSize, 1, 500);
            int skip = (pagina - 1) * pageSize;

            // Numint breaks ties between rows with the same Fecha. IdWeb comes from a correlated
            // subquery on Cupones and is the default value when no coupon row has that Numint.
            response.Items = await q
                .OrderByDescending(v => v.Fecha)
                .ThenBy(v => v.Numint)
                .Skip(skip)
                .Take(pageSize)
                .Select(v => new ConsultaTarjetasItemDTO
                {
                    Numint = v.Numint,
                    Tarjet = v.Tarjet,
                    Descri = v.Descri,
                    Numtar = v.Numtar,
                    IdWeb = db.Cupones.Where(c => c.Numint == v.Numint).Select(c => c.Id_Web).FirstOrDefault(),
                    Autori = v.Autori,
                    Monto = v.Monto,
                    Tippag = v.Tippag,
                    Titula = v.Titula,
                    Telefo = v.Telefo,
                    Tiptar = v.Tiptar,
                    Asient = v.Asient,
                    Reglon = v.Reglon,
                    Numest = v.Numest,
                    Nomest = v.Nomest,
                    Fecha = v.Fecha,
                    Compro = v.Compro,
                    Nrocom = v.Nrocom,
                    Movcaj = v.Movcaj,
                    Presup = v.Presup ?? 0,
                    Ctacte = v.Ctacte,
                    Numsuc = v.Numsuc,
                    Nomcaj = v.Nomcaj,
                    Nrocaj = v.Nrocaj,
                })
                .ToListAsync();

            return response;
        }

        /// <summary>
        /// Both joins are inner joins. A coupon is linked to Cobranzas rows whose Nrocom equals its
        /// Compro and whose Tadoct, Punven and Numsuc also match, and then to Cabcobranzas through
        /// Numcob to get the client code and name. With no match the list is empty, and several
        /// matches give several items.
        /// </summary>
        public async Task<List<MovimientoCuponTarjetaDTO>> ObtenerMovimientosCuponAsync(
            SabioDbContext.SabioDbContext db,
            int numint)
        {
            return await db.Cupones.AsNoTracking()
                .Where(c => c.Numint == numint)
                .Join(
                    db.Cobranzas.AsNoTracking(),
                    c => c.Compro,
                    cob => cob.Nrocom,
                    (c, cob) => new { c, cob })
                .Where(x =>
                    x.cob.Tadoct == x.c.Tadoct &&
                    x.cob.Punven == x.c.Punven &&
                    x.cob.Numsuc == x.c.Numsuc)
                .Join(
                    db.Cabcobranzas.AsNoTracking(),
                    x => x.cob.Numcob,
                    ca => ca.Numero,
                    (x, ca) => new MovimientoCuponTarjetaDTO
                    {
                        Numint = x.c.Numint,
                        Compro = x.c.Compro,
                        Tadoct = x.c.Tadoct,
                        Punven = x.c.Punven,
                        Nrocom = x.c.Nrocom,
                        CodCli = ca.Codcli,
                        NomCli = ca.Nomcli,
                    })
                .ToListAsync();
        }

        /// <summary>
        /// The checks run in a fixed order: valid ids, an existing movement, Estado 1, and no
        /// accounting entry under the seat. Only after all of them pass are the deletes attempted.
        /// Each failure returns Success false with a detail message, and only the not-found case
        /// sets StatusCode 404.
        /// </summary>
        public async Task<ResponseModelDTO> EliminarMovimientoCuponAsync(
            SabioDbContext.SabioDbContext db,
            int numint,
            int asient,
            short reglon)
        {
            ResponseModelDTO response = new();

            // reglon is not range-checked here. A reglon that matches no row is caught by the
            // lookup that follows.
            if (numint <= 0 || asient <= 0)
            {
                response.Success = false;
                response.Error = new ErrorModelDTO { Detail = "Datos de movimiento inválidos." };
                return response;
            }

            MovcuponesModel? mov = await db.Movcupones.AsNoTracking()
                .FirstOrDefaultAsync(m => m.Numint == numint && m.Asient == asient && m.Reglon == reglon);

            if (mov is null)
            {
                response.Success = false;
                response.Error = new ErrorModelDTO { StatusCode = 404, Detail = "Movimiento no encontrado." };
                return response;
            }

            if (mov.Estado != 1)
            {
                response.Success = false;
                response.Error = new ErrorModelDTO { Detail = "Solo se pueden eliminar movimientos en cartera." };
                return response;
            }

            // Any Movcontables row carrying this seat number blocks the delete, whatever its
            // coupon or line.
            bool tieneComprobante = await db.Movcontables.AsNoTracking()
                .AnyAsync(m => m.Asient == asient);

            if (tieneComprobante)
            {
                response.Success = false;
                response.Error = new ErrorModelDTO { Detail = "El movimiento tiene comprobante asociado." };
                return response;
            }

            // EF Core requires a transaction opened by user code to run inside the execution
            // strategy when a retrying strategy is configured. If the lambda runs again, it
            // overwrites the response fields.
            IExecutionStrategy strategy = db.Database.CreateExecutionStrategy();
            await strategy.ExecuteAsync(async () =>
            {
                // ExecuteDeleteAsync sends its statement straight to the database, bypassing the
                // change tracker, and runs inside this transaction. Both deletes therefore commit
                // or roll back together.
                await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
                try
                {
                    // Deletes only the movement of this coupon under the seat matching reglon; the
                    // check above proves that this row exists and is in portfolio.
                    await db.Movcupones
                        .Where(m => m.Numint == numint && m.Asient == asient && m.Reglon == reglon)
                        .ExecuteDeleteAsync();

                    short reglonSig = (short)(reglon + 1);
                    await db.Detasientos
                        .Where(d => d.Numero == asient && (d.Reglon == reglon || d.Reglon == reglonSig))
                        .ExecuteDeleteAsync();

                    await tx.CommitAsync();
                    response.Success = true;
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed rather than rethrown. The execution
                    // strategy therefore sees the lambda complete, and the caller gets only the
                    // generic message.
                    await tx.RollbackAsync();
                    MyLogger.logger.Error(ex, "EliminarMovimientoCuponAsync numint={Numint} asient={Asient}", numint, asient);
                    response.Success = false;
                    response.Error = new ErrorModelDTO { Detail = "No se pudo eliminar el movimiento." };
                }
            });

            return response;
        }

        /// <summary>
        /// The coupon is loaded with tracking, so SaveChangesAsync writes the assigned fields back.
        /// A null request or a Numint of zero or less is rejected before any query runs.
        /// </summary>
        public async Task<ResponseModelDTO> ModificarCuponAsync(
            SabioDbContext.SabioDbContext db,
            CuponModificarRequestDTO request)
        {
            ResponseModelDTO response = new();

            if (request is null || request.Numint <= 0)
            {
                response.Success = false;
                response.Error = new ErrorModelDTO { Detail = "No se indicó el cupón a modificar." };
                return response;
            }

            if (string.IsNullOrWhiteSpace(request.Numtar))
            {
                response.Success = false;
                response.Error = new ErrorModelDTO { Detail = "El número de tarjeta es obligatorio." };
                return response;
            }

            CuponesModel? cupon = await db.Cupones
                .FirstOrDefaultAsync(c => c.Numint == request.Numint);

            if (cupon is null)
            {
                response.Success = false;
                response.Error = new ErrorModelDTO { Detail = "No se pudo validar el cupón." };
                return response;
            }

            // Tarjet is copied as given. For the optional text fields, a null in the request
            // clears the column and a whitespace-only value is stored as an empty string.
            cupon.Tarjet = request.Tarjet;
            cupon.Numtar = request.Numtar.Trim();
            cupon.Autori = request.Autori?.Trim();
            cupon.Titula = request.Titula?.Trim();
            cupon.Telefo = request.Telefo?.Trim();

            // Change tracking sends an UPDATE only for the columns whose values actually changed.
            // If nothing changed, no statement is issued.
            await db.SaveChangesAsync();
            return response;
        }
    }
}
