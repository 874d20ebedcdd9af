/*
 * Reads the legacy dashboards from the DASH_BOARD table through a small private EF Core context,
 * turns each row not yet migrated into a one-page board definition, and rewrites Usecase rows so
 * that old form entries point to the new board or back to the old form. FilasAsync is the read
 * path shared by PendientesAsync and LeerAsync. A missing connection string or a failing query
 * gives an empty list, not an error. ApuntarAccesosAsync and ApuntarConfiguracionAsync save their
 * own changes. DesapuntarAccesosAsync only edits entities tracked by the caller's context, so the
 * caller must save.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using QuataTia.DTOs.Tableros;

using SabioDbContext;

namespace SabioAPI.Services.Tableros;

/// <summary>
/// El Dashboard original leía <c>DASH_BOARD</c>. Esta clase convierte ese dato a la
/// definición que hoy el Diseñador dibuja, sin tocar la tabla original.
/// </summary>
internal static class TableroMigracion
{
    // El formulario que abría el Dashboard original.
    private const string FormularioViejo = "DashboardVer";

    // El formulario del mantenimiento del Configurador.
    private const string ConfiguracionVieja = "DashboardConfig";

    /// <summary>
    /// Form name that ApuntarConfiguracionAsync writes over every ConfiguracionVieja row.
    /// </summary>
    private const string FormularioDisenador = "DisenadorTableros";

    /// <summary>
    /// Opens a second context on the same database as the alias's context, choosing Npgsql or
    /// Firebird to match that context's provider. The source context is disposed once its
    /// connection string is copied, and the caller owns the returned Contexto. Returns null when
    /// there is no connection string.
    /// </summary>
    private static Contexto Abrir(ISabioDbContextFactory dbFactory, string alias)
    {
        using (SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias))
        {
            var cs = db.Database.GetConnectionString();
            if (string.IsNullOrEmpty(cs)) { return null; }

            var b = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<Contexto>();
            // The same flag later makes OnModelCreating lowercase the table and column names.
            var postgres = db.Database.IsNpgsql();
            var opciones = postgres
                ? b.UseNpgsql(cs).Options
                : b.UseFirebird(cs).Options;
            return new Contexto(opciones, postgres);
        }
    }

    /// <summary>Trae los tableros viejos en una sola vuelta de conexión.</summary>
    private static async Task<List<Fila>> FilasAsync(ISabioDbContextFactory dbFactory,
        string alias, CancellationToken ct)
    {
        try
        {
            // Si la tabla no existe, falla con DbException y se queda en vacío.
            await using Contexto ctx = Abrir(dbFactory, alias);
            // A null context gives an empty list. Ordering by Numero makes LeerAsync emit
            // definitions in ascending row number.
            return ctx == null
                ? new List<Fila>()
                : await ctx.Tableros.AsNoTracking().OrderBy(f => f.Numero).ToListAsync(ct);
        }
        catch (System.Data.Common.DbException)
        {
            // Only DbException is swallowed here; any other exception reaches the caller.
            return new List<Fila>();
        }
    }

    /// <summary>Cuántos tableros falta pasar; <paramref name="migrados"/> son los ya hechos.</summary>
    public static async Task<int> PendientesAsync(ISabioDbContextFactory dbFactory, string alias,
        IReadOnlySet<int> migrados, CancellationToken ct)
    {
        List<Fila> filas = await FilasAsync(dbFactory, alias, ct);
        // Example: rows 1, 2 and 3 with migrados {2} give 2.
        return filas.Count(f => !migrados.Contains(f.Numero));
    }

    /// <summary>
    /// Each pending row becomes one definition. Rows without a query are skipped with a warning.
    /// Unreadable chart JSON keeps the query but adds no visuals. avisos must not be null.
    /// </summary>
    public static async Task<List<TableroDefinicionDTO>> LeerAsync(ISabioDbContextFactory dbFactory,
        string alias, IReadOnlySet<int> migrados, List<string> avisos, CancellationToken ct)
    {
        var salida = new List<TableroDefinicionDTO>();
        List<Fila> filas = await FilasAsync(dbFactory, alias, ct);

        foreach (Fila fila in filas.Where(f => !migrados.Contains(f.Numero)))
        {
            if (string.IsNullOrWhiteSpace(fila.Query))
            {
                avisos.Add($"El Dashboard {fila.Numero} «{fila.Nombre}» no tiene consulta: no se pasó.");
                continue;
            }

            List<Grafico> graficos;
            try
            {
                // A null Graficos column is read as an empty array, and a literal JSON null also
                // ends as an empty list. Case-insensitive matching lets keys such as "valor" fill
                // Valor.
                graficos = JsonSerializer.Deserialize<List<Grafico>>(
                    fila.Graficos ?? "[]",
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<Grafico>();
            }
            catch (JsonException)
            {
                graficos = new List<Grafico>();
                avisos.Add($"Los gráficos del Dashboard {fila.Numero} no se pudieron leer: pasó sólo la consulta.");
            }

            // Una página con la consulta y un visual por cada gráfico que traía armado.
            var pagina = new TableroPaginaDTO
            {
                Id = "resumen",
                Nombre = "Resumen",
                Consulta = new TableroConsultaDTO { Sql = fila.Query.Trim() }
            };

            // n counts only charts that have a value, so ids have no gaps. Charts A (with value),
            // B (blank) and C (with value) give v1 and v2.
            int n = 0;
            foreach (Grafico g in graficos.Where(g => !string.IsNullOrWhiteSpace(g.Valor)))
            {
                n++;
                // El valor se mide siempre como una suma.
                string medida = "suma(" + g.Valor.Trim() + ")";

                var visual = new TableroVisualDTO
                {
                    Id = $"v{n}",
                    Titulo = g.Titulo,
                    Valores = new List<string> { medida }
                };

                // Matching is trimmed and case-insensitive, so " Dona " selects dona. A null Tipo
                // becomes "barras", and it falls to the default like any unknown type.
                switch ((g.Tipo ?? "barras").Trim().ToLowerInvariant())
                {
                    // A KPI takes no axis, so Categoria is dropped.
                    case "tarjeta": visual.Tipo = "kpi"; break;
                    case "ranking": visual.Tipo = "ranking"; visual.Eje = g.Categoria; break;
                    case "dona": visual.Tipo = "dona"; visual.Eje = g.Categoria; break;
                    case "tabla":
                        visual.Tipo = "tabla";
                        // Tables take the category as a dimension instead of an axis; a blank
                        // category leaves the list empty.
                        visual.Dimensiones = string.IsNullOrWhiteSpace(g.Categoria)
                            ? new List<string>() : new List<string> { g.Categoria.Trim() };
                        break;
                    default: visual.Tipo = "columnas"; visual.Eje = g.Categoria; break;
                }

                pagina.Visuales.Add(visual);
            }

            // A blank name becomes "Dashboard 7" when Numero is 7. OrigenDashboard keeps the
            // source row number on the definition.
            salida.Add(new TableroDefinicionDTO
            {
                Nombre = string.IsNullOrWhiteSpace(fila.Nombre) ? $"Dashboard {fila.Numero}" : fila.Nombre.Trim(),
                // El original no tenía menú: entra sólo desde el acceso que lo abre.
                Menu = false,
                OrigenDashboard = fila.Numero,
                Paginas = new List<TableroPaginaDTO> { pagina }
            });
        }

        return salida;
    }

    /// <summary>Apunta los accesos del original al tablero ya migrado.</summary>
    public static async Task ApuntarAccesosAsync(ISabioDbContextFactory dbFactory, string alias,
        int numero, string codigo, CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        // El Parame del formulario lo escribe el mantenimiento del Configurador: "Dash=42".
        // Se lee en memoria, no en SQL, para que ande igual en los dos motores.
        List<UsecaseModel> accesos = await db.Usecase
            .Where(u => u.Formul == FormularioViejo).ToListAsync(ct);

        // DashDe gives null when Parame has no numeric Dash entry, so those rows never match.
        // Example: "Dash=42" with numero 42 and codigo "ABC" becomes Formul "Tablero", Parame
        // "Tablero=ABC".
        foreach (UsecaseModel u in accesos.Where(u => DashDe(u.Parame) == numero))
        {
            u.Formul = "Tablero";
            u.Parame = "Tablero=" + codigo;
        }

        // Runs even when no row changed.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Devuelve al original los accesos que apuntaban al tablero migrado.</summary>
    public static async Task DesapuntarAccesosAsync(SabioDbContext.SabioDbContext db, string codigo,
        int numero, CancellationToken ct)
    {
        // Exact match, so only rows whose Parame is exactly what ApuntarAccesosAsync writes are
        // found. Parame is rebuilt as just "Dash=" plus the number.
        string parame = "Tablero=" + codigo;
        List<UsecaseModel> accesos = await db.Usecase
            .Where(u => u.Formul == "Tablero" && u.Parame == parame).ToListAsync(ct);
        // There is no SaveChangesAsync here; the edits stay tracked on the caller's db until it
        // saves.
        foreach (UsecaseModel u in accesos)
        {
            u.Formul = FormularioViejo;
            u.Parame = $"Dash={numero}";
        }
    }

    /// <summary>Lo mismo para el mantenimiento, que el original llamaba aparte.</summary>
    public static async Task ApuntarConfiguracionAsync(ISabioDbContextFactory dbFactory, string alias,
        CancellationToken ct)
    {
        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
        List<UsecaseModel> config = await db.Usecase
            .Where(u => u.Formul == ConfiguracionVieja).ToListAsync(ct);
        // Only Formul changes; Parame is kept as it was.
        foreach (UsecaseModel u in config) { u.Formul = FormularioDisenador; }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Splits Parame on commas and each part on its first '='. It takes the first part whose key is
    /// Dash, ignoring case, and parses its value. Example: "Modo=x, dash = 42" gives 42. If that
    /// first Dash part is not numeric, as in "Dash=abc", the result is null, even when a later part
    /// holds a number.
    /// </summary>
    private static int? DashDe(string parame)
        => (parame ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2 && string.Equals(p[0].Trim(), "Dash", StringComparison.OrdinalIgnoreCase))
            .Select(p => int.TryParse(p[1].Trim(), out int n) ? (int?)n : null)
            .FirstOrDefault();

    /// <summary>
    /// One DASH_BOARD row, keyed by Numero.
    /// </summary>
    private sealed class Fila
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Can be null or blank; LeerAsync skips such rows.
        /// </summary>
        public string Query { get; set; }
        /// <summary>
        /// JSON array of chart objects with the shape of Grafico.
        /// </summary>
        public string Graficos { get; set; }
    }

    /// <summary>
    /// One element of the Graficos JSON; every property can be missing and stay null.
    /// </summary>
    private sealed class Grafico
    {
        public string Titulo { get; set; }
        public string Tipo { get; set; }
        public string Categoria { get; set; }
        public string Valor { get; set; }
    }

    /// <summary>
    /// Context that maps only DASH_BOARD, used for no-tracking reads.
    /// </summary>
    private sealed class Contexto : Microsoft.EntityFrameworkCore.DbContext
    {
        // En Firebird los nombres van tal cual; en Postgres en minúscula.
        private bool postgres;
        public Contexto(Microsoft.EntityFrameworkCore.DbContextOptions<Contexto> opciones, bool postgres)
            : base(opciones)
        {
            this.postgres = postgres;
        }

        public Microsoft.EntityFrameworkCore.DbSet<Fila> Tableros => Set<Fila>();

        /// <summary>
        /// Example: "DASH_BOARD" becomes "dash_board" on Postgres and stays as it is on Firebird.
        /// </summary>
        private string Nombre(string nombre)
            => postgres ? nombre.ToLowerInvariant() : nombre;

        protected override void OnModelCreating(Microsoft.EntityFrameworkCore.ModelBuilder b)
            => b.Entity<Fila>(e =>
            {
                e.ToTable(Nombre("DASH_BOARD"));
                e.HasKey(x => x.Numero);
                e.Property(x => x.Numero).HasColumnName(Nombre("NUMERO"));
                e.Property(x => x.Nombre).HasColumnName(Nombre("NOMBRE"));
                e.Property(x => x.Query).HasColumnName(Nombre("QUERY"));
                e.Property(x => x.Graficos).HasColumnName(Nombre("GRAFICOS"));
            });
    }
}
