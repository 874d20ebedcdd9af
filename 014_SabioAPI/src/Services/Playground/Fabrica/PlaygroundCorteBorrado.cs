using System.Globalization;
using System.Text.Json;

namespace SabioAPI.Services.Playground.Fabrica;

internal static class PlaygroundCorteBorrado
{
    // Cabeceras: se borran al final, después de sus renglones y de las
    // tablas que se suman aparte.
    internal static readonly string[] Cabeceras =
        ["MOVNOCONTABLES", "MOV_ARTICULOS", "ASIENTOS"];

    // Lo que el asistente conoce de memoria. El resto —los módulos y sus
    // detalles— se deriva solo de las claves de la base.
    internal static readonly IReadOnlyList<(string Tabla, string Cuando)> Reglas =
    [
        // Cada regla dice qué filas se conservan; lo demás se borra. Lo que
        // el asistente no conoce y no alcanza por las claves se suma aparte,
        // con las columnas de fecha que se indiquen.
        ("MOVSERIALESCONTABLES", Asiento("x.ASIENT")),
        ("MOVBANCOS", Asiento("x.ASIENT")),
        ("MOVVENTAS", Asiento("x.ASIENT")),
        ("MOVCUPONES", Asiento("x.ASIENT")),
        ("MOVCHEQUES3", Asiento("x.ASIENT")),
        ("MOVCHEQUESPRO", Asiento("x.ASIENT")),
        ("DETMOVCONTABLES", Asiento("x.ASIENT")),
        ("DETRETENCIONES", Asiento("x.ASIENT")),
        ("MOVCONTABLES", Asiento("x.ASIENT")),
        ("CAEA_X_MOVCONTABLES", Asiento("x.ASIENT")),
        ("DTOS_X_CONT", Asiento("x.ASIENT")),
        ("NEGO_CONTABLES", Asiento("x.ASIENT")),
        // columna ASIBAN, no ASIENT
        ("ASIXMOVBAN", Asiento("x.ASIBAN")),
        ("MOVPROYECTOSCONTABLES", Asiento("x.ASIENT")),
        ("PICKING_CONTA", Asiento("x.ASIENT")),
        ("IMG_MOVCONTA", Asiento("x.CONTA")),
        ("ASIXCANCELATORIOS", Asiento("x.NUMASI")),
        ("DETASIENTOS", Asiento("x.NUMERO")),
        ("ASIXCAJA", Asiento("x.ASIENT")),
        ("DETIMPUESTOS", Asiento("x.ASIENTO")),
        // por el lado del origen y del destino
        ("DETCANCELATORIOS", $"{Asiento("x.ORIGEN")} AND {Asiento("x.DESTIN")}"),
        ("DETAPLICACIONES", $"{Asiento("x.ORIGEN")} AND {Asiento("x.DESTIN")}"),
        ("CANCELATORIOS",
            "x.NUMINT IN (SELECT dc.NUMINT FROM DETCANCELATORIOS dc JOIN ASIENTOS a"
            + " ON dc.ORIGEN = a.NUMERO AND a.FECHA {c} '{f}')"
            + " AND x.NUMINT IN (SELECT dc.NUMINT FROM DETCANCELATORIOS dc JOIN ASIENTOS a"
            + " ON dc.DESTIN = a.NUMERO AND a.FECHA {c} '{f}')"),
        ("MOVSERIALESNOCON", RenglonNoContable("x.NOCONT")),
        ("NEGO_NOCON", RenglonNoContable("x.NOCONT")),
        ("DTOS_X_NOCON", RenglonNoContable("x.NOCONT")),
        ("DETCOMPXNOCONART", RenglonNoContable("x.NUMERO")),
        ("DETBULTOS", RenglonNoContable("x.NUMDET")),
        ("DETCONXNOCONXART", $"{RenglonNoContable("x.NUMINT")} AND {Asiento("x.ASIENT")}"),
        ("MOVTRANSPORTE", NoContable("x.NUMMOV")),
        ("MOVOBRAS", NoContable("x.NUMMOV")),
        ("NOCONXCON", $"{NoContable("x.NUMNCO")} AND {Asiento("x.NUMCON")}"),
        ("MOVNOCON_DOMICILIOS", NoContable("x.NOCON")),
        ("MOVPROYECTOSNOCONTABLES", NoContable("x.NOCONT")),
        ("PICKING_NOCON", NoContable("x.NOCONT")),
        ("IMG_MOVNOCONTA", NoContable("x.NCONTA")),
        ("DETMOVNOCONART", NoContable("x.NUMERO")),
        // la columna COMLIQ es el asiento de comisiones, una fecha más que
        // tiene que estar dentro
        ("DET_LIQUIDACIONES", $"{Asiento("x.ASIENT")} AND x.DETREM IN"
            + " (SELECT d.NUMINT FROM DETMOVNOCONART d JOIN MOVNOCONTABLES m"
            + " ON m.NUMINT = d.NUMERO AND m.FECHA {c} '{f}')"),
        ("DET_LIQUIDACIONES_X_MONTO", $"{Asiento("x.ASIENT")} AND x.DETREM IN"
            + " (SELECT d.NUMINT FROM DETMOVNOCONART d JOIN MOVNOCONTABLES m"
            + " ON m.NUMINT = d.NUMERO AND m.FECHA {c} '{f}') AND " + Asiento("x.COMLIQ")),
        // se mira la cabecera de artículos, no la contable
        ("MOVSERIALESART", "x.MOVART IN (SELECT d.NUMERO FROM DET_MOV_ARTICULOS d"
            + " JOIN MOV_ARTICULOS m ON m.NROINT = d.NROINT AND m.FECHA {c} '{f}')"),
        ("DET_MOV_ARTICULOS", "x.NROINT IN (SELECT m.NROINT FROM MOV_ARTICULOS m"
            + " WHERE m.NROINT = x.NROINT AND m.FECHA {c} '{f}')"),
        ("CUPONES", "x.NUMINT IN (SELECT m.NUMINT FROM MOVCUPONES m"
            + " JOIN ASIENTOS a ON m.ASIENT = a.NUMERO WHERE m.NUMINT = x.NUMINT"
            + " AND a.FECHA {c} '{f}')"),
        ("CHEQUES3", "x.NUMINT IN (SELECT m.NUMINT FROM MOVCHEQUES3 m"
            + " JOIN ASIENTOS a ON m.ASIENT = a.NUMERO WHERE m.NUMINT = x.NUMINT"
            + " AND a.FECHA {c} '{f}')"),
        ("CHEQUESPRO", "x.NUMERO IN (SELECT m.NUMERO FROM MOVCHEQUESPRO m"
            + " JOIN ASIENTOS a ON m.ASIENT = a.NUMERO WHERE m.CHEQUE = x.CHEQUE"
            + " AND m.NUMERO = x.NUMERO AND a.FECHA {c} '{f}')"),
        ("MOVCAJAS", "x.NROMOV IN (SELECT axc.NROMOV FROM ASIXCAJA axc"
            + " JOIN ASIENTOS a ON axc.ASIENT = a.NUMERO WHERE axc.NROMOV = x.NROMOV"
            + " AND a.FECHA {c} '{f}')"),
        ("DETRETMOV", "x.NUMRET IN (SELECT d.NUMINT FROM DETRETENCIONES d"
            + " JOIN ASIENTOS a ON d.ASIENT = a.NUMERO WHERE d.NUMINT = x.NUMRET"
            + " AND a.FECHA {c} '{f}')"),
        ("LOGS", "x.FECHA {c} '{f}'"),
        ("COTIZACIONES", "x.FECHA {c} '{f}'"),
        ("VISITAS_MOV", "x.FECHA {c} '{f}'"),
        ("MOVNOCONTABLES", "x.FECHA {c} '{f}'"),
        ("MOV_ARTICULOS", "x.FECHA {c} '{f}'"),
        ("ASIENTOS", "x.FECHA {c} '{f}'")
    ];

    // Padrones: tablas maestras. No se expanden al buscar las claves
    // afectadas y sus filas huérfanas no se borran.
    private static readonly HashSet<string> Padrones = new(StringComparer.OrdinalIgnoreCase)
    {
        "CUENTAS", "ARTICULOS", "USUARIOS", "COMPROBANTES", "PARAMETROS",
        "TALONARIOS", "VENDEDORES", "DEPOSITOS", "EMPRESAS", "LISTAPRECIOS",
        "BANCOS", "CUEBANCOS", "CAJAS", "PLANCUENTAS", "TIPOCUENTA", "USECASE",
        "ARBOL", "COMPROXTAL"
    };

    /// <summary>
    /// The doubled braces leave literal {c} and {f} in the text, so the comparator and the date are
    /// filled in later with Replace.
    /// </summary>
    private static string Asiento(string columna) =>
        $"{columna} IN (SELECT a.NUMERO FROM ASIENTOS a WHERE a.NUMERO = {columna} AND a.FECHA {{c}} '{{f}}')";

    private static string NoContable(string columna) =>
        $"{columna} IN (SELECT m.NUMINT FROM MOVNOCONTABLES m WHERE m.NUMINT = {columna} AND m.FECHA {{c}} '{{f}}')";

    // Los renglones no contables cuelgan de una cabecera por un número propio
    // (DETMOVNOCONART.NUMERO = MOVNOCONTABLES.NUMINT) y toman la fecha de ahí.
    private static string RenglonNoContable(string columna) =>
        $"{columna} IN (SELECT d.NUMINT FROM DETMOVNOCONART d JOIN MOVNOCONTABLES m"
        + $" ON d.NUMERO = m.NUMINT WHERE d.NUMINT = {columna} AND m.FECHA {{c}} '{{f}}')";

    // La fecha va en formato ISO, sin depender de la cultura.
    internal static string Fecha(DateTime fecha) =>
        fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    internal static async Task<List<string>> BorrarAsync(
        FirebirdCrudo db, bool historica, DateTime corte,
        IReadOnlyDictionary<string, string> extras, ContextoPaso ctx,
        Func<Task>? despuesDeBorrar, CancellationToken ct)
    {
        // The prefix keeps the progress marks of the historical cut ("h") apart from those of the
        // later-period cut ("p"), so both can be recorded in the same cycle context without
        // colliding.
        var p = historica ? "h" : "p";
        var avisos = new List<string>();

        var tablas = new HashSet<string>(
            await db.ColumnaAsync("SELECT TRIM(RDB$RELATION_NAME) FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 AND RDB$VIEW_BLR IS NULL", ct),
            StringComparer.OrdinalIgnoreCase);

        // Las claves se calculan una sola vez y quedan anotadas en el
        // contexto del ciclo.
        var claves = ctx.Dato($"{p}:claves") is string cj
            ? JsonSerializer.Deserialize<List<Clave>>(cj) ?? []
            : Afectadas(await LeerClavesAsync(db, ct),
                Reglas.Select(r => r.Tabla).Concat(extras.Keys));
        // The list of keys is saved before any key is dropped. On a resume the constraints may
        // already be gone from the catalog, and rereading them would give a shorter list, so
        // neither the indexes nor the keys would be rebuilt.
        if (ctx.Dato($"{p}:claves") is null)
            ctx.Anotar($"{p}:claves", JsonSerializer.Serialize(claves));

        // Se sueltan primero todas las claves que cruzan el borrado. Se
        // recrean al final, cuando ya no hay huérfanos.
        if (ctx.Dato($"{p}:claves_sueltas") is null)
        {
            var n = 0;
            foreach (var k in claves)
            {
                // Dropping keys takes 0 to 10 percent. Math.Max avoids dividing by zero when no
                // key is affected.
                ctx.Avance($"soltando claves ({++n} de {claves.Count})", n * 10 / Math.Max(claves.Count, 1));
                await db.IntentarAsync($"ALTER TABLE {FirebirdCrudo.Id(k.Hija)} DROP CONSTRAINT {FirebirdCrudo.Id(k.Nombre)}", ct);
            }
            ctx.Anotar($"{p}:claves_sueltas", "1");
        }

        // Mientras las claves están sueltas, cada borrado hace un barrido de
        // tabla por fila borrada; con un índice temporal sobre las columnas
        // de cada clave ya no hace falta recorrer nada.
        if (ctx.Dato($"{p}:indices") is null)
        {
            // Se indexan todas las columnas de la clave, salvo donde otro
            // índice ya empieza por la primera.
            var cubiertas = await PrimerasColumnasIndexadasAsync(db, ct);
            var creados = new List<int>();
            for (var i = 0; i < claves.Count; i++)
            {
                var k = claves[i];
                // Add returns false when an index already starts with that column, and it also
                // marks the column as covered. A second key on the same first column therefore
                // gets no second index. Tables that do not exist are skipped.
                if (!tablas.Contains(k.Hija) || !cubiertas.Add($"{k.Hija}.{k.Columnas[0]}"))
                    continue;
                ctx.Avance($"indexando {k.Hija} mientras las claves están sueltas", 10);
                var creado = await db.IntentarAsync(
                    $"CREATE INDEX {IndiceTemporal(i)} ON {FirebirdCrudo.Id(k.Hija)} "
                    + $"({string.Join(", ", k.Columnas.Select(FirebirdCrudo.Id))})", ct);
                // A null result means the index was created. "already exists" is also recorded,
                // because on a resume the index may come from an earlier attempt and still has to
                // be dropped. Index names depend only on the key's position, so this relies on the
                // saved key list keeping its order.
                if (creado is null || creado.Contains("already exists", StringComparison.OrdinalIgnoreCase))
                    creados.Add(i);
            }
            ctx.Anotar($"{p}:indices", string.Join(",", creados));
        }

        // Los triggers activos se apagan durante el borrado y se vuelven a
        // prender al final.
        var triggers = ctx.Dato($"{p}:triggers") is string tj
            ? JsonSerializer.Deserialize<List<string>>(tj) ?? []
            : await db.ColumnaAsync(
                "SELECT TRIM(RDB$TRIGGER_NAME) FROM RDB$TRIGGERS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 AND COALESCE(RDB$TRIGGER_INACTIVE, 0) = 0 AND RDB$RELATION_NAME IS NOT NULL", ct);
        // The active triggers are saved before they are switched off. Once they are inactive,
        // rerunning the query would return none, and they would never be switched back on.
        if (ctx.Dato($"{p}:triggers") is null)
            ctx.Anotar($"{p}:triggers", JsonSerializer.Serialize(triggers));

        // Cada paso queda anotado en el contexto del ciclo para poder
        // retomarlo después de un corte.
        if (ctx.Dato($"{p}:triggers_apagados") is null)
        {
            foreach (var t in triggers)
                await db.IntentarAsync($"ALTER TRIGGER {FirebirdCrudo.Id(t)} INACTIVE", ct);
            ctx.Anotar($"{p}:triggers_apagados", "1");
        }

        // The historical cut keeps rows up to the cut-off date inclusive. The later period keeps
        // rows strictly after it. Everything else is deleted.
        var comparador = historica ? "<=" : ">";
        var fecha = Fecha(corte);

        // The order is required: first the detail rules, then the caller's extra tables, and the
        // headers last, so rows are never left pointing at a header that has already been deleted.
        // Rules for tables absent from this database are dropped.
        var reglas = Reglas
            .Where(r => !Cabeceras.Contains(r.Tabla))
            .Concat(extras.Select(e => (Tabla: e.Key.Trim().ToUpperInvariant(),
                Cuando: $"x.{FirebirdCrudo.Id(e.Value.Trim().ToUpperInvariant())} {{c}} '{{f}}'")))
            .Concat(Reglas.Where(r => Cabeceras.Contains(r.Tabla)))
            .Where(r => tablas.Contains(r.Tabla)).ToList();

        for (var n = 0; n < reglas.Count; n++)
        {
            var (tabla, cuando) = reglas[n];

            // Tables already marked, whether with a count or "no aplica", are skipped on a resume.
            if (ctx.Dato($"{p}:borrada:{tabla}") is not null) continue;
            // Deletion covers 10 to 80 percent of the progress. For example, with 20 rules the
            // sixth step shows 10 + 5 * 70 / 20 = 27.
            ctx.Avance($"borrando {tabla} ({n + 1} de {reglas.Count})", 10 + n * 70 / reglas.Count);
            var condicion = cuando.Replace("{c}", comparador).Replace("{f}", fecha);
            try
            {
                // Se borra todo lo que no cumple la condición, también las
                // filas donde la condición resuelve a NULL.
                var filas = await db.EjecutarAsync(
                    $"DELETE FROM {FirebirdCrudo.Id(tabla)} x WHERE ({condicion}) IS NOT TRUE", ct);
                ctx.Anotar($"{p}:borrada:{tabla}", filas.ToString(CultureInfo.InvariantCulture));
                if (filas > 0)
                    ctx.Bitacora($"{tabla}: {filas:N0} filas borradas.");
            }
            catch (FirebirdSql.Data.FirebirdClient.FbException e)
            {
                // Una regla que no coincide con la tabla de esta base queda
                // como aviso, con la primera línea del error.
                avisos.Add(
                    $"La regla de {tabla} no aplica en esta base: "
                    + e.Message.Split('\n')[0].Trim());
                // The rule is marked as done so that a resume does not retry it and repeat the
                // warning.
                ctx.Anotar($"{p}:borrada:{tabla}", "no aplica");
            }
        }

        // Un paso opcional del llamador, después de borrar y antes de
        // resolver los huérfanos.
        if (despuesDeBorrar is not null && ctx.Dato($"{p}:despues") is null)
        {
            await despuesDeBorrar();
            ctx.Anotar($"{p}:despues", "1");
        }

        // Se resuelven las filas que quedaron apuntando a una cabecera
        // borrada, para que las claves se puedan recrear.
        if (ctx.Dato($"{p}:huerfanos") is null)
        {
            var nulables = await ColumnasNulablesAsync(db, ct);
            // La poda puede abrir un nuevo abandono: sacar una venta deja al
            // cupón que la cobraba sin su cabecera. Se barre hasta que una
            // vuelta completa no encuentre nada nuevo, con un tope de vueltas.
            for (var vuelta = 1; vuelta <= PodasMaximas; vuelta++)
            {
                var cambio = false;
                // Only keys whose child and parent tables both exist here are checked.
                foreach (var k in claves.Where(k => tablas.Contains(k.Hija) && tablas.Contains(k.Padre)))
                {
                    ct.ThrowIfCancellationRequested();
                    // A row counts as an orphan only if every key column is non-null and no parent
                    // row matches. For a composite key, a single NULL column is enough to exempt
                    // the row.
                    var hayHuerfanas = Huerfana(k);
                    var total = await db.NumeroAsync(
                        $"SELECT COUNT(*) FROM {FirebirdCrudo.Id(k.Hija)} c WHERE {hayHuerfanas}", ct);
                    if (total == 0) continue;
                    // Each pass moves the progress up by 2 from 80. Six passes reach 92.
                    ctx.Avance($"resolviendo {total:N0} filas de {k.Hija} sin su {k.Padre}", 80 + vuelta * 2);
                    string quedaron;
                    // A self-reference needs the same number of columns on both sides so the pairs
                    // from Zip line up. Each orphan row is then pointed at itself, which always
                    // satisfies the key.
                    if (string.Equals(k.Hija, k.Padre, StringComparison.OrdinalIgnoreCase)
                        && k.Columnas.Count == k.ColumnasPadre.Count)
                    {
                        // Autoreferencia: se apuntan a sí mismas, que existe
                        // por la propia clave
                        var iguales = string.Join(", ",
                            k.Columnas.Zip(k.ColumnasPadre).Select(t => $"{FirebirdCrudo.Id(t.First)} = c.{FirebirdCrudo.Id(t.Second)}"));
                        await db.EjecutarAsync(
                            $"UPDATE {FirebirdCrudo.Id(k.Hija)} c SET {iguales} WHERE {hayHuerfanas}", ct);
                        quedaron = "se apuntaron a sí mismas";
                    }
                    else if (Padrones.Contains(k.Hija))
                    {
                        // Maestros: la fila se conserva y la clave queda en
                        // NULL si las columnas lo admiten.
                        if (k.Columnas.All(c => nulables.Contains($"{k.Hija}.{c}")))
                        {
                            var libre = string.Join(", ",
                                k.Columnas.Select(c => $"{FirebirdCrudo.Id(c)} = NULL"));
                            await db.EjecutarAsync(
                                $"UPDATE {FirebirdCrudo.Id(k.Hija)} c SET {libre} WHERE {hayHuerfanas}", ct);
                            quedaron = "quedaron en NULL";
                        }
                        else
                        {
                            // Columna NOT NULL: la fila queda, la clave no se
                            // podrá recrear y el aviso lo dice.
                            avisos.Add($"{k.Hija}: {total:N0} filas apuntan a {k.Padre}"
                                + $" borrados y la columna no admite NULL; la clave {k.Nombre} no se recrea.");
                            // This branch does not set cambio. Rows that cannot be resolved
                            // therefore do not force further passes.
                            continue;
                        }
                    }
                    else
                    {
                        await db.EjecutarAsync(
                            $"DELETE FROM {FirebirdCrudo.Id(k.Hija)} c WHERE {hayHuerfanas}", ct);
                        quedaron = "se borraron";
                    }
                    cambio = true;
                    ctx.Bitacora($"{k.Hija}: {total:N0} filas sin su {k.Padre} {quedaron}.");
                    // The warning is given only when rows were deleted from a table that no
                    // general rule covers.
                    if (!Reglas.Any(r => string.Equals(r.Tabla, k.Hija, StringComparison.OrdinalIgnoreCase))
                        && quedaron == "se borraron")
                        avisos.Add($"{k.Hija} no está en la regla general: {total:N0} filas se fueron con sus comprobantes ({k.Padre}).");
                }
                // The loop stops on the first pass that changes nothing, and after at most
                // PodasMaximas passes in any case.
                if (!cambio) break;
            }
            ctx.Anotar($"{p}:huerfanos", "1");
        }

        // Con los huérfanos resueltos, los índices temporales se van.
        if (ctx.Dato($"{p}:indices_sacados") is null)
        {
            // The saved positions name exactly the indexes created or found earlier, so no other
            // index is ever dropped.
            var posiciones = (ctx.Dato($"{p}:indices") ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries);
            for (var n = 0; n < posiciones.Length; n++)
                await db.IntentarAsync($"DROP INDEX {IndiceTemporal(int.Parse(posiciones[n], CultureInfo.InvariantCulture))}", ct);
            ctx.Anotar($"{p}:indices_sacados", "1");
        }

        var hechas = 0;
        foreach (var k in claves)
        {
            hechas++;
            if (ctx.Dato($"{p}:clave:{k.Nombre}") is not null) continue;
            // Recreating keys takes 92 to 98 percent.
            ctx.Avance($"recreando claves ({hechas} de {claves.Count})", 92 + hechas * 6 / Math.Max(claves.Count, 1));
            // RESTRICT is the default, so it is left out of the statement.
            var alActualizar = k.AlActualizar is "" or "RESTRICT" ? "" : $" ON UPDATE {k.AlActualizar}";
            var alBorrar = k.AlBorrar is "" or "RESTRICT" ? "" : $" ON DELETE {k.AlBorrar}";
            var creada = await db.IntentarAsync(
                $"ALTER TABLE {FirebirdCrudo.Id(k.Hija)} ADD CONSTRAINT {FirebirdCrudo.Id(k.Nombre)} "
                + $"FOREIGN KEY ({string.Join(", ", k.Columnas.Select(FirebirdCrudo.Id))}) "
                + $"REFERENCES {FirebirdCrudo.Id(k.Padre)} "
                + $"({string.Join(", ", k.ColumnasPadre.Select(FirebirdCrudo.Id))})"
                + $"{alActualizar}{alBorrar}", ct);
            // "already exists" means the key was recreated in an earlier attempt and produces no
            // warning. Any other error stops only this key.
            if (creada is not null && !creada.Contains("already exists", StringComparison.OrdinalIgnoreCase))
                avisos.Add($"No se pudo recrear la clave {k.Nombre} ({k.Hija} → {k.Padre}): {creada}");
            ctx.Anotar($"{p}:clave:{k.Nombre}", creada is null ? "1" : "error");
        }

        // Triggers are switched back on only after the keys, and only those that were active at
        // the start.
        if (ctx.Dato($"{p}:triggers_prendidos") is null)
        {
            foreach (var t in triggers)
                await db.IntentarAsync($"ALTER TRIGGER {FirebirdCrudo.Id(t)} ACTIVE", ct);
            ctx.Anotar($"{p}:triggers_prendidos", "1");
        }

        ctx.Avance("listo", 100);
        return avisos;
    }

    // El nombre del índice temporal depende solo de la posición de la clave.
    private static string IndiceTemporal(int posicion) => $"PGC_CORTE_{posicion}";

    // Tope de vueltas de la poda de huérfanos.
    private const int PodasMaximas = 6;

    // Las primeras columnas de todo índice activo (incluidos los de las FK),
    // para no indexar encima de otro.
    private static async Task<HashSet<string>> PrimerasColumnasIndexadasAsync(
        FirebirdCrudo db, CancellationToken ct)
    {
        var cubiertas = await db.ColumnaAsync(
            "SELECT TRIM(i.RDB$RELATION_NAME) || '.' || TRIM(s.RDB$FIELD_NAME) "
            + "FROM RDB$INDICES i JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME = i.RDB$INDEX_NAME AND s.RDB$FIELD_POSITION = 0 "
            + "WHERE COALESCE(i.RDB$INDEX_INACTIVE, 0) = 0", ct);
        return new HashSet<string>(cubiertas, StringComparer.OrdinalIgnoreCase);
    }

    // Las claves que pierden filas cuando se borra: las que cuelgan de una
    // tabla con regla, más todas las que cuelgan de un detalle al que se le
    // borran. Se expande a las hijas de lo afectado hasta que no haya más;
    // los padrones nunca se expanden.
    private static List<Clave> Afectadas(List<Clave> todas, IEnumerable<string> conRegla)
    {
        var pierden = new HashSet<string>(conRegla, StringComparer.OrdinalIgnoreCase);
        // The set of tables that lose rows grows until a full pass adds none. Master tables enter
        // the set only when a rule names them, so their own children are not followed.
        bool creció;
        do
        {
            creció = false;
            foreach (var k in todas.Where(k => pierden.Contains(k.Padre) && !Padrones.Contains(k.Hija)))
                creció |= pierden.Add(k.Hija);
        }
        while (creció);
        // The result is every key whose parent loses rows. It includes keys whose child is a
        // master table, even though those children are not expanded further.
        return todas.Where(k => pierden.Contains(k.Padre)).ToList();
    }

    // La fila huérfana de una clave: tiene las columnas y no su cabecera.
    private static string Huerfana(Clave k) =>
        string.Join(" AND ", k.Columnas.Select(c => $"c.{FirebirdCrudo.Id(c)} IS NOT NULL"))
        + $" AND NOT EXISTS (SELECT 1 FROM {FirebirdCrudo.Id(k.Padre)} pa WHERE "
        + string.Join(" AND ", k.Columnas.Zip(k.ColumnasPadre)
            .Select(t => $"pa.{FirebirdCrudo.Id(t.Second)} = c.{FirebirdCrudo.Id(t.First)}")) + ")";

    internal sealed record Clave(string Nombre, string Hija, List<string> Columnas,
        string Padre, List<string> ColumnasPadre, string AlActualizar, string AlBorrar);

    // Las claves resueltas por columna: hija, columnas de la hija, padre y
    // columnas del padre, en el orden de la clave.
    private static async Task<List<Clave>> LeerClavesAsync(FirebirdCrudo db, CancellationToken ct)
    {
        var rcs = await db.FilasAsync(
            "SELECT TRIM(rc.RDB$CONSTRAINT_NAME), TRIM(rc.RDB$RELATION_NAME), "
            + "TRIM(rf.RDB$UPDATE_RULE), TRIM(rf.RDB$DELETE_RULE), TRIM(rp.RDB$RELATION_NAME), "
            + "TRIM(rc.RDB$INDEX_NAME), TRIM(rp.RDB$INDEX_NAME) "
            + "FROM RDB$RELATION_CONSTRAINTS rc "
            + "JOIN RDB$REF_CONSTRAINTS rf ON rf.RDB$CONSTRAINT_NAME = rc.RDB$CONSTRAINT_NAME "
            + "JOIN RDB$RELATION_CONSTRAINTS rp ON rp.RDB$CONSTRAINT_NAME = rf.RDB$CONST_NAME_UQ "
            + "WHERE rc.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY'", ct);

        // Segments are ordered by position so that the child's columns and the parent's columns
        // pair up in key order.
        var segmentosPorIndice = (await db.FilasAsync(
                "SELECT TRIM(RDB$INDEX_NAME), TRIM(RDB$FIELD_NAME) FROM RDB$INDEX_SEGMENTS "
                + "ORDER BY RDB$INDEX_NAME, RDB$FIELD_POSITION", ct))
            .GroupBy(s => s[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(s => s[1]).ToList(), StringComparer.OrdinalIgnoreCase);

        // Keys with an index that has no segments are left out.
        return rcs.Where(f => segmentosPorIndice.ContainsKey(f[5]) && segmentosPorIndice.ContainsKey(f[6]))
            .Select(f => new Clave(f[0], f[1], segmentosPorIndice[f[5]], f[4],
                segmentosPorIndice[f[6]], f[2].ToUpperInvariant(), f[3].ToUpperInvariant()))
            .ToList();
    }

    // Columnas que admiten NULL: las únicas que se dejan libres cuando la
    // fila apuntaba a un padre borrado.
    private static async Task<HashSet<string>> ColumnasNulablesAsync(FirebirdCrudo db, CancellationToken ct)
    {
        // A column is nullable only if neither the column nor its domain carries the NOT NULL
        // flag.
        var nulables = await db.ColumnaAsync(
            "SELECT TRIM(rf.RDB$RELATION_NAME) || '.' || TRIM(rf.RDB$FIELD_NAME) "
            + "FROM RDB$RELATION_FIELDS rf JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE "
            + "WHERE COALESCE(rf.RDB$NULL_FLAG, 0) = 0 AND COALESCE(f.RDB$NULL_FLAG, 0) = 0", ct);
        return new HashSet<string>(nulables, StringComparer.OrdinalIgnoreCase);
    }
}
