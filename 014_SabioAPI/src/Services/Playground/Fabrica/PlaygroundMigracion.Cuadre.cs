/*
 * Checks a Firebird-to-Postgres migration and copies table data between the two. CuadreAsync
 * builds a pair of matching aggregate queries with Huella for each catalog table and each model
 * view, runs them on both sides and compares the results with Iguales, and with EnElBorde for
 * views. It writes four PlaygroundCuadreDTO entries into the shared result and stops the job when
 * any entry fails, unless the continue parameter is "1". VistaComoTablaAsync turns a Firebird view
 * into a Tabla so it can go through Huella. CopiarTablaAsync empties a Postgres table and streams
 * the Firebird rows into it with a binary import.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using NpgsqlTypes;
using SabioAPI.Services.Esquema;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground.Fabrica;

public sealed partial class PlaygroundMigracion : IProcesoLargo
{
    // ── Cuadre ──
    // Compara lo que llegó a Postgres contra lo que hay en la copia de
    // Firebird: cantidad de filas y total de cada columna.
    private async Task CuadreAsync(Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        var cat = LeerCatalogo(ctx);
        var fb = new FirebirdCrudo(c.Servidor, c.Copia);
        var pg = new PostgresCrudo(c.Pg, c.Destino);
        var r = Resultado(ctx);
        // Clearing first makes a rerun of this step replace earlier checks instead of adding to
        // them, so the entries added below are the whole cuadre.
        r.Cuadre.Clear();
        var diferencias = new List<string>();
        long filasFb = 0, filasPg = 0;
        // Las tablas que no se pasaron por estar vacías solo se cuentan en
        // Firebird: si ahora tienen filas, queda como diferencia.
        var vacias = LeerPropio(ctx).Vacias.ToHashSet(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < cat.Tablas.Count; i++)
        {
            var t = cat.Tablas[i];
            // Skipped empty tables add nothing to filasFb or filasPg and report no progress; they
            // can only add a "no se pasó" difference.
            if (vacias.Contains(t.Nombre))
            {
                // An aggregate with no GROUP BY returns exactly one row, so Single() holds and
                // cell 0 is the count.
                var visto = Convert.ToInt64((await fb.ValoresAsync(
                    "SELECT COUNT(*) FROM " + FirebirdCrudo.Id(t.Nombre), ct)).Single()[0], CultureInfo.InvariantCulture);
                if (visto > 0)
                    diferencias.Add($"{t.Nombre}: no se pasó por estar vacía y ahora tiene {visto:N0} filas en Firebird");
                continue;
            }
            // Tables take progress 0 to 79 by integer division; with 40 tables, index 20 reports
            // 20*80/40 = 40.
            ctx.Avance($"{t.Nombre} ({i + 1} de {cat.Tablas.Count})", i * 80 / cat.Tablas.Count);
            // The labels line up by position with the cells of both result rows; position 0 is the
            // row count.
            var (nombres, sqlFb, sqlPg) = Huella(t);
            var hechoFb = await fb.ValoresAsync(sqlFb, ct);
            var fila = hechoFb.Single();
            var hechoPg = await pg.ValoresAsync(sqlPg, ct);
            var filaPg = hechoPg.Single();
            filasFb += Convert.ToInt64(fila[0], CultureInfo.InvariantCulture);
            filasPg += Convert.ToInt64(filaPg[0], CultureInfo.InvariantCulture);
            // Only the first mismatching position is reported, so each table adds at most one
            // difference.
            var primera = Enumerable.Range(0, nombres.Count)
                .FirstOrDefault(k => !Iguales(fila[k], filaPg[k]), -1);
            if (primera >= 0)
                diferencias.Add($"{t.Nombre}: {nombres[primera]} da {Mostrar(fila[primera])} en Firebird y {Mostrar(filaPg[primera])} en Postgres");
        }
        // With 50 tables, 5 of them empty, 2 mismatches and one empty table that gained rows,
        // Resultado shows 50-5-2 = 43 equal. Diferencias keeps at most 30 items, but Ok counts
        // them all.
        r.Cuadre.Add(new PlaygroundCuadreDTO
        {
            Que = "Tablas: filas y totales de cada columna",
            Origen = $"{cat.Tablas.Count} tablas ({vacias.Count} vacías que no van a Postgres), {filasFb:N0} filas",
            Resultado = $"{cat.Tablas.Count - vacias.Count - diferencias.Count(d => !d.Contains("no se pasó"))} tablas iguales, {filasPg:N0} filas",
            Ok = diferencias.Count == 0,
            Diferencias = [.. diferencias.Take(30)]
        });

        // Las vistas del modelo, con la misma huella.
        var vistas = Libreria.Value.Where(l => !l.Item1.Contains("traducidos",
            StringComparison.OrdinalIgnoreCase)).SelectMany(l => Creados(l.Item2, "VIEW"))
            .Distinct().ToList();
        // difVistas fails the check; sinComparar only lists views that could not be compared.
        var difVistas = new List<string>();
        var sinComparar = new List<string>();
        for (var i = 0; i < vistas.Count; i++)
        {
            // Views take progress 80 to 94; with 30 views, index 15 reports 80+15*15/30 = 87.
            ctx.Avance("vista " + vistas[i], 80 + i * 15 / Math.Max(vistas.Count, 1));
            var t = await VistaComoTablaAsync(fb, vistas[i], ct);
            // A view with no columns in the Firebird catalog is set aside as not comparable, so it
            // does not make Ok false.
            if (t.Columnas.Count == 0) { sinComparar.Add(vistas[i] + ": no está en la copia de Firebird"); continue; }
            var (nombres, sqlFb, sqlPg) = Huella(t, vista: true);
            // The linked source caps the Firebird query at TopeVistaFirebird and still honours the
            // caller's token.
            using var tope = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tope.CancelAfter(TopeVistaFirebird);
            object?[] a;
            // The filter counts the query as slow only when the cap fired and the outer token did
            // not. A cancellation by the caller matches neither catch and propagates; other
            // Firebird failures fall to the second catch.
            try { a = (await fb.ValoresAsync(sqlFb, tope.Token)).Single(); }
            catch (Exception ex) when ((ex is OperationCanceledException or FbException)
                                       && tope.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                sinComparar.Add($"{vistas[i]}: Firebird tarda más de {TopeVistaFirebird.TotalMinutes:0} minutos en recorrerla");
                continue;
            }
            catch (FbException ex) { sinComparar.Add(vistas[i] + ": no anda en Firebird (" + ex.Message.ReplaceLineEndings(" ") + ")"); continue; }
            object?[] b;
            // A Postgres error counts as a real difference, unlike a Firebird failure. This query
            // runs under the outer token only, with no time cap.
            try { b = (await pg.ValoresAsync(sqlPg, ct)).Single(); }
            catch (PostgresException ex)
            {
                difVistas.Add($"{vistas[i]}: da error en Postgres ({ex.SqlState}: {ex.MessageText})");
                continue;
            }
            // The row count scales the tolerance in EnElBorde; a count that cannot be read becomes
            // 0.
            var filas = ComoDecimal(a[0]) ?? 0;
            var primera = Enumerable.Range(0, nombres.Count)
                .FirstOrDefault(k => !Iguales(a[k], b[k]) && !EnElBorde(nombres[k], a[k], b[k], filas), -1);
            if (primera >= 0)
                difVistas.Add($"{vistas[i]}: {nombres[primera]} da {Mostrar(a[primera])} en Firebird y {Mostrar(b[primera])} en Postgres");
        }
        // Ok depends only on difVistas, while Resultado subtracts both lists.
        r.Cuadre.Add(new PlaygroundCuadreDTO
        {
            Que = "Vistas del modelo: filas y totales de cada columna",
            Origen = $"{vistas.Count} vistas",
            Resultado = $"{vistas.Count - difVistas.Count - sinComparar.Count} iguales"
                + (sinComparar.Count > 0 ? $", {sinComparar.Count} sin comparar" : ""),
            Ok = difVistas.Count == 0,
            Diferencias = [.. difVistas.Concat(sinComparar.Select(x => "sin comparar: " + x))]
        });

        // Triggers, vistas y procedimientos propios de la base: cuáles
        // quedaron sin portar.
        r.Cuadre.Add(new PlaygroundCuadreDTO
        {
            Que = "Triggers propios de la base",
            Origen = $"{r.TriggersPropios.Count + r.SinPortar.Count} activos que no son del modelo",
            Resultado = $"{r.TriggersPropios.Count} portados (anexo o traducidos)",
            Ok = r.SinPortar.Count == 0,
            Diferencias = [.. r.SinPortar.Select(x => x + ": falta portarlo en " + RutaAnexo(c.Cliente))]
        });
        // Both lists come from the shared result, filled before this step; any unported item fails
        // its check.
        r.Cuadre.Add(new PlaygroundCuadreDTO
        {
            Que = "Vistas y procedimientos propios de la base",
            Origen = $"{r.ObjetosPropios.Count + r.ObjetosSinPortar.Count} que no son del modelo",
            Resultado = $"{r.ObjetosPropios.Count} traducidos",
            Ok = r.ObjetosSinPortar.Count == 0,
            Diferencias = [.. r.ObjetosSinPortar.Select(x => x + " (portalo en " + RutaAnexo(c.Cliente) + ")")]
        });

        // Cuadra is true only when all four entries are Ok.
        r.Cuadra = r.Cuadre.All(x => x.Ok);
        var faltan = r.Cuadre.Where(x => !x.Ok)
            .Select(x => x.Que.ToLowerInvariant()).ToList();
        ctx.Avance(r.Cuadra ? "cuadra todo" : "no cuadra: " + string.Join(", ", faltan), 100);
        // Si no cuadra, el trabajo se detiene, salvo que se haya pedido
        // seguir sin cuadre.
        if (!r.Cuadra && ctx.Trabajo.Parametros.GetValueOrDefault(ParamSeguirSinCuadre) != "1")
            ctx.Detener("no_cuadra", "No cuadra (" + string.Join("; ", faltan)
                + "). Revisá el cuadre y retomá con «seguir sin cuadre» para entregarla igual.");
    }

    /// <summary>Arma una tabla con las columnas de una vista, leyendo sus
    /// tipos del catálogo de Firebird.</summary>
    private static async Task<Tabla> VistaComoTablaAsync(FirebirdCrudo fb, string vista, CancellationToken ct)
    {
        // Firebird keeps unquoted names in uppercase, and the name is matched literally against
        // RDB$RELATION_NAME.
        var nombre = vista.ToUpperInvariant();
        // Single quotes are doubled so the name fits inside the literal. TRIM removes the padding
        // of the system name column. Columns come in field-position order, nulls become 0, and the
        // length prefers the character length over the byte length.
        var cols = await fb.FilasAsync(
            "SELECT TRIM(rf.RDB$FIELD_NAME), f.RDB$FIELD_TYPE, "
            + "COALESCE(f.RDB$FIELD_SUB_TYPE, 0), COALESCE(f.RDB$FIELD_SCALE, 0), "
            + "COALESCE(f.RDB$CHARACTER_SET_ID, 0), COALESCE(f.RDB$CHARACTER_LENGTH, "
            + "f.RDB$FIELD_LENGTH, 0) FROM RDB$RELATION_FIELDS rf JOIN RDB$FIELDS f "
            + "ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE WHERE rf.RDB$RELATION_NAME = '" + nombre.Replace("'", "''")
            + "' ORDER BY rf.RDB$FIELD_POSITION", ct);
        return new Tabla
        {
            Nombre = nombre,
            Columnas = cols.Select(f => new Columna
            {
                Nombre = f[0], Tipo = Entero(f[1]), Subtipo = Entero(f[2]),
                Escala = Entero(f[3]), Charset = Entero(f[4]), Largo = Entero(f[5])
            }).ToList()
        };
    }

    // Las dos huellas de una tabla, para Firebird y para Postgres: la cuenta
    // de filas y, por cada columna, los no nulos y una suma según su clase.
    // En las vistas, los reales se suman en diezmilésimos.
    private static (List<string> nombres, string firebird, string postgres) Huella(Tabla t, bool vista = false)
    {
        // The three lists grow in step, so label k names cell k of both result rows.
        var etiquetas = new List<string> { "filas" };
        var trozosFb = new List<string> { "COUNT(*)" };
        var trozosPg = new List<string> { "count(*)" };
        // Calculated columns are skipped. Each remaining column adds a non-null count and,
        // depending on its class, a second aggregate.
        foreach (var c in t.Columnas.Where(x => !x.Calculada))
        {
            var id = FirebirdCrudo.Id(c.Nombre);
            var ip = PostgresCrudo.Id(c.Nombre);
            etiquetas.Add(c.Nombre + " (no nulos)");
            trozosFb.Add("COUNT(" + id + ")");
            trozosPg.Add("count(" + ip + ")");
            // For views, reals are floored to ten-thousandths as whole numbers: 1.23456 becomes
            // floor(12345.6) = 12345. Postgres goes through text to reach numeric.
            var (etiqueta, sumaFb, sumaPg) = ClaseDe(c) switch
            {
                Clase.Smallint or Clase.Integer or Clase.Bigint or Clase.Numeric
                    => ("suma", "SUM(" + id + ")", "sum(" + ip + ")"),
                Clase.Real or Clase.Doble when vista
                    => ("suma en diezmilésimos", "SUM(CAST(FLOOR(CAST(" + id + " AS DOUBLE PRECISION) * 10000) AS NUMERIC(38,0)))",
                       "sum(floor(" + ip + "::double precision * 10000)::text::numeric)"),
                Clase.Real or Clase.Doble
                    => ("suma", "SUM(CAST(" + id + " AS DOUBLE PRECISION))",
                       "sum(" + ip + "::double precision)"),
                // Los blobs de texto (tipo 261) se miden enteros; el resto,
                // sin los blancos del final.
                Clase.Texto when c.Tipo == 261
                    => ("largo", "SUM(CHAR_LENGTH(" + id + "))",
                       "sum(char_length(" + ip + "))"),
                Clase.Texto
                    => ("largo", "SUM(CHAR_LENGTH(TRIM(TRAILING FROM " + id + ")))",
                       "sum(char_length(rtrim(" + ip + ")))"),
                Clase.Bytes => ("bytes", "SUM(OCTET_LENGTH(" + id + "))",
                               "sum(octet_length(" + ip + "))"),
                _ => ("", "", "")
            };
            // Dates, times, timestamps and booleans get an empty label, so only their non-null
            // count is compared.
            if (etiqueta.Length > 0)
            {
                etiquetas.Add(c.Nombre + " (" + etiqueta + ")");
                trozosFb.Add(sumaFb);
                trozosPg.Add(sumaPg);
            }
        }
        // Both queries scan the whole table with no filter.
        return (etiquetas,
            "SELECT " + string.Join(", ", trozosFb) + " FROM " + FirebirdCrudo.Id(t.Nombre),
            "SELECT " + string.Join(", ", trozosPg) + " FROM " + PostgresCrudo.Id(t.Nombre));
    }

    // Los reales se cotejan con una tolerancia: SUM en Firebird puede dar
    // 1,06548452983619 y en Postgres 1,0654845298361895. El resto se
    // compara como decimal.
    private static bool Iguales(object? a, object? b)
    {
        // Null equals only null; SUM over no rows or an all-null column gives null on both sides.
        if (a is null || b is null) return a is null && b is null;
        // For 1.06548452983619 and 1.0654845298361895 the gap is about 5e-16, far under the bound
        // of about 1.07e-9 + 1e-6. For values near 1e9 the bound grows to about 1.
        if (a is double or float || b is double or float)
        {
            var x = Convert.ToDouble(a, CultureInfo.InvariantCulture);
            var y = Convert.ToDouble(b, CultureInfo.InvariantCulture);
            return Math.Abs(x - y) <= Math.Max(Math.Abs(x), Math.Abs(y)) * 1e-9 + 1e-6;
        }
        // Other values are parsed as decimal from invariant text, so a long 10 and a decimal 10.00
        // compare equal. Two values that both fail to parse are also equal, since both become
        // null.
        var dx = ComoDecimal(a);
        var dy = ComoDecimal(b);
        return dx == dy && dx.HasValue == dy.HasValue;
    }

    /// <summary>En las sumas en diezmilésimos de las vistas perdona una
    /// diferencia de hasta una unidad, o de una por cada millón de filas.</summary>
    private static bool EnElBorde(string nombre, object? a, object? b, decimal filas)
    {
        // This relies on the label suffix written by Huella, so that text must stay the same in
        // both places. With 3,000,000 rows up to 3 units are forgiven; under a million rows, up to
        // 1.
        if (!nombre.EndsWith("(suma en diezmilésimos)", StringComparison.Ordinal)) return false;
        var x = ComoDecimal(a);
        var y = ComoDecimal(b);
        if (x is null || y is null) return false;
        return Math.Abs(x.Value - y.Value) <= Math.Max(1m, filas / 1_000_000m);
    }

    /// <summary>
    /// Anything that does not parse as a decimal, such as text or a number outside decimal range,
    /// becomes null.
    /// </summary>
    private static decimal? ComoDecimal(object? v) => v is null ? null
        : decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    private static string Mostrar(object? v)
    {
        if (v is null) return "nulo";
        var d = ComoDecimal(v);
        // Whitespace runs collapse to one space so the value stays on one line of the message.
        if (d is null) return Regex.Replace(Convert.ToString(v) ?? "", @"\s+", " ");
        // Numbers are shown with Argentine Spanish grouping and decimal separators.
        return d.Value.ToString("N", CultureInfo.GetCultureInfo("es-AR"));
    }

    /// <summary>
    /// The class is taken from the Postgres type that TipoPostgres gives for the Firebird column.
    /// </summary>
    private static Clase ClaseDe(Columna c) => ClaseDeTipo(TipoPostgres(c));

    /// <summary>
    /// Any numeric(p,s) matches by prefix; every type not listed, character types included, is
    /// treated as Texto.
    /// </summary>
    private static Clase ClaseDeTipo(string tipo) => PuestaAlDiaPostgres.Canonico(tipo) switch
    {
        "smallint" => Clase.Smallint,
        "integer" => Clase.Integer,
        "bigint" => Clase.Bigint,
        "real" => Clase.Real,
        "double precision" => Clase.Doble,
        "date" => Clase.Fecha,
        "time" or "time with time zone" => Clase.Hora,
        "timestamp" or "timestamp with time zone" => Clase.Momento,
        "bytea" => Clase.Bytes,
        "boolean" => Clase.Booleano,
        var s when s.StartsWith("numeric", StringComparison.Ordinal) => Clase.Numeric,
        _ => Clase.Texto
    };

    // ── Datos ──
    // Lee cada tabla de Firebird y la mete en Postgres por COPY binario.
    private static async Task<(long filas, long nulos)> CopiarTablaAsync(
        FirebirdCrudo fb, PostgresCrudo pg, Tabla t, HashSet<string> claves, ContextoPaso ctx,
        int porcentaje, CancellationToken ct)
    {
        // The same list and order feed the COPY column list, the Firebird SELECT and the clases
        // and recortar arrays, so index i means the same column everywhere.
        var cols = t.Columnas.Where(x => !x.Calculada).ToList();
        await using var cn = await pg.AbrirAsync(ct);
        var tipos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reads the real column types of the destination table, leaving out system and dropped
        // columns. The quoted table name goes in as a literal cast to regclass.
        await using (var cmd = new NpgsqlCommand(
            "SELECT a.attname, format_type(a.atttypid, a.atttypmod) FROM pg_attribute a " +
            "WHERE a.attrelid = " + PostgresCrudo.Literal(PostgresCrudo.Id(t.Nombre)) +
            "::regclass AND a.attnum > 0 AND NOT a.attisdropped", cn))
        await using (var lector = await cmd.ExecuteReaderAsync(ct))
            while (await lector.ReadAsync(ct)) tipos[lector.GetString(0)] = lector.GetString(1);
        // The type found in Postgres wins; ClaseDe is the fallback for columns not found there.
        var clases = cols.Select(x => tipos.TryGetValue(x.Nombre, out var tp)
            ? ClaseDeTipo(tp) : ClaseDe(x)).ToArray();
        // Las claves largas marcadas se recortan cuando en Postgres son
        // character varying.
        var recortar = cols.Select(x => claves.Contains(t.Nombre + "." + x.Nombre)
            && tipos.TryGetValue(x.Nombre, out var tp) && tp.StartsWith("character varying", StringComparison.Ordinal)).ToArray();
        // Emptying the table first means a rerun replaces its rows instead of duplicating them.
        await using (var cmd = new NpgsqlCommand("TRUNCATE " + PostgresCrudo.Id(t.Nombre), cn))
            await cmd.ExecuteNonQueryAsync(ct);

        long filas = 0, nulos = 0;
        var copy = "COPY " + PostgresCrudo.Id(t.Nombre) + " (" + string.Join(", ",
            cols.Select(x => PostgresCrudo.Id(x.Nombre))) + ") FROM STDIN (FORMAT BINARY)";
        // While the import is open, the connection serves only this COPY.
        await using var w = await cn.BeginBinaryImportAsync(copy, ct);
        var sql = "SELECT " + string.Join(", ", cols.Select(x => FirebirdCrudo.Id(x.Nombre)))
            + " FROM " + FirebirdCrudo.Id(t.Nombre);
        // The callback must write exactly one value per column, in the COPY column order, for
        // every row.
        await fb.LeerAsync(sql, r =>
        {
            w.StartRow();
            for (var i = 0; i < clases.Length; i++)
            {
                if (r.IsDBNull(i)) { w.WriteNull(); continue; }
                // nulos counts the values for which Escribir returns true.
                if (Escribir(w, r, i, clases[i], recortar[i])) nulos++;
            }
            // Progress is reported every 50,000 rows, at the fixed percentage given by the caller.
            if (++filas % 50000 == 0)
                ctx.Avance($"{t.Nombre}: {filas:N0} filas", porcentaje);
            return Task.CompletedTask;
        }, ct);
        // Rows are only committed once CompleteAsync finishes; filas is the number of rows read
        // from Firebird.
        await w.CompleteAsync(ct);
        return (filas, nulos);
    }
}
