/*
 * Moves the structure of a Firebird database onto a PostgreSQL target that already holds the data:
 * NOT NULL columns, the model's deferred indexes and constraints, catalog indexes, local foreign
 * keys and checks, sequences and identity columns. CrearClavesAsync runs these as ordered phases
 * over one open connection. Every statement goes through Intentar, so a PostgreSQL error becomes a
 * warning on the result and does not stop the run. The first two phases resume through markers
 * stored in the context, and the later ones through names already present in the target. At the
 * end it counts indexes, foreign keys and sequences into the result.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;

namespace SabioAPI.Services.Playground.Fabrica;

public sealed partial class PlaygroundMigracion : IProcesoLargo
{
    /// <summary>
    /// Pasa de Firebird a PostgreSQL las claves, los índices y las secuencias.
    /// Al relanzarse retoma donde quedó y no repite lo ya hecho.
    /// </summary>
    private static async Task CrearClavesAsync(ContextoPaso ctx, Datos c, CancellationToken ct)
    {
        var catalogo = LeerCatalogo(ctx);
        var destino = new PostgresCrudo(c.Pg, c.Destino);
        var resultado = Resultado(ctx);
        await using var pg = await destino.AbrirAsync(ct);
        // Applies only to this session, and gives the index and constraint builds below more
        // memory.
        await Correr(pg, "SET maintenance_work_mem = '512MB'", ct);

        // Lo ya hecho para esta base destino: así relanzar no vuelve a intentar lo terminado.
        var hechos = new HashSet<string>(StringComparer.Ordinal);
        // Read once, before any phase runs, so objects created later in this same run are never
        // added to the set; Hecho therefore reflects only earlier runs, compared case-sensitively.
        await using (var leer = new NpgsqlCommand(
            "SELECT indexname FROM pg_indexes WHERE schemaname = 'public' "
            + "UNION SELECT conname FROM pg_constraint UNION SELECT sequencename FROM pg_sequences "
            + "WHERE schemaname = 'public'", pg))
        await using (var r = await leer.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct)) hechos.Add(r.GetString(0));
        }
        bool Hecho(string nombre) => hechos.Contains(nombre);
        var propio = LeerPropio(ctx);

        // Lo que el modelo define que existe: las tablas y sus restricciones.
        var tablasModelo = SabioDbContext.Esquema.ModeloEnCodigo.Tablas();
        // Every index and constraint name the model declares, with nulls dropped and compared
        // case-insensitively; it decides which Firebird indexes are built and which checks are
        // left to the model.
        var nombresModelo = tablasModelo
            .SelectMany(t => new[] { t.NombreClavePrimaria }
                .Concat(t.ClavesUnicas.SelectMany(u => new[] { u.Nombre, u.Indice }))
                .Concat(t.ClavesForaneas.SelectMany(f => new[] { f.Nombre, f.Indice }))
                .Concat(t.Indices.Select(i => i.Nombre))
                .Concat(t.Chequeos.Select(x => x.Nombre)))
            .Where(x => x != null)
            .Select(x => x!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Tables that exist in the target: the model's plus the local ones, so NOT NULL is never
        // attempted on a Firebird table absent there.
        var enPg = tablasModelo.Select(t => t.Nombre).Concat(propio.Tablas).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // ---- Las columnas marcadas NOT NULL en Firebird --------------------
        // Primero, en su propia pasada. Se dejan fuera las calculadas: en PostgreSQL las crea
        // el propio modelo marcadas así, y quedarían dos NOT NULL en la misma columna.
        if (ctx.Dato("claves:nonulos") == null)
        {
            foreach (var t in catalogo.Tablas.Where(t => enPg.Contains(t.Nombre)))
            {
                var columnas = t.Columnas.Where(x => x.NoNula && !x.Calculada).ToList();
                if (columnas.Count == 0) continue;
                ctx.Avance($"NOT NULL de {t.Nombre}", 5);
                // All of the table's columns go in one statement; if any column holds nulls the
                // whole statement fails, and the loop below retries them one by one so only the
                // offending columns are reported.
                var de = $"ALTER TABLE {PostgresCrudo.Id(t.Nombre)} "
                         + string.Join(", ", columnas.Select(x => $"ALTER COLUMN {PostgresCrudo.Id(x.Nombre)} SET NOT NULL"));
                var fallo = await Intentar(pg, de, ct);
                if (fallo == null) continue;   // el caso normal: las filas ya pasaron la comparación
                foreach (var x in columnas)
                {
                    var uno = await Intentar(pg, $"ALTER TABLE {PostgresCrudo.Id(t.Nombre)} "
                                                 + $"ALTER COLUMN {PostgresCrudo.Id(x.Nombre)} SET NOT NULL", ct);
                    if (uno != null)
                        Avisar(resultado, $"{t.Nombre}.{x.Nombre}: NOT NULL en Firebird pero con nulos en los datos ({uno}).");
                }
            }
            // Set even when some columns failed, so a rerun skips this phase entirely.
            ctx.Anotar("claves:nonulos", "1");
        }

        // ---- Diferido: índices y restricciones en bloque --------------------
        if (ctx.Dato("claves:diferido") == null)
        {
            var diferido = propio.Diferido.Indices.Concat(propio.Diferido.Restricciones).ToList();
            for (var n = 0; n < diferido.Count; n++)
            {
                // Progress spans 10 to 50 and is reported every 20 statements; with 100
                // statements, n = 40 gives 10 + 40*40/100 = 26.
                if (n % 20 == 0) ctx.Avance(
                    $"claves e índices del modelo ({n} de {diferido.Count})", 10 + n * 40 / Math.Max(diferido.Count, 1));
                // These statements are not checked against Hecho, so if the phase is interrupted
                // it runs again from its first statement.
                var fallo = await Intentar(pg, diferido[n], ct);
                if (fallo != null)
                    Avisar(resultado, $"{Regex.Match(diferido[n], @"(INDEX|CONSTRAINT)\s+(\S+)").Groups[2].Value}: {fallo}");
            }
            ctx.Anotar("claves:diferido", "1");
        }

        // ---- Los índices llenos, casi todos no únicos -----------------------
        var foraneas = catalogo.ClavesForaneas
            .Select(f => (f.Referida, string.Join(",", f.ColumnasReferidas))).ToHashSet();
        // Only indexes named in the model, with primary keys first, then unique ones, then the
        // rest; OrderBy keeps the catalog order within each group.
        var indices = catalogo.Indices.Where(i => nombresModelo.Contains(i.Nombre))
            .OrderBy(i => i.Constraint == "PRIMARY KEY" ? 0 : i.Unico ? 1 : 2).ToList();
        var creados = 0;
        foreach (var i in indices)
        {
            // Counted before the skip check, so progress includes indexes that already exist; it
            // spans 10 to 60.
            creados++;
            // A primary key is looked up by its constraint name, which is what pg_constraint
            // holds.
            var nombre = i.Constraint == "PRIMARY KEY" ? i.NombreConstraint : i.Nombre;
            if (Hecho(nombre)) continue;
            if (creados % 20 == 0) ctx.Avance($"índices ({creados} de {indices.Count})", 10 + creados * 50 / Math.Max(indices.Count, 1));
            var sentencia = SentenciaIndice(i, foraneas.Contains((i.Tabla, string.Join(",", i.Columnas))));
            // A null statement means there is nothing to run, and it counts as success.
            var fallo = sentencia == null ? null : await Intentar(pg, sentencia, ct);
            if (fallo != null) Avisar(resultado, $"Índice {i.Nombre} de {i.Tabla}: {fallo}");
        }
        foreach (var i in catalogo.Indices.Where(x => !nombresModelo.Contains(x.Nombre)))
            Avisar(resultado, $"Índice {i.Nombre} de {i.Tabla}: está inactivo en Firebird y no se crea.");

        // ---- Las claves foráneas de la cuenta local, una a una --------------
        var propias = catalogo.ClavesForaneas.Where(f => !hechos.Contains(f.Nombre)).ToList();
        for (var n = 0; n < propias.Count; n++)
        {
            var f = propias[n];
            if ((n + 1) % 20 == 0) ctx.Avance($"claves foráneas propias ({n + 1} de {propias.Count})", 60 + (n + 1) * 25 / Math.Max(propias.Count, 1));
            if (Hecho(f.Nombre)) continue;
            var fallo = await Intentar(pg, SentenciaClaveForanea(f), ct);
            if (fallo != null) Avisar(resultado, $"Clave foránea {f.Nombre} de {f.Tabla}: {fallo}");
        }

        // ---- Las verificaciones de la cuenta local ---------------------------
        foreach (var x in catalogo.Chequeos.Where(x => !nombresModelo.Contains(x.Nombre)))
        {
            // Checks whose name the model declares are skipped, and only the rest are created
            // here.
            var fallo = await Intentar(pg, SentenciaChequeo(x), ct);
            if (fallo != null) Avisar(resultado, $"CHECK {x.Nombre} de {x.Tabla}: {fallo}");
        }

        // ---- Los generadores ------------------------------------------------
        ctx.Avance($"{catalogo.Generadores.Count} secuencias", 90);
        foreach (var g in catalogo.Generadores)
        {
            // An existing sequence is set to the Firebird value with is_called true, so with Valor
            // 500 the next nextval returns 501; a missing one is created by SentenciaSecuencia.
            // The invariant culture keeps the number free of group separators.
            var sql = Hecho(g.Nombre)
                ? string.Create(CultureInfo.InvariantCulture, $"SELECT setval({PostgresCrudo.Literal(PostgresCrudo.Id(g.Nombre))}, {g.Valor}, true)")
                : SentenciaSecuencia(g);
            var fallo = await Intentar(pg, sql, ct);
            if (fallo != null) Avisar(resultado, $"Secuencia {g.Nombre}: {fallo}");
        }
        // Runs through a separate PostgresCrudo call, not the open connection, and lists every
        // identity column in the public schema.
        var identidad = await new PostgresCrudo(c.Pg, c.Destino).FilasAsync(
            "SELECT c.oid::regclass::text, a.attname FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid "
            + "WHERE c.relnamespace = 'public'::regnamespace AND a.attidentity <> ''", ct);
        foreach (var id in identidad)
        {
            // With is_called false, the next value is exactly MAX + 1: MAX 41 gives 42, and an
            // empty table gives COALESCE(NULL, 0) + 1 = 1. id[0] is regclass text, already quoted
            // as PostgreSQL needs, so it goes straight into FROM.
            var fallo = await Intentar(pg,
                $"SELECT setval(pg_get_serial_sequence({PostgresCrudo.Literal(id[0])}, {PostgresCrudo.Literal(id[1])}), "
                + $"(SELECT COALESCE(MAX({PostgresCrudo.Id(id[1])}), 0) + 1 FROM {id[0]}), false)", ct);
            if (fallo != null) Avisar(resultado, $"Identidad de {id[0]}.{id[1]}: {fallo}");
        }
        resultado.Indices = (int)await Numero(pg, "SELECT count(*) FROM pg_indexes WHERE schemaname = 'public'", ct);
        // Unlike the other two counts, this one has no schema filter.
        resultado.ClavesForaneas = (int)await Numero(pg, "SELECT count(*) FROM pg_constraint WHERE contype = 'f'", ct);
        resultado.Secuencias = (int)await Numero(pg, "SELECT count(*) FROM pg_sequences WHERE schemaname = 'public'", ct);
        ctx.Avance($"{resultado.Indices} índices, {resultado.ClavesForaneas} claves foráneas, {resultado.Secuencias} secuencias", 100);
    }

    private static async Task Correr(NpgsqlConnection pg, string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, pg);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /* Corre la sentencia; devuelve el error de Postgres, o null si entró. */
    private static async Task<string?> Intentar(NpgsqlConnection pg, string sql, CancellationToken ct)
    {
        // Only PostgresException is caught; connection failures and cancellation still propagate
        // and end the step. MessageText carries the message without severity or code.
        try { await Correr(pg, sql, ct); return null; }
        catch (PostgresException ex) { return ex.MessageText; }
    }

    private static async Task<long> Numero(NpgsqlConnection pg, string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, pg);
        // count(*) returns bigint; a null scalar would convert to 0.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
    }
}
