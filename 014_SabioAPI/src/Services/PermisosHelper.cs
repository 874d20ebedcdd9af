using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SabioAPI.Configuration;
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// Alta de los casos de uso (USECASE) propios de la API en la base de una empresa.
    /// </summary>
    public static class PermisosHelper
    {
        /// <summary>
        /// Asegura el caso de uso <paramref name="codigo"/> (cortado a 10) con su descripción (cortada a 40). Idempotente:
        /// si ya existe no lo toca. Va oculto, colgado de la mayor rama de los casos de uso que no son nodo, o del primer nodo
        /// del ARBOL.
        /// </summary>
        public static async Task EnsureApiPermisoLDExportAsync(SabioDbContext.SabioDbContext db, string codigo, string descripcion)
        {
            string cod = codigo.Trim();
            if (cod.Length > 10)
            {
                cod = cod[..10];
            }

            if (await db.Usecase.AsNoTracking().AnyAsync(u => u.Codigo == cod))
            {
                return;
            }

            string? rama = await db.Usecase.AsNoTracking()
                .Where(u => (u.Esnodo ?? false) == false && u.Codigo != null && !u.Codigo.StartsWith("#"))
                .OrderByDescending(u => u.Rama)
                .Select(u => u.Rama)
                .FirstOrDefaultAsync();
            if (string.IsNullOrEmpty(rama))
            {
                rama = await db.Arbol.AsNoTracking().OrderBy(a => a.Orden).Select(a => a.Codigo).FirstOrDefaultAsync();
            }

            if (string.IsNullOrEmpty(rama))
            {
                MyLogger.logger.Warning("EnsureApiPermisoLDExportAsync: sin rama ARBOL/USECASE para insertar {Codigo}", cod);
                return;
            }

            string desc = string.IsNullOrWhiteSpace(descripcion) ? "Permiso API " + cod : descripcion.Trim();
            if (desc.Length > 40)
            {
                desc = desc[..40];
            }

            db.Usecase.Add(new UsecaseModel
            {
                Codigo = cod,
                Descri = desc,
                Label = desc,
                Bloque = false,
                Rama = rama,
                Esnodo = false,
                Nodo = cod,
                Oculta = true
            });

            try
            {
                await db.SaveChangesAsync();
            }
            catch (DbUpdateException ex)
            {
                // Another request inserted the same code first.
                db.ChangeTracker.Clear();
                MyLogger.logger.Warning(ex, "EnsureApiPermisoLDExportAsync: posible duplicado al insertar {Codigo}", cod);
            }
        }

        /// <summary>
        /// La cuenta tiene el mínimo cuando tiene en USECASE todas las pantallas de la API que van a cualquier empresa (las
        /// que no piden la tienda B2B ni son de un solo alias).
        /// </summary>
        public static async Task<bool> CuentaMinimaCompletaAsync(SabioDbContext.SabioDbContext db)
        {
            var codigos = (await db.Usecase.AsNoTracking().Where(u => u.Codigo != null).Select(u => u.Codigo).ToListAsync())
                .Select(c => c.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return PantallasDeLaApi.Todas
                .Where(p => !p.ConTiendaB2B && p.SoloAlias == null)
                .All(p => codigos.Contains(p.Codigo));
        }

        /// <summary>
        /// Un temporal de la base de <paramref name="db"/>: otro contexto sobre la misma conexión (que
        /// <paramref name="buildProvider"/> recibe con su cadena y puede cambiar), con una transacción abierta. Lo que se
        /// haga en él se revierte al descartarlo, porque la transacción nunca se confirma.
        /// </summary>
        public static async Task<SabioDbContext.SabioDbContext> CrearTemporalClonadoAsync(
            SabioDbContext.SabioDbContext db,
            Func<string, DbContextOptionsBuilder<SabioDbContext.SabioDbContext>, DbContextOptionsBuilder<SabioDbContext.SabioDbContext>> buildProvider,
            CancellationToken ct)
        {
            var opciones = (DbContextOptions<SabioDbContext.SabioDbContext>)db.GetService<IDbContextOptions>();
            var builder = buildProvider(db.Database.GetConnectionString(), new DbContextOptionsBuilder<SabioDbContext.SabioDbContext>(opciones));
            // El temporal trabaja todo dentro de su transacción, y una estrategia que reintenta no admite consultas en ella.
            builder.ReplaceService<Microsoft.EntityFrameworkCore.Storage.IExecutionStrategyFactory, SinReintentos>();
            var scratch = new SabioDbContext.SabioDbContext(builder.Options);
            try
            {
                await scratch.Database.BeginTransactionAsync(ct);
            }
            catch
            {
                scratch.Dispose();
                throw;
            }

            return scratch;
        }

        /// <summary>Estrategia del temporal: ejecuta una sola vez, sin reintentos.</summary>
        private sealed class SinReintentos(Microsoft.EntityFrameworkCore.Storage.ExecutionStrategyDependencies dependencias)
            : Microsoft.EntityFrameworkCore.Storage.IExecutionStrategyFactory
        {
            public Microsoft.EntityFrameworkCore.Storage.IExecutionStrategy Create() => new Microsoft.EntityFrameworkCore.Storage.NonRetryingExecutionStrategy(dependencias);
        }

        /// <summary>
        /// Copia a <paramref name="db"/> los casos de uso del temporal cuyo código empieza con alguno de
        /// <paramref name="prefijos"/> y que la cuenta no tiene (comparando el código sin blancos). El temporal se revierte
        /// después de leerlo y antes de grabar en la cuenta, para que sus altas sin confirmar no traben las de la cuenta.
        /// </summary>
        public static async Task ReplicarPantallasFaltantesDesdeScratchAsync(
            SabioDbContext.SabioDbContext db,
            SabioDbContext.SabioDbContext scratch,
            string[] prefijos,
            string alias)
        {
            var propios = (await db.Usecase.AsNoTracking().Where(u => u.Codigo != null).Select(u => u.Codigo).ToListAsync())
                .Select(c => c.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var faltantes = (await scratch.Usecase.AsNoTracking().Where(u => u.Codigo != null).ToListAsync())
                .Where(u => prefijos.Any(p => u.Codigo.Trim().StartsWith(p, StringComparison.OrdinalIgnoreCase))
                            && !propios.Contains(u.Codigo.Trim()))
                .ToList();
            if (scratch.Database.CurrentTransaction != null)
            {
                await scratch.Database.RollbackTransactionAsync();
            }

            if (faltantes.Count == 0)
            {
                return;
            }

            db.Usecase.AddRange(faltantes);
            await db.SaveChangesAsync();
            MyLogger.logger.Information("Pantallas de la API: {Cantidad} copiadas desde el temporal a {Alias}", faltantes.Count, alias);
        }
    }
}
