using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace SabioAPI.Services.Configuration;

/// <summary>Arma el contexto para las herramientas de diseño.</summary>
public sealed class ConfiguracionVivaDbDiseno : IDesignTimeDbContextFactory<ConfiguracionVivaDb>
{
    /// <summary>Lo arma apuntando al configuracion.db de la carpeta de trabajo.</summary>
    public ConfiguracionVivaDb CreateDbContext(string[] args) =>
        ConfiguracionVivaDb.Abrir("configuracion.db");
}

/// <summary>
/// Contexto de Entity Framework Core sobre configuracion.db: los valores
/// guardados, el registro de cambios y los datos de archivos aplicados.
/// </summary>
public sealed class ConfiguracionVivaDb : DbContext
{
    /// <summary>Se arma con las opciones de conexión a configuracion.db.</summary>
    public ConfiguracionVivaDb(DbContextOptions<ConfiguracionVivaDb> opciones) : base(opciones) { }

    /// <summary>Los valores guardados, uno por fila.</summary>
    public DbSet<ConfigValor> Valores => Set<ConfigValor>();

    /// <summary>El registro de cambios.</summary>
    public DbSet<ConfigCambio> Cambios => Set<ConfigCambio>();

    /// <summary>Los datos de los archivos tal como se aplicaron la última vez.</summary>
    public DbSet<ConfigArchivoBase> ArchivoBase => Set<ConfigArchivoBase>();

    /// <summary>Las huellas de los archivos con las que se aplicó cada dato.</summary>
    public DbSet<ConfigAplicado> Aplicados => Set<ConfigAplicado>();

    /// <summary>
    /// Abre el contexto sobre el archivo SQLite de la ruta, con hasta 30
    /// segundos de espera ante bloqueos.
    /// </summary>
    public static ConfiguracionVivaDb Abrir(string ruta) => new(
        new DbContextOptionsBuilder<ConfiguracionVivaDb>()
            .UseSqlite($"Data Source={ruta};Default Timeout=30")
            .Options);

    /// <summary>Tablas e índices.</summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ConfigValor>(e =>
        {
            e.ToTable("Valores");
            // The path is the primary key, so each configuration path has exactly one stored row;
            // saving the same path again replaces that row rather than adding another.
            e.HasKey(v => v.Clave);
        });
        modelBuilder.Entity<ConfigCambio>(e =>
        {
            e.ToTable("Cambios");
            // Change entries are keyed by their sequence number, so two changes to the same path
            // at the same version remain separate rows.
            e.HasKey(c => c.Id);
            // This index lets changes be looked up by version, such as everything after a given
            // version number.
            e.HasIndex(c => c.Version);
            // This index lets the history of a single path be looked up without scanning the whole
            // log.
            e.HasIndex(c => c.Clave);
        });
        modelBuilder.Entity<ConfigArchivoBase>(e =>
        {
            e.ToTable("ArchivoBase");
            // There is one row per path recording how it looked in the files when last applied.
            e.HasKey(b => b.Clave);
        });
        modelBuilder.Entity<ConfigAplicado>(e =>
        {
            e.ToTable("Aplicados");
            // There is one row per path recording the file fingerprint it was last applied with.
            e.HasKey(a => a.Clave);
        });
    }
}
