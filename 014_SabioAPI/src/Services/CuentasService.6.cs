using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using SabioDbContext;

namespace SabioAPI.Services
{
    public partial class CuentasService : ServiceErrorBase , ICuentasService
    {
        private static System.Linq.IQueryable<SabioDbContext.CuentasModel>
            ConsultarCuentas(SabioDbContext.SabioDbContext db, bool mostrarInhabili, int tipcue)
        {
            var baseQuery = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.Cuentas);
            // Inner join, so accounts whose Tipo has no matching Tipocuenta row are left out.
            // Accounts with Habili true appear only when mostrarInhabili is set.
            var joined = System.Linq.Queryable.Where(System.Linq.Queryable.Join(baseQuery, db.Tipocuenta, c => c.Tipo, tc => tc.Numero, (c, tc) => new { cuenta = c, tipocuenta = tc
            }), x => (mostrarInhabili || x.cuenta.Habili != true));
            // Positive tipcue selects one account type; -2 keeps only debtor types and -3 only
            // non-debtor types. Zero, -1 and other negatives apply no type filter.
            if (tipcue > 0)
                joined = System.Linq.Queryable.Where(joined, x => x.cuenta.Tipo == tipcue);
            else if (tipcue == -2)
                joined = System.Linq.Queryable.Where(joined, x => x.tipocuenta.Esdeud == true);
            else if (tipcue == -3)
                joined = System.Linq.Queryable.Where(joined, x => (x.tipocuenta.Esdeud != true));
            return System.Linq.Queryable.Select(joined, x => x.cuenta);
        }

        private async System.Threading.Tasks.Task<(int Altas, int Cambios, int? Version)?> GrabarLoteAsync(
            SabioDbContext.SabioDbContext db,
            System.Collections.Generic.IReadOnlyList<CuentaLoteFila> filas,
            LoteEstado estado,
            LoteResultado resultado,
            bool cuitRepetidoPermitido,
            string alias,
            short usuari,
            System.Threading.CancellationToken cancellationToken)
        {
            // Clearing tracked entities and result lists first means a retry starts from a clean
            // state, with no leftovers from an earlier attempt.
            db.ChangeTracker.Clear();
            resultado.Grabados.Clear();
            resultado.Fallas.Clear();
            await using var transaccion = await db.Database.BeginTransactionAsync(cancellationToken);

            var (altas, cambios, porCodigo) = await ArmarTandaAsync(db, filas, cuitRepetidoPermitido, resultado, cancellationToken);
            // With no inserts or updates, the transaction is rolled back and null is returned, so
            // no version or log entry is written.
            if (altas + cambios == 0)
            {
                await transaccion.RollbackAsync(cancellationToken);
                return null;
            }

            var versionEnCurso = new VersionEnCurso
            {
                Tipo = "CUENTAS",
                Usuario = usuari
            };
            versionEnCurso.Tablas.Add("CUENTAS");
            versionEnCurso.Anotar(db);
            // The version entry is saved before the title and count are set and the version is
            // added.
            await db.SaveChangesAsync(cancellationToken);

            // Totals include counts already held in estado, e.g. 3 earlier inserts plus 2 now
            // gives 5.
            versionEnCurso.Titulo = TituloDelLote(estado.Altas + altas, estado.Cambios + cambios);
            versionEnCurso.Cantidad = estado.Altas + altas + estado.Cambios + cambios;
            var version = await _versiones.SumarAsync(alias, db, estado.Version, versionEnCurso, cancellationToken);

            foreach (var (codigo, cantidad) in porCodigo)
            {
                await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, usuari, codigo, $"Lote de {cantidad} cuentas" + (version.HasValue ? $" (versión {version.GetValueOrDefault()})" : ""), version, null, cancellationToken);
            }

            await db.SaveChangesAsync(cancellationToken);
            await transaccion.CommitAsync(cancellationToken);
            return (altas, cambios, version);
        }

        private static void AgregarFalla(LoteResultado resultado, CuentaLoteFila fila, string motivo)
        {
            resultado.Fallas.Add(fila.Clave + ": " + motivo);
        }

        /// <summary>
        /// A missing current row counts as Numint 0, so any nonzero n is different.
        /// </summary>
        private static bool EsOtroNumint(SabioDbContext.CuentasModel? actual, int n) => n != (actual?.Numint ?? 0);
    }
}
