/*
 * Reads and maintains the FAE_TIPDESPOSTE catalog of desposte types through a small EF Core
 * context that also maps the TIPDES column of FAE_DESPOSTE. Each static operation opens its own
 * context through Desde, which reuses the main SabioDbContext's connection string and engine, and
 * disposes it when the operation ends. Listing turns rows into HaciendaTipoDesposteDTO values with
 * normalized flags and defaults. Saving validates the request and checks that the name is unique,
 * then either inserts a row under the next number or updates the existing row. Deleting is refused
 * while any FAE_DESPOSTE row references the type; most failures come back as tuples with a Spanish
 * message, and only listing also catches exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Acceso al catálogo FAE_TIPDESPOSTE sobre la misma cadena y el mismo motor que el contexto principal.
    /// </summary>
    internal sealed class FaeTipDesposteContext : DbContext
    {
        /// <summary>
        /// The options carry both the provider and the connection string, and Desde builds them.
        /// </summary>
        public FaeTipDesposteContext(DbContextOptions<FaeTipDesposteContext> options) : base(options)
        {
        }

        /// <summary>
        /// Catalog rows keyed by Numero; every read, insert, update and delete in this class goes
        /// through this set.
        /// </summary>
        public DbSet<FaeTipDesposteFila> Tipos { get; set; }

        /// <summary>
        /// Read only in EliminarAsync, to check whether a type is still referenced.
        /// </summary>
        public DbSet<FaeDesposteTipdesFila> Despostes { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<FaeTipDesposteFila>(e =>
            {
                e.ToTable("FAE_TIPDESPOSTE");
                // Numero is the key, and GuardarAsync sets it explicitly when inserting.
                e.HasKey(x => x.Numero);
                e.Property(x => x.Numero).HasColumnName("NUMERO");
                e.Property(x => x.Nombre).HasColumnName("NOMBRE");
                e.Property(x => x.Merma).HasColumnName("MERMA");
                e.Property(x => x.Usaped).HasColumnName("USAPED");
                e.Property(x => x.Famili).HasColumnName("FAMILI");
                e.Property(x => x.Usamult).HasColumnName("USAMULT");
                e.Property(x => x.Multval).HasColumnName("MULTVAL");
                e.Property(x => x.Multmin).HasColumnName("MULTMIN");
                e.Property(x => x.Partmed).HasColumnName("PARTMED");
            });

            modelBuilder.Entity<FaeDesposteTipdesFila>(e =>
            {
                // Only the key and TIPDES are mapped, which is enough for the reference check.
                e.ToTable("FAE_DESPOSTE");
                e.HasKey(x => x.Numero);
                e.Property(x => x.Numero).HasColumnName("NUMERO");
                e.Property(x => x.Tipdes).HasColumnName("TIPDES");
            });
            // En Postgres las tablas y columnas van en minúsculas, como las deja SabioModelCustomizer.
            if (Database.IsNpgsql())
                foreach (var t in modelBuilder.Model.GetEntityTypes())
                {
                    // This runs after both entity mappings, so it covers every table and column;
                    // for example, FAE_TIPDESPOSTE becomes fae_tipdesposte and NUMERO becomes
                    // numero.
                    t.SetTableName(t.GetTableName()!.ToLowerInvariant());
                    foreach (var c in t.GetProperties()) c.SetColumnName(c.GetColumnName().ToLowerInvariant());
                }
        }

        /// <summary>
        /// Builds a separate, short-lived context on the same engine from the main context's connection
        /// string; the caller owns it and disposes it with await using.
        /// </summary>
        public static FaeTipDesposteContext? Desde(SabioDbContext.SabioDbContext db)
        {
            // A missing or empty connection string yields null, and every caller treats that as a
            // failure.
            var cs = db.Database.GetConnectionString();
            if (string.IsNullOrEmpty(cs)) { return null; }

            // The provider follows the company's engine, as SabioDbContextFactory chose it for db.
            var b = new DbContextOptionsBuilder<FaeTipDesposteContext>();
            // Any engine other than Npgsql is opened with Firebird.
            var opts = db.Database.IsNpgsql() ? b.UseNpgsql(cs).Options : b.UseFirebird(cs).Options;

            return new FaeTipDesposteContext(opts);
        }

        /// <summary>Lista completa del catálogo. El estado indica si se pudo leer.</summary>
        public static async Task<(bool ok, List<HaciendaTipoDesposteDTO> lista)> ListarConEstadoAsync(SabioDbContext.SabioDbContext db)
        {
            try
            {
                // await using skips disposal when Desde returned null, so the null check below is
                // safe to place after it.
                await using FaeTipDesposteContext? cat = Desde(db);
                if (cat == null) { return (false, new List<HaciendaTipoDesposteDTO>()); }

                // This is a read-only query, ordered by Numero so that the list comes back in id
                // order.
                List<FaeTipDesposteFila> filas = await cat.Tipos.AsNoTracking()
                    .OrderBy(t => t.Numero)
                    .ToListAsync();

                // The flags are normalized case-sensitively after trimming: " S " becomes "S",
                // while "s", null or "X" become "N". A Partmed value that PartMediaValida rejects
                // is replaced with 100.
                return (true, filas.Select(t => new HaciendaTipoDesposteDTO
                {
                    Id                      = t.Numero,
                    Nombre                  = (t.Nombre ?? string.Empty).Trim(),
                    Merma                   = t.Merma,
                    IncluyeCare             = HaciendaTipoDesposteDTO.IncluyeCareDesdeNombre(t.Nombre),
                    UsaPedido               = (t.Usaped ?? "N").Trim() == "S" ? "S" : "N",
                    Familia                 = NormalizarFamilia(t.Famili),
                    PartMedia               = HaciendaTipoDesposteDTO.PartMediaValida(t.Partmed) ? t.Partmed : 100,
                    UsaMultiplo             = (t.Usamult ?? "N").Trim() == "S" ? "S" : "N",
                    Multiplo                = t.Multval,
                    Minimo                  = t.Multmin
                }).ToList());
            }
            catch (Exception ex)
            {
                // Returning false together with an empty list lets callers tell a read failure
                // apart from an empty catalog.
                Comunes.MyLogger.logger.Warning(ex, "No se pudo leer FAE_TIPDESPOSTE.");
                return (false, new List<HaciendaTipoDesposteDTO>());
            }
        }

        /// <summary>
        /// Alta cuando Id &lt;= 0 (numeración propia); si no, actualiza.
        /// </summary>
        public static async Task<(bool ok, int id, string mensaje)> GuardarAsync(SabioDbContext.SabioDbContext db, HaciendaTipoDesposteDTO request)
        {
            // All validation runs before a context is opened, so a rejected request never touches
            // the database.
            string nombre = (request.Nombre ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(nombre))
            {
                return (false, 0, "Indicá el nombre del tipo de desposte.");
            }

            // The length is checked after trimming.
            if (nombre.Length > 60)
            {
                return (false, 0, "El nombre no puede tener más de 60 caracteres.");
            }

            decimal merma = request.Merma;
            // Both bounds are inclusive, so 0 and 100 are accepted.
            if (merma < 0m || merma > 100m)
            {
                return (false, 0, "La merma tiene que estar entre 0 y 100.");
            }

            bool usaMultiplo = request.EsMultiplo;
            // The multiple values are checked only when the multiple is on; when it is off, they
            // are stored as 0 below.
            if (usaMultiplo && (request.Multiplo < 1 || request.Minimo < 1))
            {
                return (false, 0, "Con el múltiplo prendido, el valor y la cantidad mínima tienen que ser al menos 1.");
            }

            if (!HaciendaTipoDesposteDTO.PartMediaValida(request.PartMedia))
            {
                return (false, 0, "La participación en la media tiene que ser 25, 50, 75 o 100.");
            }

            await using FaeTipDesposteContext? cat = Desde(db);
            if (cat == null) { return (false, 0, "No se pudo abrir el catálogo de tipos de desposte."); }

            // All rows are loaded so that names can be compared in memory, trimmed and
            // case-insensitively.
            List<FaeTipDesposteFila> existentes = await cat.Tipos.AsNoTracking().ToListAsync();

            // The row being edited is excluded, so renaming "Novillo" to "NOVILLO" under the same
            // Id passes the check.
            if (existentes.Any(t => t.Numero != request.Id && string.Equals((t.Nombre ?? string.Empty).Trim(), nombre, StringComparison.OrdinalIgnoreCase)))
            {
                return (false, 0, "Ya existe un tipo de desposte con ese nombre.");
            }

            if (request.Id <= 0)
            {
                // The new number is one above the current maximum. For example, a maximum of 7
                // gives 8, and an empty table gives null, then 0, then 1.
                int siguiente = (await cat.Tipos.MaxAsync(t => (int?)t.Numero) ?? 0) + 1;
                cat.Tipos.Add(new FaeTipDesposteFila
                {
                    Numero = siguiente,
                    Nombre = nombre,
                    Merma  = request.Merma,
                    Usaped = "S",
                    Famili = NormalizarFamilia(request.Familia),
                    Partmed = request.PartMedia,
                    Usamult = usaMultiplo ? "S" : "N",
                    Multval = usaMultiplo ? request.Multiplo : 0,
                    Multmin = usaMultiplo ? request.Minimo : 0
                });
                await cat.SaveChangesAsync();
                return (true, siguiente, string.Empty);
            }

            // This query is tracked, unlike the earlier ones, so the assignments below are saved
            // by SaveChangesAsync.
            FaeTipDesposteFila? fila = await cat.Tipos.FirstOrDefaultAsync(t => t.Numero == request.Id);
            if (fila == null) { return (false, 0, "No se encontró el tipo de desposte."); }

            fila.Nombre         = nombre;
            // request.Merma is the same value that was range-checked above.
            fila.Merma          = request.Merma;
            fila.Usaped         = "S";
            fila.Famili         = NormalizarFamilia(request.Familia);
            fila.Partmed        = request.PartMedia;
            fila.Usamult        = usaMultiplo ? "S" : "N";
            fila.Multval        = usaMultiplo ? request.Multiplo : 0;
            fila.Multmin        = usaMultiplo ? request.Minimo : 0;
            await cat.SaveChangesAsync();
            return (true, fila.Numero, string.Empty);
        }

        /// <summary>Borrar solo si ningún desposte lo usa (FAE_DESPOSTE.TIPDES).</summary>
        public static async Task<(bool ok, string mensaje)> EliminarAsync(SabioDbContext.SabioDbContext db, int id)
        {
            await using FaeTipDesposteContext? cat = Desde(db);
            if (cat == null) { return (false, "No se pudo abrir el catálogo de tipos de desposte."); }

            // The reference check runs before the lookup; rows whose TIPDES is null never match.
            bool usado = await cat.Despostes.AsNoTracking().AnyAsync(d => d.Tipdes == id);
            if (usado) { return (false, "El tipo está usado en un desposte: no se puede eliminar."); }

            FaeTipDesposteFila? fila = await cat.Tipos.FirstOrDefaultAsync(t => t.Numero == id);
            if (fila == null) { return (false, "No se encontró el tipo de desposte."); }

            // Remove needs the tracked entity that FirstOrDefaultAsync loaded just above.
            cat.Tipos.Remove(fila);
            await cat.SaveChangesAsync();
            return (true, string.Empty);
        }

        /// <summary>
        /// Familia válida (M, Q, C o D); cualquier otro valor pasa a D.
        /// </summary>
        private static string NormalizarFamilia(string? famili)
        {
            // The value is trimmed and uppercased first, so " q " becomes "Q", while null, empty
            // or "X" become "D".
            string familia = (famili ?? string.Empty).Trim().ToUpperInvariant();
            return familia == "M" || familia == "Q" || familia == "C" || familia == "D" ? familia : "D";
        }
    }

    /// <summary>
    /// A minimal row of FAE_DESPOSTE, holding only what EliminarAsync needs.
    /// </summary>
    internal sealed class FaeDesposteTipdesFila
    {
        public int Numero { get; set; }

        /// <summary>
        /// It is nullable because a desposte may have no type.
        /// </summary>
        public int? Tipdes { get; set; }
    }
}
