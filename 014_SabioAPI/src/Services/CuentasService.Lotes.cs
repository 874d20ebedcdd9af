/*
 * Validates and saves batches of account rows, adding new accounts and changing existing ones, in
 * one database transaction per batch. Only one batch runs at a time for each company.
 * GrabarTandaAsync finds the company alias in the token, opens a context and takes the company's
 * semaphore. It then runs GrabarLoteAsync inside the context's retry strategy. GrabarLoteAsync has
 * ArmarTandaAsync check and save each row, then records a version and one log entry per use-case
 * code before committing. The caller's LoteEstado carries running totals and the last version from
 * one batch call to the next.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using SabioDbContext;

namespace SabioAPI.Services
{
    public partial class CuentasService : ServiceErrorBase , ICuentasService
    {
        /// <summary>
        /// Joins each account to its Tipocuenta row by Tipo, so accounts with no matching type row
        /// drop out. When mostrarInhabili is false, rows whose Habili is true are excluded. tipcue
        /// &gt; 0 keeps that exact type, -2 keeps types whose Esdeud is true, and -3 keeps types
        /// whose Esdeud is not true. Any other value, such as 0 or -1, applies no type filter.
        /// </summary>
        private static System.Linq.IQueryable<SabioDbContext.CuentasModel>
            ConsultarCuentas(SabioDbContext.SabioDbContext db, bool mostrarInhabili, int tipcue)
        {
            // The query is untracked, so changes made to the returned entities are not picked up
            // by SaveChanges.
            var baseQuery = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.Cuentas);
            var joined = System.Linq.Queryable.Where(System.Linq.Queryable.Join(baseQuery, db.Tipocuenta, c => c.Tipo, tc => tc.Numero, (c, tc) => new { cuenta = c, tipocuenta = tc
            }), x => (mostrarInhabili || x.cuenta.Habili != true));
            if (tipcue > 0)
                joined = System.Linq.Queryable.Where(joined, x => x.cuenta.Tipo == tipcue);
            else if (tipcue == -2)
                joined = System.Linq.Queryable.Where(joined, x => x.tipocuenta.Esdeud == true);
            else if (tipcue == -3)
                joined = System.Linq.Queryable.Where(joined, x => (x.tipocuenta.Esdeud != true));
            return System.Linq.Queryable.Select(joined, x => x.cuenta);
        }

        /// <summary>
        /// Returns null when no row could be saved, after rolling back. Otherwise it returns this
        /// batch's counts and the version number that SumarAsync gave.
        /// </summary>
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
            // A retry runs this method again from the start, so entities added by a failed attempt
            // are dropped from the tracker and the result lists are rebuilt.
            db.ChangeTracker.Clear();
            resultado.Grabados.Clear();
            resultado.Fallas.Clear();
            await using var transaccion = await db.Database.BeginTransactionAsync(cancellationToken);

            // Rows are saved one by one here, but nothing is visible outside until the commit
            // below.
            var (altas, cambios, porCodigo) = await ArmarTandaAsync(db, filas, cuitRepetidoPermitido, resultado, cancellationToken);
            // Example: three rows that all fail validation give 0 + 0, so the batch is rolled back
            // and the caller only sees the Fallas.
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
            await db.SaveChangesAsync(cancellationToken);

            // Title and count use running totals across batches: with estado at 10 new and 5
            // changed, and this batch adding 3 and changing 2, Cantidad is 20.
            versionEnCurso.Titulo = TituloDelLote(estado.Altas + altas, estado.Cambios + cambios);
            versionEnCurso.Cantidad = estado.Altas + altas + estado.Cambios + cambios;
            // The previous batch's version is passed in, so every batch of one load builds on the
            // same version chain.
            var version = await _versiones.SumarAsync(alias, db, estado.Version, versionEnCurso, cancellationToken);

            // One log entry is written per use-case code, holding the number of rows saved under
            // it. The version suffix is added only when a version exists.
            foreach (var (codigo, cantidad) in porCodigo)
            {
                await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, usuari, codigo, $"Lote de {cantidad} cuentas" + (version.HasValue ? $" (versión {version.GetValueOrDefault()})" : ""), version, null, cancellationToken);
            }

            // Saves the log entries. The commit then makes rows, version and logs visible
            // together.
            await db.SaveChangesAsync(cancellationToken);
            await transaccion.CommitAsync(cancellationToken);
            return (altas, cambios, version);
        }

        /// <summary>
        /// Always returns a result and reports failures in Error rather than throwing. A missing
        /// alias sets Error, and an empty row list returns an empty result without touching estado.
        /// </summary>
        public async System.Threading.Tasks.Task<LoteResultado> GrabarTandaAsync(
            System.Collections.Generic.IReadOnlyList<CuentaLoteFila> filas,
            LoteEstado estado,
            System.Threading.CancellationToken cancellationToken = default)
        {
            var resultado = new LoteResultado();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                resultado.Error = "No se pudo identificar la empresa.";
                return resultado;
            }
            if (filas.Count == 0)
            {
                return resultado;
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var usuari = TryGetUsuariFromJwt();
                // With the DUPLICUIT permission, the duplicate CUIT check in ArmarTandaAsync is
                // skipped.
                bool cuitRepetidoPermitido = await _sistemaConfigService.TienePermisoAsync(alias, "DUPLICUIT");

                // Las altas toman números del tipo: el mismo semáforo por empresa que el alta de a una.
                var semaforo = AltasPorEmpresa.GetOrAdd(alias, _ => new System.Threading.SemaphoreSlim(1, 1));
                // If the wait is cancelled, it throws before the try block, so Release is not
                // called for a semaphore that was never acquired.
                await semaforo.WaitAsync(cancellationToken);
                try
                {
                    // La transacción del lote va dentro de la estrategia de reintentos del contexto:
                    // un reintento vuelve a armar la tanda desde cero (GrabarLoteAsync limpia lo anterior).
                    var estrategia = db.Database.CreateExecutionStrategy();
                    var grabado = await estrategia.ExecuteAsync(() => GrabarLoteAsync(
                        db, filas, estado, resultado, cuitRepetidoPermitido, alias, usuari, cancellationToken));
                    // estado is updated only after a commit. A null result means nothing was saved
                    // and leaves it unchanged, and a null version keeps the previous one.
                    if (grabado is { } g)
                    {
                        estado.Altas += g.Altas;
                        estado.Cambios += g.Cambios;
                        estado.Version = g.Version ?? estado.Version;
                    }
                }
                finally
                {
                    semaforo.Release();
                }

                // Runs after the semaphore is released, and also when every row failed.
                await InvalidarCacheCuentasAsync(alias);
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en GrabarTandaAsync");
                // Grabados is emptied so the caller does not treat any row as saved. Fallas
                // already collected are kept.
                resultado.Grabados.Clear();
                resultado.Error = "No se pudo grabar la tanda de cuentas: " + ex.Message;
            }

            return resultado;
        }

        /// <summary>
        /// Arma y graba (sin confirmar la transacción) cada fila de la tanda sobre el detalle de su cuenta:
        /// la cuenta existente en una modificación, o la más reciente del mismo tipo como molde en un alta.
        /// Las filas que no pasan las validaciones del ABM quedan en las fallas; devuelve altas, cambios y
        /// cuántas filas grabó cada caso de uso.
        /// </summary>
        private async System.Threading.Tasks.Task<(int Altas, int Cambios, System.Collections.Generic.Dictionary<string, int> PorCodigo)> ArmarTandaAsync(
            SabioDbContext.SabioDbContext db,
            System.Collections.Generic.IReadOnlyList<CuentaLoteFila> filas,
            bool cuitRepetidoPermitido,
            LoteResultado resultado,
            System.Threading.CancellationToken cancellationToken)
        {
            int altas = 0, cambios = 0;
            // Keys ignore case, so use-case codes that differ only in letter case are counted
            // together.
            var porCodigo = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var fila in filas)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A NumInt of zero or below marks a new account. Any other value must match an
                // existing Numint.
                bool esAlta = fila.NumInt <= 0;

                SabioDbContext.CuentasModel? actual = esAlta
                    ? null
                    : await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == fila.NumInt, cancellationToken);
                if (!esAlta && actual is null)
                {
                    AgregarFalla(resultado, fila, $"no existe la cuenta {fila.NumInt}");
                    continue;
                }

                // A modification uses its own tracked entity as the starting point. A new account
                // copies the untracked account with the highest Numint of the row's type.
                SabioDbContext.CuentasModel? molde = actual ?? await db.Cuentas.AsNoTracking()
                    .Where(c => c.Tipo == fila.Tipo)
                    .OrderByDescending(c => c.Numint)
                    .FirstOrDefaultAsync(cancellationToken);
                if (molde is null)
                {
                    AgregarFalla(resultado, fila, "no hay ninguna cuenta del mismo tipo para tomar de molde");
                    continue;
                }

                var detalle = MapEntityToDetalle(molde);
                // The row's values are laid over the template's detail. Anything the row does not
                // set keeps the template's value.
                fila.Aplicar(detalle);
                // La fila no puede mudarse a otra cuenta: el número interno es el de la fila.
                if (EsOtroNumint(actual, detalle.NUMINT))
                {
                    AgregarFalla(resultado, fila, "el número interno no es el de la fila");
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(detalle.MAIL))
                {
                    string mailsInvalidos = "";
                    if (!Comunes.FuncionesComunes.SonMailsValidos(detalle.MAIL, ref mailsInvalidos))
                    {
                        AgregarFalla(resultado, fila, MensajeMailInvalido(mailsInvalidos));
                        continue;
                    }
                }

                // Only modifications check their number here. New accounts get theirs from
                // AsignarNumerosAltaAsync below.
                if (!esAlta && await NumeroOcupadoAsync(db, detalle.TIPO, detalle.NUMERO, detalle.NUMINT))
                {
                    AgregarFalla(resultado, fila, "ese número ya está usado para este tipo de cuenta");
                    continue;
                }

                if (!cuitRepetidoPermitido && await ContarCuitDuplicadoAsync(db, detalle.CUIT, detalle.TIPO, detalle.NUMINT) > 0)
                {
                    AgregarFalla(resultado, fila, "ya hay otra cuenta de este tipo con el mismo CUIT");
                    continue;
                }

                // The existing account's previous CUIT is passed for a modification, and null for
                // a new account.
                if (await CuitConVerificadorMalAsync(db, detalle, actual?.Cuit))
                {
                    AgregarFalla(resultado, fila, "el CUIT no es válido");
                    continue;
                }

                if (esAlta)
                {
                    var entity = MapDetalleToEntity(detalle);
                    // Today's date is used only when neither the template nor the row left a
                    // creation date.
                    entity.Fecalt ??= DateTime.Today;
                    // Cada alta se guarda en la transacción antes de la siguiente: el número que toma
                    // del tipo cuenta con las anteriores de la misma tanda.
                    await AsignarNumerosAltaAsync(db, entity, detalle.NUMERO);
                    db.Cuentas.Add(entity);
                    await db.SaveChangesAsync(cancellationToken);
                    altas++;
                }
                else
                {
                    MapDetalleOntoEntity(detalle, actual!);
                    // A database error here throws out of the loop. The transaction is then
                    // disposed without commit, so the whole batch is undone.
                    await db.SaveChangesAsync(cancellationToken);
                    cambios++;
                }

                // A row's key is recorded only after its save succeeded.
                resultado.Grabados.Add(fila.Clave);
                // GetValueOrDefault gives 0 the first time a code appears, so its count starts at
                // 1.
                porCodigo[fila.UseCase] = porCodigo.GetValueOrDefault(fila.UseCase) + 1;
            }

            return (altas, cambios, porCodigo);
        }

        private static void AgregarFalla(LoteResultado resultado, CuentaLoteFila fila, string motivo)
        {
            // Each failure is stored as the row key, a colon and the reason.
            resultado.Fallas.Add(fila.Clave + ": " + motivo);
        }

        /// <summary>
        /// A new account must end with NUMINT 0: if the template's 57 survives Aplicar, 57 != 0 and
        /// the row fails. A modification must keep its own Numint.
        /// </summary>
        private static bool EsOtroNumint(SabioDbContext.CuentasModel? actual, int n) => n != (actual?.Numint ?? 0);
    }
}
