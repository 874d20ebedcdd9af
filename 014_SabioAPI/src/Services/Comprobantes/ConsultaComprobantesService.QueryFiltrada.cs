/*
 * Builds one deferred Entity Framework query over the comprobantes base view by chaining a Where
 * clause for each filter set in the DTO, so all active filters combine with AND. The query starts
 * untracked and restricted to visible rows, then gets table-group rules, exact-match filters on
 * codes and numeric keys, text matches, payment-movement flags and time filters. Next, the
 * article, despacho, date, saldo, aplicación, number-range and branch-exclusion helpers are
 * applied, with some returning a new query and others replacing q by ref. A free-text search comes
 * last. Nothing runs against the database here; the caller executes the returned query.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;
using System.Data;
using System.Text.Json;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesService : IConsultaComprobantesService
    {
        // ── Query base con filtros ────────────────────────────────────────────

        private IQueryable<V_Comprobantes_BaseModel> ConstruirQueryFiltrada(
            SabioDbContext.SabioDbContext db,
            ConsultaComprobantesFiltrosDTO filtros)
        {
            // AsNoTracking keeps the rows out of the change tracker, so results from this query
            // are for reading and are not saved back through this context.
            var q = db.V_Comprobantes_Base.AsNoTracking();

            // Filtro base siempre: solo comprobantes visibles (Oculta nula o 0)
            q = q.Where(v => v.Oculta == null || v.Oculta == 0);

            // --- Grupo de tablas (Movitipos.Grupo, OpcionRadio Grupo) y filtros básicos ---
            // Fidelidad Access: 1=Contables, 2=NoContables (Ncontab + Stocks), 0=Todos
            bool aplicarSoloContablesDefecto = filtros.ConEfectivo
                || filtros.ConTarjeta
                || filtros.ConCheque
                || filtros.ConTransferencia
                || filtros.FechaIngreso.HasValue;

            // Only TablaGrupo 1 and 2 choose tables explicitly. Any other value falls to the
            // default branch. That branch limits results to TablaContables only when a payment
            // flag or FechaIngreso is set. For example, TablaGrupo 0 with ConCheque true yields
            // only contables rows.
            if (filtros.TablaGrupo == 1)
            {
                // The column is upper-cased in SQL, so this match succeeds only if TablaContables
                // is itself written in upper case.
                q = q.Where(v => v.Tabla != null && v.Tabla.ToUpper() == TablaContables);
            }
            else if (filtros.TablaGrupo == 2)
            {
                q = q.Where(v => v.Tabla != null &&
                    (v.Tabla.ToUpper() == TablaNoContables || v.Tabla.ToUpper() == TablaStock));
            }
            else if (aplicarSoloContablesDefecto)
            {
                q = q.Where(v => v.Tabla != null && v.Tabla.ToUpper() == TablaContables);
            }

            // Zero and negative values count as no filter here, and the same rule applies to every
            // numeric key filter below.
            if (filtros.TipoCom != null && filtros.TipoCom > 0)
            {
                q = q.Where(v => v.Tipcom == filtros.TipoCom.Value);
            }

            if (!string.IsNullOrWhiteSpace(filtros.Compro))
            {
                // The code is normalized once on the client and compared to the upper-cased column
                // as an exact match, not a partial one.
                var cod = filtros.Compro.Trim().ToUpperInvariant();
                q = q.Where(v => v.Compro != null && v.Compro.ToUpper() == cod);
            }

            if (!string.IsNullOrWhiteSpace(filtros.FiltroCom))
            {
                // The ';'-separated list is trimmed and blank entries are dropped, so "fac; nc ;;"
                // becomes ["FAC","NC"]. Contains on the list becomes an IN condition.
                var codigos = filtros.FiltroCom
                    .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(c => c.ToUpperInvariant())
                    .ToList();
                // Input made only of separators, such as " ; ", leaves an empty list. The count
                // check then skips the filter instead of matching nothing.
                if (codigos.Count > 0)
                    q = q.Where(v => v.Compro != null && codigos.Contains(v.Compro.ToUpper()));
            }

            // Comprobantes elegidos: lista de códigos separados por ';' ("CODIGO1;CODIGO2;")
            if (!string.IsNullOrWhiteSpace(filtros.Compros))
            {
                // Compros is ANDed with Compro and FiltroCom, so when several of these are set, a
                // row must appear in every list. Distinct drops repeated codes before the IN list
                // is built.
                var elegidos = filtros.Compros
                    .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(c => c.ToUpperInvariant())
                    .Distinct()
                    .ToList();
                if (elegidos.Count > 0)
                    q = q.Where(v => v.Compro != null && elegidos.Contains(v.Compro.ToUpper()));
            }

            if (filtros.Cuenta != null && filtros.Cuenta > 0)
            {
                q = q.Where(v => v.Ctacte == filtros.Cuenta.Value);
            }

            if (filtros.Vendedor != null && filtros.Vendedor > 0)
            {
                q = q.Where(v => v.Nven == filtros.Vendedor.Value);
            }

            if (filtros.UnidadNegocio != null && filtros.UnidadNegocio > 0)
            {
                q = q.Where(v => v.Unineg == filtros.UnidadNegocio.Value);
            }

            if (filtros.Moneda != null && filtros.Moneda > 0)
            {
                q = q.Where(v => v.Moneda == filtros.Moneda.Value);
            }

            if (filtros.Sucursal != null && filtros.Sucursal > 0)
            {
                q = q.Where(v => v.Numsuc == filtros.Sucursal.Value);
            }

            if (filtros.Estado != null && filtros.Estado > 0)
            {
                q = q.Where(v => v.Numest == filtros.Estado.Value);
            }

            if (filtros.CentroCosto != null && filtros.CentroCosto > 0)
            {
                q = q.Where(v => v.Cencos == filtros.CentroCosto.Value);
            }

            if (filtros.FormaPago != null && filtros.FormaPago > 0)
            {
                q = q.Where(v => v.Forpag == filtros.FormaPago.Value);
            }

            if (filtros.NumAsiento != null && filtros.NumAsiento > 0)
            {
                q = q.Where(v => v.Asient == filtros.NumAsiento.Value);
            }

            if (!string.IsNullOrWhiteSpace(filtros.Obsolmedorn))
            {
                var obs = filtros.Obsolmedorn.Trim();
                // Unlike the other text filters, this substring match does not upper-case either
                // side, so case sensitivity depends on the column's collation.
                q = q.Where(v => v.Observ != null &&
                    EF.Functions.Like(v.Observ, $"%{obs}%"));
            }

            if (filtros.Categoria != null && filtros.Categoria > 0)
            {
                q = q.Where(v => v.Catego == filtros.Categoria.Value);
            }

            if (filtros.Actividad != null && filtros.Actividad > 0)
            {
                q = q.Where(v => v.Activi == filtros.Actividad.Value);
            }

            if (filtros.Provincia != null && filtros.Provincia > 0)
            {
                q = q.Where(v => v.Provin == filtros.Provincia.Value);
            }

            if (filtros.Transporte != null && filtros.Transporte > 0)
            {
                q = q.Where(v => v.Numtra == filtros.Transporte.Value);
            }

            if (filtros.Chofer != null && filtros.Chofer > 0)
            {
                q = q.Where(v => v.Numcho == filtros.Chofer.Value);
            }

            if (filtros.Vehiculo != null && filtros.Vehiculo > 0)
            {
                q = q.Where(v => v.Numveh == filtros.Vehiculo.Value);
            }

            // Registración: 1=No presupuesto, 2=Sí presupuesto(legacy API), 0=Todos
            if (filtros.Registracion == 1)
            {
                // No Presupuesto => comprobantes reales
                q = q.Where(v => v.Presup == null || v.Presup == 0);
            }
            else if (filtros.Registracion == 2)
            {
                // Only Presup equal to 1 counts as a budget. A value such as 2 is excluded by both
                // options 1 and 2 and appears only when Registracion is 0.
                q = q.Where(v => v.Presup == 1);
            }

            // CAE filter (grupo 4): permite aislar comprobantes con/sin CAE
            if (filtros.FiltroCae == 1)
                q = q.Where(v => v.Nrocae != null && v.Nrocae != "" && !EF.Functions.Like(v.Nrocae, "%PEND%")); // Con CAE
            else if (filtros.FiltroCae == 2)
                q = q.Where(v => v.Nrocae == null || v.Nrocae == "" || EF.Functions.Like(v.Nrocae, "%PEND%")); // Sin CAE

            // Filtra titular: solo CC se compara Ctacte vs Numtit
            if (filtros.FiltraTitular)
            {
                // This keeps only contables rows whose Ctacte equals Numtit. Rows with either
                // value null are dropped, so combining this with TablaGrupo 2 returns no rows.
                q = q.Where(v =>
                    v.Tabla != null && v.Tabla.ToUpper() == TablaContables &&
                    v.Ctacte != null && v.Numtit != null &&
                    v.Ctacte == v.Numtit);
            }

            // Con movimiento de efectivo/tarjeta/cheque/transferencia/descuento
            if (filtros.ConEfectivo)
                q = q.Where(v => (v.Efecti ?? 0) != 0);

            // A null amount counts as zero via ??. A row passes if either its credit-card or its
            // debit-card amount is non-zero.
            if (filtros.ConTarjeta)
                q = q.Where(v => (v.Tarcre ?? 0) != 0 || (v.Tardeb ?? 0) != 0);

            if (filtros.ConCheque)
                q = q.Where(v => (v.Cheque ?? 0) != 0);

            if (filtros.ConTransferencia)
                q = q.Where(v => (v.Tranfe ?? 0) != 0);

            if (filtros.ConDescuento)
                q = q.Where(v => (v.Descue ?? 0) != 0);

            // --- Filtro de fecha ingreso (CC) y hora ingreso (CC) ---
            if (filtros.FechaIngreso.HasValue)
            {
                // Only the calendar day is kept, and the column is also truncated to its date, so
                // any entry time on that day matches. Setting FechaIngreso also triggers the
                // default contables restriction above.
                var ing = filtros.FechaIngreso.Value.Date;
                q = q.Where(v => v.Tabla != null && v.Tabla.ToUpper() == TablaContables // solo CC
                     && v.Fecing != null && v.Fecing.Value.Date == ing);
            }

            // Both bounds are inclusive and independent, so either can be given alone. Rows with
            // no Horing are excluded whenever either bound is set.
            if (filtros.HoraDesde.HasValue)
                q = q.Where(v => v.Horing != null && v.Horing >= filtros.HoraDesde.Value);

            if (filtros.HoraHasta.HasValue)
                q = q.Where(v => v.Horing != null && v.Horing <= filtros.HoraHasta.Value);

            // --- Filtro artículo (EXISTS sobre Movitems) ---
            q = AplicarFiltroArticulo(db, q, filtros.Articulo);

            // --- Filtro número de despacho (EXISTS sobre Movitems) ---
            q = AplicarFiltroNumDespacho(db, q, filtros.NumDespacho);

            // --- Filtro de rango de fechas (Fecha / FechaParcial) ---
            AplicarFiltroFechas(ref q, filtros);

            // --- Filtro saldos y aplicaciones ---
            AplicarFiltroSaldos(ref q, filtros.Saldos);
            // Saldos and Aplicaciones are applied as separate steps on the same query, so a row
            // must pass both conditions.
            AplicarFiltroAplicaciones(ref q, filtros.Aplicaciones);

            // --- Rango de números de comprobante ---
            AplicarFiltroNroCom(ref q, filtros);

            // --- Exclusión de sucursales ---
            AplicarExcluSucu(ref q, filtros.ExcluSucu);

            // --- Búsqueda libre ---
            if (!string.IsNullOrWhiteSpace(filtros.SearchText))
            {
                // The text is upper-cased once, and each column is upper-cased in SQL. "fac"
                // becomes the pattern %FAC%, matched as a substring against Compro, Nrocom or
                // Nomcta, and any one match is enough.
                var t = filtros.SearchText.Trim().ToUpperInvariant();
                q = q.Where(v =>
                    (v.Compro != null && EF.Functions.Like(v.Compro.ToUpper(), $"%{t}%")) ||
                    (v.Nrocom != null && EF.Functions.Like(v.Nrocom.ToUpper(), $"%{t}%")) ||
                    (v.Nomcta != null && EF.Functions.Like(v.Nomcta.ToUpper(), $"%{t}%")));
            }

            // The query is still unexecuted, so callers can add sorting, paging or projection
            // before it runs in the database.
            return q;
        }
    }
}
