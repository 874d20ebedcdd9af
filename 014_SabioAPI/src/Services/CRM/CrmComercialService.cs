/*
 * Creates, lists, reads and modifies commercial opportunities stored as `Mov_Relaciones` rows,
 * with one database per alias. Each public method opens its own context from the factory for that
 * alias and disposes it on return. Most methods check access through `_acceso` first. After
 * reading, they flag which results the caller may edit. Creation resolves the responsible person
 * and the reason, checks who directs the plan, and validates. It then takes the next number as max
 * plus one under a per-alias lock, inside a transaction run by the execution strategy.
 * Modification applies similar plan rules and writes every field in one set-based update, then
 * reads the row again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    /// <summary>
    /// Implementación del ABM de oportunidades comerciales sobre <c>Mov_Relaciones</c>.
    /// </summary>
    public partial class CrmComercialService : ServiceErrorBase, ICrmComercialService
    {
        /// <summary>
        /// Gives a fresh context per alias. Each method disposes the one it creates, so no context
        /// is shared between calls.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly IHttpContextAccessor _http;
        private readonly ISistemaConfigService _sistemaConfig;
        private readonly ICrmPlannerAccesoService _acceso;
        private readonly CrmPlannerEnVivo _enVivo;

        /// <summary>
        /// Permisos del rol: Agregar = ALTAMOVREL · Modificar = MODIMOVREL.
        /// </summary>
        private const string PermisoAlta = "ALTAMOVREL";
        private const string PermisoModificacion = "MODIMOVREL";
        private const int LargoTexto = 2500;
        /// <summary>
        /// Default row limit for `ListarAsync` when the filter has no positive `Max`.
        /// </summary>
        private const int TopeListado = 500;
        /// <summary>
        /// Upper cap for both `ListarAsync` and `ContextoSinSesionAsync`, whatever the caller asks
        /// for.
        /// </summary>
        private const int TopeMaximo = 2000;
        private const int SinResponsable = short.MaxValue;

        public CrmComercialService(
            ISabioDbContextFactory dbFactory,
            IHttpContextAccessor http,
            ISistemaConfigService sistemaConfig,
            ICrmPlannerAccesoService acceso,
            CrmPlannerEnVivo enVivo)
        {
            _dbFactory = dbFactory;
            _http = http;
            _sistemaConfig = sistemaConfig;
            _acceso = acceso;
            _enVivo = enVivo;
        }

        // --- Catálogos --------------------------------------------------------

        public async Task<CrmComercialCatalogosDTO> ObtenerCatalogosAsync(
            string alias, CancellationToken ct = default)
        {
            // The usage check runs before the context is opened, so a refused caller never reaches
            // the database.
            await _acceso.ExigirUsarAsync(alias, ct);
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            return await ArmarCatalogosAsync(db, alias, ct);
        }

        // --- Lectura ---------------------------------------------------------

        public async Task<List<CrmOportunidadDTO>> ListarAsync(
            string alias, CrmOportunidadesFiltroDTO filtro, CancellationToken ct = default)
        {
            await _acceso.ExigirUsarAsync(alias, ct);
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            // Examples: `Max` null, 0 or -3 gives 500, `Max` 50 gives 50, and `Max` 5000 is capped
            // to 2000.
            int tope = Math.Clamp(filtro.Max is null || filtro.Max <= 0 ? TopeListado : filtro.Max.Value,
                1, TopeMaximo);

            // This runs before `Filtrar`, so the query is built from whatever
            // `TraducirResponsableAsync` leaves in `filtro`.
            await TraducirResponsableAsync(db, filtro, ct);
            // Newest numbers come first, and the limit is applied in the query rather than in
            // memory.
            List<Fila> filas = await Filtrar(Base(db), filtro)
                .OrderByDescending(f => f.Numero)
                .Take(tope)
                .ToListAsync(ct);

            List<CrmOportunidadDTO> lista = await MapearAsync(db, filas, ct);
            // Editability is flagged per caller after mapping, on the same DTO instances that are
            // returned.
            await _acceso.MarcarEditablesAsync(alias, lista, ct);
            return lista;
        }

        public async Task<CrmOportunidadDTO?> ObtenerAsync(
            string alias, int numero, CancellationToken ct = default)
        {
            await _acceso.ExigirUsarAsync(alias, ct);
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            // A missing opportunity comes back as null, because `ConPermisosAsync` passes null
            // through untouched.
            return await ConPermisosAsync(alias, await ObtenerInternoAsync(db, numero, ct), ct);
        }

        /// <summary>
        /// La ficha junto con los catálogos y los registros pendientes del mismo
        /// cliente y tipo, más nuevos primero. <c>Null</c> en la ficha si la tarea
        /// no existe.
        /// </summary>
        public async Task<(CrmComercialCatalogosDTO Catalogos, CrmOportunidadDTO? Tarea,
            List<CrmOportunidadDTO> HistorialComercial)> ContextoSinSesionAsync(
            string alias, int numero, int max, CancellationToken ct = default)
        {
            // No `_acceso` method is called here, so results get no usage check and no editability
            // flags.
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            CrmComercialCatalogosDTO catalogos = await ArmarCatalogosAsync(db, alias, ct);
            CrmOportunidadDTO? tarea = await ObtenerInternoAsync(db, numero, ct);
            if (tarea is null)
            {
                // A missing task still returns the catalogues, along with an empty history instead
                // of null.
                return (catalogos, null, new List<CrmOportunidadDTO>());
            }

            // The history uses the task's own client and type, with done records left out.
            IQueryable<Fila> q = Filtrar(Base(db), new CrmOportunidadesFiltroDTO
            {
                Cuenta = tarea.Cuenta,
                Tipo = tarea.Tipo,
                IncluirRealizadas = false,
            });
            List<Fila> filas = await q.OrderByDescending(f => f.Numero)
                .Take(Math.Clamp(max, 1, TopeMaximo)).ToListAsync(ct);
            return (catalogos, tarea, await MapearAsync(db, filas, ct));
        }

        /// <summary>
        /// Marca los permisos del llamador sobre una tarea ya leída.
        /// </summary>
        private async Task<CrmOportunidadDTO?> ConPermisosAsync(string alias, CrmOportunidadDTO? tarea,
            CancellationToken ct)
        {
            if (tarea is not null)
            {
                // The single task is wrapped in an array because `MarcarEditablesAsync` takes a
                // collection.
                await _acceso.MarcarEditablesAsync(alias, new[] { tarea }, ct);
            }
            return tarea;
        }

        // --- ABM -------------------------------------------------------------

        public async Task<CrmOportunidadDTO> CrearAsync(
            string alias, CrmOportunidadGuardarDTO dto, CancellationToken ct = default)
        {
            await _acceso.ExigirUsarAsync(alias, ct);
            await ExigirPermisoAsync(alias, PermisoAlta, "dar de alta oportunidades");
            // The logged-in user is read once and stored in `Usuari` of the new row.
            short usuario = UsuarioLogueado();

            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            // The responsible person and the reason are resolved before the permission check. That
            // way the check compares against the final responsible person, not the raw input. A user
            // picked from the catalogue (a negative number) is first registered as responsible.
            dto.Responsable = await ResolverResponsableAsync(db, alias, await AltaResponsableAsync(db, alias, dto.Responsable, ct), ct);
            // The reason is resolved after the responsible person, and both end up in `dto` before
            // validation reads it.
            dto.Motivo = await MotivoAsync(db, alias, dto.Motivo, ct);

            // Sólo quien dirige el plan le asigna tareas a otros.
            if (!await _acceso.DirigeAsync(alias, dto.Cuenta, dto.Tipo, ct)
                && !await _acceso.EsMiResponsableAsync(alias, dto.Responsable, ct))
            {
                // The check passes if the caller directs the plan for this client and type, or if
                // the resolved responsible is the caller's own. Otherwise it fails before
                // validation and before anything is written.
                throw new UnauthorizedAccessException(
                    "Sólo quien dirige el plan le asigna tareas a otros: ponete vos de responsable.");
            }

            // Null is passed as the current responsible person because a new record has none.
            // Validation is still outside the lock and the transaction.
            DatosValidos datos = await ValidarAsync(db, dto, null, ct);
            // With no `FechaAlta` given, local time is used. It is later split into the `Fecalt`
            // date and `Horalt` time.
            DateTime ahora = dto.FechaAlta ?? DateTime.Now;

            // El cálculo del número y la inserción van bajo un candado por base,
            // para que dos altas simultáneas no tomen el mismo número.
            SabioDbContext.SabioDbContext ctxDb = db;
            // With a retrying strategy, a user-opened transaction has to run inside
            // `ExecuteAsync`, so that a retry replays the whole unit.
            IExecutionStrategy strategy = db.Database.CreateExecutionStrategy();
            int numero;
            // The lock covers every strategy attempt and is released when the block ends, after a
            // commit or an exception.
            using (await CrmNumeracionCandado.TomarAsync(alias, ct))
            {
                numero = await strategy.ExecuteAsync(async () =>
                {
                    await using IDbContextTransaction tx = await ctxDb.Database.BeginTransactionAsync(ct);
                    try
                    {
                        // The nullable cast makes an empty table give null. Null becomes 0, so the
                        // first number is 1. If the max is 41, the new number is 42.
                        int siguiente = await ctxDb.Mov_Relaciones
                            .MaxAsync(m => (int?)m.Numero, ct) ?? 0;
                        siguiente++;

                        // Borra los documentos que hayan quedado atados al número
                        // que se va a usar.
                        string extras = $"planner:{siguiente}";
                        // For number 42, this deletes `planner:42` and every name starting with
                        // `planner:42:`. It keeps `planner:420`, because of the trailing colon.
                        string adjuntos = extras + ":";
                        // `ExecuteDeleteAsync` runs at once inside the open transaction, without
                        // tracking, so a rollback undoes it together with the insert.
                        await db.Crm_Documentos
                            .Where(d => d.Nombre != null &&
                                        (d.Nombre == extras || d.Nombre.StartsWith(adjuntos)))
                            .ExecuteDeleteAsync(ct);

                        // Each date and time pair is split into a date column and a time column
                        // through `Hora`. `Pago` true is stored as 1 and false as 0.
                        SabioDbContext.Mov_RelacionesModel fila = new SabioDbContext.Mov_RelacionesModel
                        {
                            Numero = siguiente,
                            Tiprel = datos.Tipo,
                            Cuenta = dto.Cuenta,
                            Estado = datos.Estado,
                            Fecalt = ahora.Date,
                            Horalt = Hora(ahora),
                            Despro = datos.Problema,
                            Fecven = dto.Vencimiento?.Date,
                            Horven = dto.Vencimiento is null ? null : Hora(dto.Vencimiento.Value),
                            Dessol = datos.Solucion,
                            Respon = datos.Responsable,
                            Fecrea = dto.Realizada?.Date,
                            Horrea = dto.Realizada is null ? null : Hora(dto.Realizada.Value),
                            Nummot = datos.Motivo,
                            Pago = dto.Pago ? (short)1 : (short)0,
                            Usuari = usuario,
                        };
                        ctxDb.Mov_Relaciones.Add(fila);
                        await ctxDb.SaveChangesAsync(ct);

                        await tx.CommitAsync(ct);

                        // Clearing the tracker drops the inserted entity, so the later reread goes
                        // to the database.
                        ctxDb.ChangeTracker.Clear();
                        return siguiente;
                    }
                    catch
                    {
                        await tx.RollbackAsync(ct);
                        // Clearing after a rollback keeps a retried attempt from saving the failed
                        // `Add` a second time.
                        ctxDb.ChangeTracker.Clear();
                        throw;
                    }
                });
            }

            // The reread happens after the lock is released. It throws if the new number cannot be
            // found.
            return await ConPermisosAsync(alias, await ObtenerInternoAsync(db, numero, ct), ct)
                ?? throw new KeyNotFoundException($"No se encontró la oportunidad {numero} después de grabarla.");
        }

        public async Task<CrmOportunidadDTO> ModificarAsync(
            string alias, int numero, CrmOportunidadGuardarDTO dto, CancellationToken ct = default)
        {
            // The role permission is checked first, then the right to edit this specific number.
            await ExigirPermisoAsync(alias, PermisoModificacion, "modificar oportunidades");
            await _acceso.ExigirEditarAsync(alias, numero, ct);

            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            // The stored row is loaded before any change, to compare client, type and responsible
            // person below.
            Fila? actual = await Base(db).FirstOrDefaultAsync(f => f.Numero == numero, ct)
                ?? throw new KeyNotFoundException($"No existe la oportunidad {numero}.");

            dto.Responsable = await ResolverResponsableAsync(db, alias, await AltaResponsableAsync(db, alias, dto.Responsable, ct), ct);

            // Reasignar el responsable o cambiar el plan lo hace quien dirige ese plan.
            bool otroPlan = dto.Cuenta != actual.Cuenta.GetValueOrDefault()
                || dto.Tipo != actual.Tipo.GetValueOrDefault();
            // Null columns on the stored row are compared as 0 through `GetValueOrDefault`.
            bool dirigeOrigen = await _acceso.DirigeAsync(alias, actual.Cuenta.GetValueOrDefault(),
                actual.Tipo.GetValueOrDefault(), ct);
            // Someone who does not direct the origin plan may still edit other fields, but not the
            // client, the type or the responsible person.
            if (!dirigeOrigen && (otroPlan || dto.Responsable != actual.Responsable.GetValueOrDefault()))
            {
                throw new UnauthorizedAccessException(
                    "Cambiar el cliente, el tipo o el responsable lo hace quien dirige el plan.");
            }
            // Moving to another plan requires directing the destination too. The origin was
            // already required by the check above.
            if (otroPlan && !await _acceso.DirigeAsync(alias, dto.Cuenta, dto.Tipo, ct))
            {
                throw new UnauthorizedAccessException(
                    "Para pasar la tarea a otro plan tenés que dirigir también ese plan.");
            }

            // The stored responsible person is passed here, unlike creation, which passes null.
            DatosValidos datos = await ValidarAsync(db, dto, actual.Responsable, ct);

            // If `FechaAlta` is omitted, the stored date and time are combined and written back to
            // the same two columns.
            DateTime? fecalt = dto.FechaAlta ?? Combinar(actual.Fecalt, actual.Horalt);

            // This is a single UPDATE with no tracking, lock or explicit transaction. `Numero` and
            // `Usuari` are not set, so the creating user is kept.
            await db.Mov_Relaciones.Where(m => m.Numero == numero)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(m => m.Tiprel, datos.Tipo)
                    .SetProperty(m => m.Cuenta, dto.Cuenta)
                    .SetProperty(m => m.Estado, datos.Estado)
                    .SetProperty(m => m.Fecalt, fecalt?.Date)
                    .SetProperty(m => m.Horalt, fecalt is null ? null : Hora(fecalt.Value))
                    .SetProperty(m => m.Despro, datos.Problema)
                    .SetProperty(m => m.Fecven, dto.Vencimiento?.Date)
                    .SetProperty(m => m.Horven, dto.Vencimiento is null ? null : Hora(dto.Vencimiento.Value))
                    .SetProperty(m => m.Dessol, datos.Solucion)
                    .SetProperty(m => m.Respon, datos.Responsable)
                    .SetProperty(m => m.Fecrea, dto.Realizada?.Date)
                    .SetProperty(m => m.Horrea, dto.Realizada is null ? null : Hora(dto.Realizada.Value))
                    .SetProperty(m => m.Nummot, datos.Motivo)
                    .SetProperty(m => m.Pago, dto.Pago ? (short)1 : (short)0), ct);

            // The row is read again to return the saved values with editability flags. It throws
            // if the row is gone by then.
            return await ConPermisosAsync(alias, await ObtenerInternoAsync(db, numero, ct), ct)
                ?? throw new KeyNotFoundException($"No existe la oportunidad {numero}.");
        }
    }
}
