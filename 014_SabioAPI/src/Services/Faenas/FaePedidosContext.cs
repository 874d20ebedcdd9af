/*
 * Maps seventeen Faenas order tables to Entity Framework Core sets, each with a single NUMERO key
 * and explicit uppercase table and column names, then lowercases every name when the provider is
 * Npgsql. Desde builds a separate instance of this context from an existing SabioDbContext. It
 * takes that context's connection string and picks Npgsql or Firebird to match its provider.
 * ProximoAsync works on any of these sets, or on a filtered query over one, and returns the next
 * integer key as the current maximum plus one.
 */
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

#nullable disable

/// <summary>
/// The options go to the base DbContext unchanged; Desde is the shown path that builds them, and it
/// decides which database provider this instance talks to.
/// </summary>
internal sealed class FaePedidosContext(DbContextOptions<FaePedidosContext> options) : DbContext(options)
{
    /// <summary>
    /// Each set here has a matching block in OnModelCreating that names its table and every column,
    /// so a property added to an entity also needs a HasColumnName there, or EF falls back to its
    /// own naming convention.
    /// </summary>
    public DbSet<FaeCalmedFila> Calidades { get; set; }
    public DbSet<FaeForpedFila> Formas { get; set; }
    public DbSet<FaeForcompFila> Complementos { get; set; }
    public DbSet<FaeBocacfgFila> Bocas { get; set; }
    public DbSet<FaeBocadiaFila> BocaDias { get; set; }
    public DbSet<FaeBocaforFila> BocaFormas { get; set; }
    public DbSet<FaeBocacalFila> BocaCalidades { get; set; }
    public DbSet<FaeDispgloFila> Disponibles { get; set; }
    public DbSet<FaeBocacroFila> Cronogramas { get; set; }
    public DbSet<FaeBocablqFila> Bloqueos { get; set; }
    public DbSet<FaePedcabFila> Cabeceras { get; set; }
    public DbSet<FaePedlinFila> Lineas { get; set; }
    public DbSet<FaeSemmedFila> SemMedias { get; set; }
    public DbSet<FaePlazoFila> Plazos { get; set; }
    public DbSet<FaeSemfaeFila> SemFaenas { get; set; }
    public DbSet<FaeOrifaeFila> OrigenesFaena { get; set; }
    public DbSet<FaeMuloblFila> MultiplosObligatorios { get; set; }

    /// <summary>
    /// The mapping is written once, in uppercase; the provider check at the end of this method
    /// adapts the names, so the per-entity blocks stay the same for both engines.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Names are given exactly as Firebird stores unquoted identifiers, in uppercase, because
        // EF quotes the names it emits and a quoted name must match the stored case.
        modelBuilder.Entity<FaeCalmedFila>(e =>
        {
            e.ToTable("FAE_CALMED");
            // Every entity in this model uses NUMERO as a single-column primary key, so Find,
            // Update and Remove locate rows by that value alone.
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Nombre).HasColumnName("NOMBRE");
            e.Property(x => x.Activo).HasColumnName("ACTIVO");
        });
        modelBuilder.Entity<FaeForpedFila>(e =>
        {
            e.ToTable("FAE_FORPED");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Nombre).HasColumnName("NOMBRE");
            e.Property(x => x.Famili).HasColumnName("FAMILI");
            e.Property(x => x.Exmult).HasColumnName("EXMULT");
            e.Property(x => x.Usamult).HasColumnName("USAMULT");
            e.Property(x => x.Multval).HasColumnName("MULTVAL");
            e.Property(x => x.Multmin).HasColumnName("MULTMIN");
            e.Property(x => x.Tipdes).HasColumnName("TIPDES");
            e.Property(x => x.Orden).HasColumnName("ORDEN");
            e.Property(x => x.Activo).HasColumnName("ACTIVO");
        });
        modelBuilder.Entity<FaeForcompFila>(e =>
        {
            e.ToTable("FAE_FORCOMP");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Forori).HasColumnName("FORORI");
            e.Property(x => x.Grupo).HasColumnName("GRUPO");
            e.Property(x => x.Foralt).HasColumnName("FORALT");
        });
        modelBuilder.Entity<FaeBocacfgFila>(e =>
        {
            e.ToTable("FAE_BOCACFG");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Cuenta).HasColumnName("CUENTA");
            e.Property(x => x.Diaini).HasColumnName("DIAINI");
            e.Property(x => x.Usuenc).HasColumnName("USUENC");
            e.Property(x => x.Activo).HasColumnName("ACTIVO");
            e.Property(x => x.Caldef).HasColumnName("CALDEF");
        });
        modelBuilder.Entity<FaeBocadiaFila>(e =>
        {
            e.ToTable("FAE_BOCADIA");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Cuenta).HasColumnName("CUENTA");
            e.Property(x => x.Diasem).HasColumnName("DIASEM");
        });
        modelBuilder.Entity<FaeBocaforFila>(e =>
        {
            e.ToTable("FAE_BOCAFOR");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Cuenta).HasColumnName("CUENTA");
            e.Property(x => x.Forped).HasColumnName("FORPED");
        });
        modelBuilder.Entity<FaeBocacalFila>(e =>
        {
            e.ToTable("FAE_BOCACAL");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Cuenta).HasColumnName("CUENTA");
            e.Property(x => x.Calmed).HasColumnName("CALMED");
        });
        modelBuilder.Entity<FaeDispgloFila>(e =>
        {
            e.ToTable("FAE_DISPGLO");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Diasem).HasColumnName("DIASEM");
            e.Property(x => x.Forped).HasColumnName("FORPED");
        });
        modelBuilder.Entity<FaeBocacroFila>(e =>
        {
            e.ToTable("FAE_BOCACRO");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Cuenta).HasColumnName("CUENTA");
            e.Property(x => x.Diasem).HasColumnName("DIASEM");
            e.Property(x => x.Forped).HasColumnName("FORPED");
            e.Property(x => x.Diafae).HasColumnName("DIAFAE");
        });
        modelBuilder.Entity<FaeBocablqFila>(e =>
        {
            e.ToTable("FAE_BOCABLQ");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Cuenta).HasColumnName("CUENTA");
            e.Property(x => x.Diasem).HasColumnName("DIASEM");
            e.Property(x => x.Forped).HasColumnName("FORPED");
        });
        // FAE_PEDCAB and FAE_PEDLIN are mapped independently: no navigation or foreign key is
        // configured, so EF tracks no link between them.
        modelBuilder.Entity<FaePedcabFila>(e =>
        {
            e.ToTable("FAE_PEDCAB");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Semana).HasColumnName("SEMANA");
            e.Property(x => x.Cuenta).HasColumnName("CUENTA");
            e.Property(x => x.Usucar).HasColumnName("USUCAR");
            e.Property(x => x.Feccar).HasColumnName("FECCAR");
            e.Property(x => x.Usumod).HasColumnName("USUMOD");
            e.Property(x => x.Fecmod).HasColumnName("FECMOD");
        });
        modelBuilder.Entity<FaePedlinFila>(e =>
        {
            e.ToTable("FAE_PEDLIN");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            // PEDCAB is a plain integer column to EF; queries must join on it explicitly, and
            // deleting a header through this context does nothing to its lines.
            e.Property(x => x.Pedcab).HasColumnName("PEDCAB");
            e.Property(x => x.Diasem).HasColumnName("DIASEM");
            e.Property(x => x.Forped).HasColumnName("FORPED");
            e.Property(x => x.Calmed).HasColumnName("CALMED");
            e.Property(x => x.Cantid).HasColumnName("CANTID");
        });
        modelBuilder.Entity<FaeSemmedFila>(e =>
        {
            e.ToTable("FAE_SEMMED");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Semana).HasColumnName("SEMANA");
            e.Property(x => x.Cuenta).HasColumnName("CUENTA");
            e.Property(x => x.Medped).HasColumnName("MEDPED");
            e.Property(x => x.Calmed).HasColumnName("CALMED");
        });
        modelBuilder.Entity<FaePlazoFila>(e =>
        {
            e.ToTable("FAE_PLAZO");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Famili).HasColumnName("FAMILI");
            e.Property(x => x.Etapa).HasColumnName("ETAPA");
            e.Property(x => x.Diasof).HasColumnName("DIASOF");
            e.Property(x => x.Descri).HasColumnName("DESCRI");
        });
        modelBuilder.Entity<FaeSemfaeFila>(e =>
        {
            e.ToTable("FAE_SEMFAE");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Semana).HasColumnName("SEMANA");
            e.Property(x => x.Diasem).HasColumnName("DIASEM");
        });
        modelBuilder.Entity<FaeOrifaeFila>(e =>
        {
            e.ToTable("FAE_ORIFAE");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Semana).HasColumnName("SEMANA");
            e.Property(x => x.Cuenta).HasColumnName("CUENTA");
            e.Property(x => x.Diasem).HasColumnName("DIASEM");
            e.Property(x => x.Forped).HasColumnName("FORPED");
            e.Property(x => x.Diafae).HasColumnName("DIAFAE");
        });
        // FAE_MULOBL is the last mapped table; after it, the provider check renames everything
        // configured above, including this one.
        modelBuilder.Entity<FaeMuloblFila>(e =>
        {
            e.ToTable("FAE_MULOBL");
            e.HasKey(x => x.Numero);
            e.Property(x => x.Numero).HasColumnName("NUMERO");
            e.Property(x => x.Cuenta).HasColumnName("CUENTA");
            e.Property(x => x.Forped).HasColumnName("FORPED");
        });
        // En Postgres las tablas y columnas van en minúsculas, como las deja SabioModelCustomizer.
        if (Database.IsNpgsql())
            foreach (var t in modelBuilder.Model.GetEntityTypes())
            {
                // Npgsql quotes identifiers, so a table such as FAE_PEDCAB must become fae_pedcab
                // to match the lowercase names PostgreSQL keeps for unquoted identifiers. The
                // null-forgiving operator relies on every entity above having been given a table
                // with ToTable.
                t.SetTableName(t.GetTableName()!.ToLowerInvariant());
                foreach (var c in t.GetProperties()) c.SetColumnName(c.GetColumnName().ToLowerInvariant());
            }
    }

    /// Construye el contexto Faenas a partir de la conexión del SabioDb.
    /// Devuelve null si no hay cadena de conexión.
    public static FaePedidosContext Desde(SabioDbContext.SabioDbContext db)
    {
        // A null connection string is folded into an empty one so that the single check below
        // covers both cases.
        string cadena = db.Database.GetConnectionString() ?? string.Empty;
        if (string.IsNullOrEmpty(cadena))
        {
            // Callers must test for null before use; no exception is thrown when db has no
            // connection string.
            return null;
        }
        // Only the connection string is reused, so this context opens its own connection and does
        // not join any transaction open on db. The caller owns the returned context and must
        // dispose it.
        // The provider follows the company's engine, as SabioDbContextFactory chose it for db.
        DbContextOptionsBuilder<FaePedidosContext> b = new DbContextOptionsBuilder<FaePedidosContext>();
        // The choice follows db's provider: Npgsql gives Npgsql, and any other provider, not only
        // Firebird, falls to the UseFirebird branch.
        DbContextOptions<FaePedidosContext> opciones = db.Database.IsNpgsql()
            ? b.UseNpgsql(cadena).Options
            : b.UseFirebird(cadena).Options;
        // A new instance is created on every call, so each call yields a separate context with its
        // own change tracker.
        return new FaePedidosContext(opciones);
    }

    /// Siguiente clave: MAX + 1, o 1 si la tabla está vacía.
    public static async Task<int> ProximoAsync<T>(IQueryable<T> set, System.Linq.Expressions.Expression<Func<T, int>> id)
    {
        // AnyAsync runs first because MaxAsync over an empty sequence of non-nullable int throws
        // InvalidOperationException instead of returning zero. This costs two queries against the
        // database.
        bool vacia = !await set.AnyAsync();
        // Worked example: with existing keys 3 and 7 the result is 8; with no rows it is 1. Gaps
        // are not reused, and since set may be a filtered query, the maximum is taken only over
        // the rows it selects.
        return vacia ? 1 : (await set.MaxAsync(id)) + 1;
    }
}
