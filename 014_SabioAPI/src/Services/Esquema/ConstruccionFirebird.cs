using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;

namespace SabioAPI.Services.Esquema;

/// <summary>
/// Construye la base Firebird desde cero. Crea la base y aplica el DDL de
/// tablas del modelo en código. Después lee los <c>.sql</c> de
/// <c>SabioDbContext/Objetos/Firebird</c> y los aplica en este orden:
///
/// - Las <b>excepciones</b>.
/// - Los <b>cascarones</b> de funciones y procedimientos. Se sacan de los
///   propios archivos: conservan el encabezado y se les pone un cuerpo mínimo,
///   para que las firmas existan antes que quien las usa.
/// - Las <b>vistas</b>.
/// - Las <b>funciones y procedimientos</b> completos.
/// - Los <b>triggers</b>.
/// - Los <b>permisos</b>, al último.
/// </summary>
public static class ConstruccionFirebird
{
    /// <summary>
    /// Árbol <c>SabioDbContext/Objetos/Firebird</c> a partir de la raíz del
    /// repositorio.
    /// </summary>
    public static string CarpetaObjetos(string raizRepo)
    {
        return Path.Combine(raizRepo, "BackEnd", "SabioDbContext", "Objetos", "Firebird");
    }

    public static async Task<Resultado> ConstruirAsync(
        string cadena,
        string carpetaObjetos,
        bool reemplazar,
        CancellationToken ct)
    {
        // Page size is 16384 and forced writes are on. An existing file is overwritten only when
        // reemplazar is true.
        await FbConnection.CreateDatabaseAsync(cadena, 16384, true, reemplazar, ct);
        var aplicadas = 0;
        var fallidas = new List<string>();

        await using var cn = new FbConnection(cadena);
        await cn.OpenAsync(ct);

        // Table DDL runs in a single pass with no retry. A table that fails is reported once.
        foreach (var s in DdlFirebird.Tablas(SabioDbContext.Esquema.ModeloEnCodigo.Tablas()))
        {
            var error = await EjecutarAsync(cn, s.Sql, ct);
            if (error == null) { aplicadas++; continue; }
            fallidas.Add($"[{s.Etapa}] {Primera(s.Sql)}: {error}");
        }

        var excepciones = Sentencias(Path.Combine(carpetaObjetos, "Excepciones.sql"));
        var funciones = Archivos(carpetaObjetos, "Funciones");
        var procedimientos = Archivos(carpetaObjetos, "Procedimientos");
        var vistas = Archivos(carpetaObjetos, "Vistas");
        var triggers = Archivos(carpetaObjetos, "Triggers");

        // Exceptions come first because routine and trigger bodies may raise them.
        aplicadas += await PasadasAsync(cn, excepciones, "excepciones", fallidas, ct);

        // Los cascarones dejan creadas las firmas para que vistas y cuerpos
        // puedan referirse a ellas; ni sus aplicaciones ni sus fallos se cuentan.
        var cascarones = funciones
            .Select(s => Cascaron(s, "RETURN NULL;"))
            .Concat(procedimientos.Select(s => Cascaron(s,
                s.Contains("\n RETURNS (", StringComparison.Ordinal) ? "SUSPEND;" : "EXIT;")))
            .Where(s => s != null).Select(s => s!)
            .ToList();
        // Shell failures go into a throwaway list. A missing shell only shows up later as a
        // failure of the full routine or of whatever depends on it.
        await PasadasAsync(cn, cascarones, "cascarones", new List<string>(), ct);

        aplicadas += await PasadasAsync(cn, vistas, "vistas", fallidas, ct);
        // Full routines run after the views, so a routine that reads a view finds it, while views
        // could already rely on the shell signatures.
        aplicadas += await PasadasAsync(
            cn, funciones.Concat(procedimientos).ToList(), "funciones y procedimientos", fallidas, ct);
        aplicadas += await PasadasAsync(cn, triggers, "triggers", fallidas, ct);

        // Permissions go last because a grant needs its object to exist.
        aplicadas += await PasadasAsync(
            cn, Sentencias(Path.Combine(carpetaObjetos, "Permisos.sql")), "permisos", fallidas, ct);
        return new Resultado(aplicadas, fallidas);
    }

    /// <summary>
    /// Aplica las sentencias y reintenta las que fallan mientras el número de
    /// pendientes siga bajando de un intento a otro. Lo que siga fallando se
    /// anota en <paramref name="fallidas"/> con su último error.
    /// </summary>
    private static async Task<int> PasadasAsync(
        FbConnection cn, List<string> sentencias, string etapa, List<string> fallidas, CancellationToken ct)
    {
        // Working on a copy leaves the caller's list untouched.
        var pendientes = sentencias.ToList();
        var aplicadas = 0;
        var errores = new Dictionary<string, string>();
        while (pendientes.Count > 0)
        {
            var siguen = new List<string>();
            foreach (var s in pendientes)
            {
                var error = await EjecutarAsync(cn, s, ct);
                if (error == null) { aplicadas++; continue; }
                // Only the latest error is kept per statement text. That is the error reported if
                // the statement never applies.
                errores[s] = error;
                siguen.Add(s);
            }
            // Each retry round must leave strictly fewer pending statements, or the loop stops.
            // This guarantees it ends, even when two statements depend on each other and neither
            // can ever apply.
            if (siguen.Count >= pendientes.Count) { break; }
            pendientes = siguen;
        }
        foreach (var s in pendientes)
        {
            fallidas.Add($"[{etapa}] {Primera(s)}: {errores[s]}");
        }
        return aplicadas;
    }

    /// <summary>
    /// Aplica una sentencia dentro de su propia transacción, para que un fallo
    /// no dañe a las que vengan después. Devuelve <c>null</c> si se aplicó o el
    /// mensaje del error en una sola línea.
    /// </summary>
    private static async Task<string?> EjecutarAsync(FbConnection cn, string sql, CancellationToken ct)
    {
        await using var tx = await cn.BeginTransactionAsync(ct);
        try
        {
            await using (var cmd = new FbCommand(sql, cn, tx))
            {
                await cmd.ExecuteNonQueryAsync(ct);
                await tx.CommitAsync(ct);
                return null;
            }
        }
        catch (FbException ex)
        {
            // Rolling back leaves the connection free for the next statement, which gets its own
            // transaction.
            await tx.RollbackAsync(ct);
            return ex.Message.Replace("\r", " ", StringComparison.Ordinal)
                             .Replace("\n", " ", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Cascarón de un código: su encabezado hasta el marcador <c>AS</c> más un
    /// cuerpo mínimo. Devuelve <c>null</c> si no encuentra el marcador.
    /// </summary>
    private static string? Cascaron(string sentencia, string cuerpo)
    {
        // The marker must match this exact spacing. A routine formatted any other way gets no
        // shell and is dropped from the shell pass.
        var marca = sentencia.IndexOf("\n AS \n", StringComparison.Ordinal);
        return marca < 0 ? null : sentencia.Substring(0, marca) + "\n AS\nBEGIN\n  " + cuerpo + "\nEND";
    }

    private static List<string> Archivos(string carpetaObjetos, string carpeta)
    {
        var ruta = Path.Combine(carpetaObjetos, carpeta);
        return Directory.Exists(ruta)
            ? Directory.GetFiles(ruta, "*.sql")
                .OrderBy(p => p, StringComparer.Ordinal)
                .SelectMany(Sentencias).ToList()
            : new List<string>();
    }

    /// <summary>
    /// Las <b>sentencias</b> de un archivo script, separadas con el parser de
    /// FirebirdSql.Data.Isql. Se descartan las vacías y los <c>SET TERM</c>.
    /// </summary>
    public static List<string> Sentencias(string ruta)
    {
        if (!File.Exists(ruta)) { return new List<string>(); }
        // Converting CRLF to LF lets the "\n AS \n" and "\n RETURNS (" markers match scripts saved
        // with Windows line endings.
        var script = new FbScript(File.ReadAllText(ruta).Replace("\r\n", "\n"));
        script.Parse();
        return script.Results
            .Select(r => r.Text.Trim())
            .Where(t => t.Length > 0 && !t.StartsWith("SET TERM", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static string Primera(string sql)
    {
        var renglon = sql.Split('\n')[0].Trim();
        // A first line of 200 characters is cut to 140 followed by "…".
        return renglon.Length <= 140 ? renglon : string.Concat(renglon.AsSpan(0, 140), "…");
    }

    public sealed record Resultado(int Aplicadas, List<string> Fallidas);
}
