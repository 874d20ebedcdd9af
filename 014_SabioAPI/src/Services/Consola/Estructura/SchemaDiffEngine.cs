/*
 * Compares an origin schema model with a destination schema model and yields a lazy stream of
 * progress and difference events, where each difference carries a DDL script from DdlScriptBuilder
 * that brings the destination in line with the origin. Comparar runs the per-category comparers in
 * a fixed order, and each one emits a header, then one reading event per origin object with a
 * running count, then a difference when that object is missing or changed. Objects are matched by
 * name ignoring case, keys and indexes are compared as column-list text built by MakePk, MakeFk,
 * MakeUk and MakeIdx, and routine sources are compared after Norm. A change of primary key also
 * drops and recreates the foreign keys that point at the table. Recompilaciones is a separate
 * later step: from the chosen changes and the destination model, it lists the routines, views and
 * triggers to recompile because a column they use changes type.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using SabioAPI.Services.Consola.Estructura.Modelo;
using QuataTia.DTOs.Consola.Estructura;

namespace SabioAPI.Services.Consola.Estructura;

/// <summary>Compara la estructura de una base origen con la de una base destino y arma los scripts para igualar el destino</summary>
public static partial class SchemaDiffEngine
{
    /// <summary>
    /// Table name left out of the table and index comparisons; the check uses `!=`, so it is
    /// case-sensitive and a table named "temp" is still compared.
    /// </summary>
    private const string Temp = "TEMP";

    /// <summary>Compara el esquema origen con el destino y devuelve los eventos de progreso y las diferencias encontradas</summary>
    public static IEnumerable<EstructuraEventoDTO> Comparar(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        // Events come out in this fixed category order, so domain and table scripts come before
        // keys, indexes and routines; reordering these calls changes the order in which a consumer
        // receives the scripts. Nothing runs until the result is enumerated, and a cancelled token
        // surfaces as OperationCanceledException during enumeration.
        foreach (var e in CompararDominios(ori, des, ct)) yield return e;
        foreach (var e in CompararTablasColumnasPk(ori, des, ct)) yield return e;
        foreach (var e in CompararForeignKeys(ori, des, ct)) yield return e;
        foreach (var e in CompararUniqueKeys(ori, des, ct)) yield return e;
        foreach (var e in CompararIndices(ori, des, ct)) yield return e;
        foreach (var e in CompararGeneradores(ori, des, ct)) yield return e;
        foreach (var e in CompararFunciones(ori, des, ct)) yield return e;
        foreach (var e in CompararVistas(ori, des, ct)) yield return e;
        foreach (var e in CompararProcedimientos(ori, des, ct)) yield return e;
        foreach (var e in CompararExcepciones(ori, des, ct)) yield return e;
        foreach (var e in CompararTriggers(ori, des, ct)) yield return e;
    }

    /// <summary>
    /// A domain missing from the destination yields a create, and one whose stored definition
    /// differs yields a modify; domains that exist only in the destination are not reported.
    /// </summary>
    private static IEnumerable<EstructuraEventoDTO> CompararDominios(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        yield return Header(EstructuraCategoria.Dominio, "Analizando dominios...");
        // ToDictionary throws if two destination domains share a name ignoring case.
        Dictionary<string, DominioInfo> destino = des.Domains.ToDictionary(d => d.Name, StringComparer.OrdinalIgnoreCase);
        int total = ori.Domains.Count, i = 0;
        foreach (DominioInfo d in ori.Domains)
        {
            ct.ThrowIfCancellationRequested();
            // The pre-increment makes progress 1-based: with 3 domains the events carry Avance 1,
            // 2, 3 and Total 3.
            yield return Lectura(EstructuraCategoria.Dominio, d.Name, total, ++i);
            if (destino.TryGetValue(d.Name, out var t))
            {
                // Only type, precision, scale and size decide a change; a name that differs only
                // in letter case is not a change, because the lookup ignores case.
                if (d.DataType != t.DataType || d.Precision != t.Precision || d.Scale != t.Scale || d.Size != t.Size)
                {
                    yield return Diferencia(EstructuraCategoria.Dominio, d.Name, EstructuraAccion.Modificar, "Dominio con definición distinta", DdlScriptBuilder.ModificarDominio(d));
                }
            }
            else
            {
                yield return Diferencia(EstructuraCategoria.Dominio, d.Name, EstructuraAccion.Crear, "Dominio inexistente", DdlScriptBuilder.CrearDominio(d));
            }
        }
    }

    /// <summary>
    /// Handles three levels per origin table. A missing table is created with all its origin
    /// columns. In an existing table, each missing column is added and each changed column is
    /// modified. After that the primary key is checked, for new tables as well as existing ones.
    /// </summary>
    private static IEnumerable<EstructuraEventoDTO> CompararTablasColumnasPk(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        yield return Header(EstructuraCategoria.Tabla, "Analizando tablas y columnas...");
        var destTablas = new HashSet<string>(des.Tables.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
        // Destination columns are indexed table → column name → column, both ignoring case; the
        // inner ToDictionary throws if one table lists the same column twice.
        var destColumnas = des.Columns.GroupBy(c => c.Table, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        // Origin columns are kept sorted by Ordinal so a created table gets its columns in origin
        // order.
        var oriColumnasPorTabla = ori.Columns.GroupBy(c => c.Table, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(c => c.Ordinal).ToList(), StringComparer.OrdinalIgnoreCase);

        // The count is taken after the TEMP filter, so the progress total matches the tables
        // actually read.
        var tablas = ori.Tables.Where(t => t.Name != Temp).ToList();
        int total = tablas.Count, i = 0;
        foreach (TablaInfo t in tablas)
        {
            ct.ThrowIfCancellationRequested();
            yield return Lectura(EstructuraCategoria.Tabla, t.Name, total, ++i);
            // A table with no column rows in the origin gets an empty list, and its create script
            // is built from no columns.
            var columnasOri = oriColumnasPorTabla.TryGetValue(t.Name, out var cs) ? cs : [];
            if (destTablas.Contains(t.Name))
            {
                // destCols stays null when the destination table exists but has no column rows; in
                // that case every origin column below is reported as missing.
                destColumnas.TryGetValue(t.Name, out var destCols);
                foreach (ColumnaInfo oc in columnasOri)
                {
                    if (destCols != null && destCols.TryGetValue(oc.Name, out var dc))
                    {
                        // A changed column that belongs to a primary, unique or foreign key in the
                        // destination is not reported at all. Because Recompilaciones only reads
                        // column modifications, it also triggers no recompilation.
                        if (ColumnaDifiere(oc, dc) && !ColumnaEnConstraint(des, t.Name, oc.Name))
                        {
                            // The object is written as "TABLE.COLUMN"; Recompilaciones splits it
                            // on '.' and ignores any name that does not give exactly two parts.
                            yield return Diferencia(EstructuraCategoria.Columna, $"{t.Name}.{oc.Name}", EstructuraAccion.Modificar,
                                "Columna con tipo distinto", DdlScriptBuilder.ModificarColumna(oc));
                        }
                    }
                    else
                    {
                        yield return Diferencia(EstructuraCategoria.Columna, $"{t.Name}.{oc.Name}", EstructuraAccion.Crear,
                            "Columna inexistente", DdlScriptBuilder.AgregarColumna(oc));
                    }
                }
            }
            else
            {
                // The primary-key check below also runs for a table created here; the destination
                // has no key for it, so a key-creation item follows the table item.
                yield return Diferencia(EstructuraCategoria.Tabla, t.Name, EstructuraAccion.Crear,
                    "Tabla inexistente", DdlScriptBuilder.CrearTabla(t.Name, columnasOri));
            }

            // Clave primaria (PK)
            var (oriPk, oriPkNom) = MakePk(ori, t.Name);
            // Keys are compared as their ordered column text, ordinally: "(ID,LINEA)" and
            // "(LINEA,ID)" differ, and so do names that differ only in case. Key names are not
            // compared.
            if (!string.IsNullOrEmpty(oriPk))
            {
                // Only the destination key's columns matter here; its name is discarded.
                var (desPk, _) = MakePk(des, t.Name);
                // The script first sets NOT NULL on destination key columns that allow nulls, then
                // adds the key. For a table created in this run the destination has no columns, so
                // that prefix is empty.
                if (string.IsNullOrEmpty(desPk))
                {
                    // Si no tiene PK, pero debería tenerla
                    yield return Diferencia(EstructuraCategoria.PrimaryKey, t.Name, EstructuraAccion.Crear, "Clave primaria inexistente",
                        ScriptNotNullPk(des, t.Name, oriPk) + DdlScriptBuilder.CrearPrimaryKey(t.Name, oriPkNom, oriPk));
                }
                else if (oriPk != desPk)
                {
                    // Si tiene clave primaria pero es distinta
                    yield return Diferencia(EstructuraCategoria.PrimaryKey, t.Name, EstructuraAccion.Modificar, "Clave primaria distinta",
                        ScriptNotNullPk(des, t.Name, oriPk) + ScriptDropFksQueReferencian(des, t.Name) + DdlScriptBuilder.ModificarPrimaryKey(t.Name, oriPkNom, oriPk));

                    // El cambio de PK borra las foráneas que referencian a la tabla; las propias del destino que el origen no declara se vuelven a crear
                    foreach (FkInfo f in FksPropiasQueReferencian(ori, des, t.Name))
                    {
                        // The drop script in the item above removes every foreign key pointing at
                        // this table. Here the destination-only ones are recreated from their own
                        // destination column text plus their ON DELETE/UPDATE rules. Keys the
                        // origin declares are recreated by CompararForeignKeys through
                        // ReferidaCambiaDePk.
                        yield return Diferencia(EstructuraCategoria.ForeignKey, f.ConstraintName, EstructuraAccion.Crear, $"Clave foránea propia de {f.Table} que sacó el cambio de clave de {t.Name}",
                            DdlScriptBuilder.CrearForeignKey(f.Table, f.ConstraintName, MakeFk(des, f.Table, f.ConstraintName) + Reglas(f)));
                    }
                }
            }
        }
    }

    /// <summary>
    /// For each origin foreign key, looks for a destination key on the same table with identical
    /// structure, whatever its name, then chooses among modify, create, recreate or rename.
    /// </summary>
    private static IEnumerable<EstructuraEventoDTO> CompararForeignKeys(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        yield return Header(EstructuraCategoria.ForeignKey, "Analizando claves foráneas...");
        // Only constraint names are kept per table; their structure is rebuilt on demand with
        // MakeFk.
        var destFksPorTabla = des.ForeignKeys.GroupBy(f => f.Table, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(f => f.ConstraintName).ToList(), StringComparer.OrdinalIgnoreCase);
        int total = ori.ForeignKeys.Count, i = 0;
        foreach (FkInfo fk in ori.ForeignKeys)
        {
            ct.ThrowIfCancellationRequested();
            yield return Lectura(EstructuraCategoria.ForeignKey, fk.ConstraintName, total, ++i);
            // Text has the form "(ID_CLI) REFERENCES CLIENTES (ID)"; ON DELETE/UPDATE rules are
            // not part of it, so two keys that differ only in rules count as matching.
            string oriFk = MakeFk(ori, fk.Table, fk.ConstraintName);
            // An empty matchName after the search means no destination key on the table has the
            // same structure.
            string matchName = "";
            if (destFksPorTabla.TryGetValue(fk.Table, out var constraintsOnTable))
            {
                foreach (string d in constraintsOnTable)
                {
                    // The first structurally equal destination key wins, even if a later one has
                    // the origin's name.
                    if (MakeFk(des, fk.Table, d) == oriFk)
                    {
                        matchName = d;
                        break;
                    }
                }
            }

            // Branches: no structural match but a same-named key on the table, whose referenced
            // table keeps its key, gives a modify to the origin structure. Any other unmatched key
            // gives a create, using an explicit USING INDEX NAME_IX form when a standalone index
            // already has the key's name. A match with the same name whose referenced table
            // changes key is recreated with its rules. A match under another name is renamed
            // unless the origin name starts with "INTE".
            if (string.IsNullOrEmpty(matchName) && des.ForeignKeys.Any(f => string.Equals(f.ConstraintName, fk.ConstraintName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(f.Table, fk.Table, StringComparison.OrdinalIgnoreCase)) && !ReferidaCambiaDePk(ori, des, MakeFk(des, fk.Table, fk.ConstraintName)))
            {
                // Si existe con el mismo nombre pero con otras columnas o referencia; si la tabla referida cambia de PK, ese cambio la borra y se crea de nuevo
                yield return Diferencia(EstructuraCategoria.ForeignKey, fk.ConstraintName, EstructuraAccion.Modificar, $"Clave foránea distinta en {fk.Table}",
                    DdlScriptBuilder.ModificarForeignKey(fk.Table, fk.ConstraintName, fk.ConstraintName, oriFk));
            }
            else if (string.IsNullOrEmpty(matchName))
            {
                // Si no tiene FK, pero debería tenerla; si ya hay un índice suelto con su nombre, se declara con un índice propio
                yield return Diferencia(EstructuraCategoria.ForeignKey, fk.ConstraintName, EstructuraAccion.Crear, $"Clave foránea inexistente en {fk.Table}",
                    IndiceSuelto(des, fk.Table, fk.ConstraintName)
                        ? $"ALTER TABLE {fk.Table} ADD CONSTRAINT {fk.ConstraintName} FOREIGN KEY {oriFk} USING INDEX {fk.ConstraintName}_IX;\r\n"
                        : DdlScriptBuilder.CrearForeignKey(fk.Table, fk.ConstraintName, oriFk));
            }
            else if (string.Equals(fk.ConstraintName, matchName, StringComparison.OrdinalIgnoreCase) && ReferidaCambiaDePk(ori, des, oriFk))
            {
                // Si coincide pero la tabla referida cambia de PK, ese cambio la borra y se vuelve a crear (con otro nombre la repone FksPropiasQueReferencian)
                yield return Diferencia(EstructuraCategoria.ForeignKey, fk.ConstraintName, EstructuraAccion.Crear, $"Clave foránea de {fk.Table} que sacó el cambio de clave primaria de la tabla referida",
                    DdlScriptBuilder.CrearForeignKey(fk.Table, fk.ConstraintName, oriFk + Reglas(fk)));
            }
            else if (fk.ConstraintName != matchName && !fk.ConstraintName.StartsWith("INTE", StringComparison.OrdinalIgnoreCase))
            {
                // Si encuentra una foránea que coincide en columna, pero no tiene el mismo nombre
                yield return Diferencia(EstructuraCategoria.ForeignKey, fk.ConstraintName, EstructuraAccion.Modificar, $"Clave foránea con nombre distinto en {fk.Table}",
                    DdlScriptBuilder.ModificarForeignKey(fk.Table, matchName, fk.ConstraintName, oriFk));
            }
        }
    }

    /// <summary>Si la tabla que referencia la foránea tiene clave primaria en ambos esquemas y la del origen es distinta de la del destino</summary>
    private static bool ReferidaCambiaDePk(DbSchemaModel ori, DbSchemaModel des, string cuerpoFk)
    {
        // Takes the identifier after REFERENCES, with an optional double quote, from text such as
        // "(ID_CLI) REFERENCES CLIENTES (ID)", which gives "CLIENTES". Empty text has no match and
        // returns false.
        string referida = Regex.Match(cuerpoFk, @"REFERENCES\s+""?([\w$]+)", RegexOptions.IgnoreCase).Groups[1].Value;
        if (referida.Length == 0)
            return false;
        string pkOri = MakePk(ori, referida).Item1;
        string pkDes = MakePk(des, referida).Item1;
        // Both sides must already have a key, so a referenced table that gains its first primary
        // key does not count as a change.
        return !string.IsNullOrEmpty(pkOri) && !string.IsNullOrEmpty(pkDes) && pkOri != pkDes;
    }

    /// <summary>Si en destino la tabla tiene un índice con ese nombre que no pertenece a ninguna clave foránea, primaria o única</summary>
    private static bool IndiceSuelto(DbSchemaModel des, string tabla, string nombre) =>
        des.Indexes.Any(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Table, tabla, StringComparison.OrdinalIgnoreCase))
        && !des.ForeignKeys.Any(f => string.Equals(f.ConstraintName, nombre, StringComparison.OrdinalIgnoreCase))
        && !des.PrimaryKeys.Any(k => string.Equals(k.PkName, nombre, StringComparison.OrdinalIgnoreCase))
        && !des.UniqueKeys.Any(u => string.Equals(u.UkName, nombre, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unique keys arrive one row per column, so they are first reduced to distinct (name, table)
    /// pairs. A missing key is created and a differing one is modified.
    /// </summary>
    private static IEnumerable<EstructuraEventoDTO> CompararUniqueKeys(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        yield return Header(EstructuraCategoria.UniqueKey, "Analizando claves únicas...");
        // Distinct works on the name/table tuple, so the same name on two tables is compared
        // twice, once per table.
        var claves = ori.UniqueKeys.Select(u => (u.UkName, u.Table)).Distinct().ToList();
        int total = claves.Count, i = 0;
        foreach (var (ukName, tabla) in claves)
        {
            ct.ThrowIfCancellationRequested();
            yield return Lectura(EstructuraCategoria.UniqueKey, ukName, total, ++i);
            string oriUk = MakeUk(ori, tabla, ukName);
            string desUk = MakeUk(des, tabla, ukName);
            // A missing unique key is created only when no destination index anywhere has its name
            // and its origin text has columns; text such as "( )" from a blank column name is
            // skipped.
            if (string.IsNullOrEmpty(desUk))
            {
                // Si no tiene UNIQUE, pero debería tenerla
                if (!des.Indexes.Any(x => string.Equals(x.Name, ukName, StringComparison.OrdinalIgnoreCase))
                    && !string.IsNullOrEmpty(oriUk) && oriUk.Replace(" ", "", StringComparison.Ordinal) != "()")
                {
                    yield return Diferencia(EstructuraCategoria.UniqueKey, ukName, EstructuraAccion.Crear, $"Clave única inexistente en {tabla}",
                        DdlScriptBuilder.CrearUnique(tabla, ukName, oriUk));
                }
            }
            else if (oriUk != desUk)
            {
                // Si tiene UNIQUE pero es distinta
                yield return Diferencia(EstructuraCategoria.UniqueKey, ukName, EstructuraAccion.Modificar, $"Clave única distinta en {tabla}",
                    DdlScriptBuilder.ModificarUnique(tabla, ukName, oriUk));
            }
        }
    }

    /// <summary>
    /// Indexes are only ever created. An origin index counts as present when the same table in the
    /// destination has an index with identical column text under any name; a same-named index with
    /// different columns is not reported.
    /// </summary>
    private static IEnumerable<EstructuraEventoDTO> CompararIndices(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        yield return Header(EstructuraCategoria.Indice, "Analizando índices...");
        var destIndicesPorTabla = des.Indexes.GroupBy(x => x.Table, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Name).ToList(), StringComparer.OrdinalIgnoreCase);
        var indices = ori.Indexes.Where(x => x.Table != Temp).ToList();
        int total = indices.Count, i = 0;
        foreach (IndiceInfo idx in indices)
        {
            ct.ThrowIfCancellationRequested();
            yield return Lectura(EstructuraCategoria.Indice, idx.Name, total, ++i);
            // The text holds only the ordered columns, so uniqueness or sort direction do not take
            // part in the match.
            string oriIdx = MakeIdx(ori, idx.Table, idx.Name);
            bool matched = false;
            if (destIndicesPorTabla.TryGetValue(idx.Table, out var destNames))
            {
                matched = destNames.Any(n => MakeIdx(des, idx.Table, n) == oriIdx);
            }
            // Besides the structural miss, the name must be free on every destination table and
            // the column text must not be empty or "( )".
            if (!matched && !des.Indexes.Any(x => string.Equals(x.Name, idx.Name, StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrEmpty(oriIdx) && oriIdx.Replace(" ", "", StringComparison.Ordinal) != "()")
            {
                yield return Diferencia(EstructuraCategoria.Indice, idx.Name, EstructuraAccion.Crear, $"Índice inexistente en {idx.Table}",
                    DdlScriptBuilder.CrearIndice(idx.Name, idx.Table, oriIdx));
            }
        }
    }

    /// <summary>
    /// Generators are compared by name only; values are not compared, and a skipped GEN_TAL
    /// generator still gets its reading event.
    /// </summary>
    private static IEnumerable<EstructuraEventoDTO> CompararGeneradores(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        yield return Header(EstructuraCategoria.Generador, "Analizando generadores...");
        var destino = new HashSet<string>(des.Generators.Select(g => g.Name), StringComparer.OrdinalIgnoreCase);
        int total = ori.Generators.Count, i = 0;
        foreach (GeneradorInfo g in ori.Generators)
        {
            ct.ThrowIfCancellationRequested();
            yield return Lectura(EstructuraCategoria.Generador, g.Name, total, ++i);
            // Los generadores que empiezan con GEN_TAL no se comparan
            if (!g.Name.StartsWith("GEN_TAL", StringComparison.OrdinalIgnoreCase) && !destino.Contains(g.Name))
            {
                yield return Diferencia(EstructuraCategoria.Generador, g.Name, EstructuraAccion.Crear, "Generador inexistente",
                    DdlScriptBuilder.CrearGenerador(g.Name));
            }
        }
    }

    /// <summary>
    /// Decides a create when the function is missing, a modify when the normalized source differs,
    /// and otherwise a modify when the argument lists differ. Both cases script from the origin
    /// function and its arguments.
    /// </summary>
    private static IEnumerable<EstructuraEventoDTO> CompararFunciones(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        yield return Header(EstructuraCategoria.Funcion, "Analizando funciones...");
        var destino = des.Functions.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        // Arguments are grouped per function and sorted by Ordinal; the origin set feeds the
        // script and the destination set feeds only the comparison.
        var argumentos = des.FunctionArguments.GroupBy(a => a.Function, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderBy(a => a.Ordinal).ToList(), StringComparer.OrdinalIgnoreCase);
        var argumentosOri = ori.FunctionArguments.GroupBy(a => a.Function, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderBy(a => a.Ordinal).ToList(), StringComparer.OrdinalIgnoreCase);
        int total = ori.Functions.Count, i = 0;
        foreach (FuncionInfo f in ori.Functions)
        {
            ct.ThrowIfCancellationRequested();
            yield return Lectura(EstructuraCategoria.Funcion, f.Name, total, ++i);
            // A function without argument rows gets an empty list, which then matches a
            // destination function that also has none.
            var argOri = argumentosOri.TryGetValue(f.Name, out var a) ? a : [];
            EstructuraAccion? accion = null;
            if (!destino.TryGetValue(f.Name, out var desF))
                accion = EstructuraAccion.Crear;
            else if (Norm(f.Source) != Norm(desF.Source))
                accion = EstructuraAccion.Modificar;
            else
            {
                var argDes = argumentos.TryGetValue(f.Name, out var argd) ? argd : [];
                if (ArgumentosFuncionDifieren(argOri, argDes))
                    accion = EstructuraAccion.Modificar;
            }
            // A null action means no difference, so only the reading event is emitted for that
            // function.
            if (accion is not null)
                yield return Diferencia(EstructuraCategoria.Funcion, f.Name, accion.Value, accion == EstructuraAccion.Crear ? "Función inexistente" : "Función con cambios", DdlScriptBuilder.CrearOModificarFuncion(f, argOri));
        }
    }

    /// <summary>
    /// Views are matched by name and compared only on their normalized definition; view columns are
    /// not compared and only feed the script built from the origin.
    /// </summary>
    private static IEnumerable<EstructuraEventoDTO> CompararVistas(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        yield return Header(EstructuraCategoria.Vista, "Analizando vistas...");
        var destino = des.Views.ToDictionary(v => v.Name, StringComparer.OrdinalIgnoreCase);
        var columnas = ori.ViewColumns.GroupBy(c => c.View, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderBy(c => c.Ordinal).ToList(), StringComparer.OrdinalIgnoreCase);
        int total = ori.Views.Count, i = 0;
        foreach (VistaInfo v in ori.Views)
        {
            ct.ThrowIfCancellationRequested();
            yield return Lectura(EstructuraCategoria.Vista, v.Name, total, ++i);
            if (!destino.TryGetValue(v.Name, out var desV))
                yield return Diferencia(EstructuraCategoria.Vista, v.Name, EstructuraAccion.Crear, "Vista inexistente", DdlScriptBuilder.CrearOModificarVista(v, columnas.TryGetValue(v.Name, out var c) ? c : []));
            else if (Norm(v.Definition) != Norm(desV.Definition))
                yield return Diferencia(EstructuraCategoria.Vista, v.Name, EstructuraAccion.Modificar, "Vista con cambios", DdlScriptBuilder.CrearOModificarVista(v, columnas.TryGetValue(v.Name, out var ce) ? ce : []));
        }
    }

    /// <summary>
    /// Same decision as for functions: missing, then normalized source, then parameter list, with
    /// the script always built from the origin procedure and parameters.
    /// </summary>
    private static IEnumerable<EstructuraEventoDTO> CompararProcedimientos(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        yield return Header(EstructuraCategoria.Procedimiento, "Analizando procedimientos almacenados...");
        var destino = des.Procedures.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        var parametros = des.ProcedureParameters.GroupBy(p => p.Procedure, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderBy(p => p.Ordinal).ToList(), StringComparer.OrdinalIgnoreCase);
        var parametrosOri = ori.ProcedureParameters.GroupBy(p => p.Procedure, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderBy(p => p.Ordinal).ToList(), StringComparer.OrdinalIgnoreCase);
        int total = ori.Procedures.Count, i = 0;
        foreach (ProcedimientoInfo p in ori.Procedures)
        {
            ct.ThrowIfCancellationRequested();
            yield return Lectura(EstructuraCategoria.Procedimiento, p.Name, total, ++i);
            var parOri = parametrosOri.TryGetValue(p.Name, out var pr) ? pr : [];
            EstructuraAccion? accion = null;
            if (!destino.TryGetValue(p.Name, out var desP))
                accion = EstructuraAccion.Crear;
            else if (Norm(p.Source) != Norm(desP.Source))
                accion = EstructuraAccion.Modificar;
            else
            {
                var parDes = parametros.TryGetValue(p.Name, out var pard) ? pard : [];
                if (ParametrosProcDifieren(parOri, parDes))
                    accion = EstructuraAccion.Modificar;
            }
            if (accion is not null)
                yield return Diferencia(EstructuraCategoria.Procedimiento, p.Name, accion.Value, accion == EstructuraAccion.Crear
                    ? "Procedimiento inexistente" : "Procedimiento con cambios", DdlScriptBuilder.CrearOModificarProcedimiento(p, parOri));
        }
    }

    /// <summary>
    /// Exceptions are checked for existence only, so a same-named exception is never modified.
    /// </summary>
    private static IEnumerable<EstructuraEventoDTO> CompararExcepciones(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        yield return Header(EstructuraCategoria.Excepcion, "Analizando excepciones...");
        var destino = new HashSet<string>(des.Exceptions.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
        int total = ori.Exceptions.Count, i = 0;
        foreach (ExcepcionInfo e in ori.Exceptions)
        {
            ct.ThrowIfCancellationRequested();
            yield return Lectura(EstructuraCategoria.Excepcion, e.Name, total, ++i);
            if (!destino.Contains(e.Name))
                yield return Diferencia(EstructuraCategoria.Excepcion, e.Name, EstructuraAccion.Crear, "Excepción inexistente", DdlScriptBuilder.CrearExcepcion(e));
        }
    }

    /// <summary>
    /// Triggers are compared only through their normalized source text.
    /// </summary>
    private static IEnumerable<EstructuraEventoDTO> CompararTriggers(DbSchemaModel ori, DbSchemaModel des, CancellationToken ct)
    {
        yield return Header(EstructuraCategoria.Trigger, "Analizando triggers...");
        var destino = des.Triggers.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        int total = ori.Triggers.Count, i = 0;
        foreach (TriggerInfo t in ori.Triggers)
        {
            ct.ThrowIfCancellationRequested();
            yield return Lectura(EstructuraCategoria.Trigger, t.Name, total, ++i);
            EstructuraAccion? accion = null;
            if (!destino.TryGetValue(t.Name, out var d)) accion = EstructuraAccion.Crear;
            else if (Norm(t.Source) != Norm(d.Source)) accion = EstructuraAccion.Modificar;
            if (accion is not null)
                yield return Diferencia(EstructuraCategoria.Trigger, t.Name, accion.Value, accion == EstructuraAccion.Crear ? "Trigger inexistente" : "Trigger con cambios", DdlScriptBuilder.CrearOModificarTrigger(t));
        }
    }

    /// <summary>Funciones, vistas, procedimientos y triggers del esquema <paramref name="des"/> que no vienen en <paramref name="cambios"/>
    /// pero usan columnas cuyo tipo cambió, y deben recompilarse; con <paramref name="todos"/> se recompilan todos.
    /// <br />
    /// Un objeto usa una columna si su texto la nombra como palabra suelta (<c>VIRA</c> no coincide con <c>VIRAL</c>) junto con su tabla,
    /// o si es un trigger de esa tabla. También se recompila el objeto que nombra a otro ya elegido.</summary>
    public static IEnumerable<EstructuraDiffItemDTO> Recompilaciones(DbSchemaModel des, IReadOnlyCollection<EstructuraDiffItemDTO> cambios, bool todos)
    {
        // Takes the column changes the caller kept and splits "TABLE.COLUMN" into a pair, dropping
        // objects that do not split into exactly two parts.
        var modificadas = cambios.Where(c => c.Categoria == EstructuraCategoria.Columna && c.Accion == EstructuraAccion.Modificar)
            .Select(c => c.Objeto.Split('.')).Where(x => x.Length == 2).Select(x => (Tabla: x[0], Columna: x[1])).ToList();
        // With no type changes and no request to recompile everything, there is nothing to do.
        if (!todos && modificadas.Count == 0)
            yield break;
        // Los objetos que ya vienen en los cambios no se vuelven a recompilar
        var yaVan = cambios.Where(c => c.Categoria is EstructuraCategoria.Funcion or EstructuraCategoria.Vista or EstructuraCategoria.Procedimiento or EstructuraCategoria.Trigger)
            .Select(c => c.Objeto).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Flattens all destination routines, views and triggers into one list; null texts become
        // "" so the word search never gets null, and only triggers carry a table.
        var objetos = des.Functions.Select(f => (Categoria: EstructuraCategoria.Funcion, Nombre: f.Name, Tabla: "", Texto: f.Source ?? ""))
            .Concat(des.Views.Select(v => (Categoria: EstructuraCategoria.Vista, Nombre: v.Name, Tabla: "", Texto: v.Definition ?? "")))
            .Concat(des.Procedures.Select(p => (Categoria: EstructuraCategoria.Procedimiento, Nombre: p.Name, Tabla: "", Texto: p.Source ?? "")))
            .Concat(des.Triggers.Select(t => (Categoria: EstructuraCategoria.Trigger, Nombre: t.Name, Tabla: t.Table ?? "", Texto: t.Source ?? ""))).ToList();
        // Primero los que nombran una columna cambiada y su tabla; después, hasta que no haya más, los que nombran a uno ya elegido
        var elegidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in objetos)
        {
            if (todos || modificadas.Any(c => SchemaDiffEngine.MencionaPalabra(o.Texto, c.Columna) && (SchemaDiffEngine.Eq(o.Tabla, c.Tabla) || SchemaDiffEngine.MencionaPalabra(o.Texto, c.Tabla))))
                elegidos.Add(o.Nombre);
        }
        // Repeats passes until one adds nothing; each productive pass adds at least one name, so
        // there are at most as many passes as objects. Objects are tracked by name only, so two
        // objects of different kinds with the same name are chosen together.
        bool avanza = true;
        while (avanza && !todos)
        {
            avanza = false;
            foreach (var o in objetos.Where(o => !elegidos.Contains(o.Nombre)))
            {
                if (elegidos.Any(e => SchemaDiffEngine.MencionaPalabra(o.Texto, e)))
                {
                    elegidos.Add(o.Nombre);
                    avanza = true;
                }
            }
        }
        // Recompilation scripts are built from the destination's own arguments, view columns and
        // parameters, sorted by Ordinal, because the source comes from the destination.
        var argumentos = des.FunctionArguments.GroupBy(a => a.Function, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => (IReadOnlyList<FuncionArgumentoInfo>)g.OrderBy(a => a.Ordinal).ToList(), StringComparer.OrdinalIgnoreCase);
        var columnasVista = des.ViewColumns.GroupBy(c => c.View, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => (IReadOnlyList<VistaColumnaInfo>)g.OrderBy(c => c.Ordinal).ToList(), StringComparer.OrdinalIgnoreCase);
        var parametros = des.ProcedureParameters.GroupBy(p => p.Procedure, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => (IReadOnlyList<ProcedimientoParametroInfo>)g.OrderBy(p => p.Ordinal).ToList(), StringComparer.OrdinalIgnoreCase);
        // Funciones primero, luego vistas y procedimientos y por último triggers
        foreach (FuncionInfo f in des.Functions.Where(f => elegidos.Contains(f.Name) && !yaVan.Contains(f.Name) && !string.IsNullOrWhiteSpace(f.Source)))
            yield return Item(EstructuraCategoria.Funcion, f.Name, "Recompilar: Firebird no lo hace solo cuando cambia el tipo de una columna que usa", DdlScriptBuilder.CrearOModificarFuncion(f, argumentos.GetValueOrDefault(f.Name) ?? []));
        // Views, procedures and triggers are not filtered for blank text, unlike the functions
        // above.
        foreach (VistaInfo v in des.Views.Where(v => elegidos.Contains(v.Name) && !yaVan.Contains(v.Name)))
            yield return Item(EstructuraCategoria.Vista, v.Name, "Recompilar: Firebird no lo hace solo cuando cambia el tipo de una columna que usa", DdlScriptBuilder.CrearOModificarVista(v, columnasVista.GetValueOrDefault(v.Name) ?? []));
        // Procedures follow views in the output, which keeps the category order stated above.
        foreach (ProcedimientoInfo p in des.Procedures.Where(p => elegidos.Contains(p.Name) && !yaVan.Contains(p.Name)))
            yield return Item(EstructuraCategoria.Procedimiento, p.Name, "Recompilar: Firebird no lo hace solo cuando cambia el tipo de una columna que usa", DdlScriptBuilder.CrearOModificarProcedimiento(p, parametros.GetValueOrDefault(p.Name) ?? []));
        // Triggers come last, after every routine and view they might call or read.
        foreach (TriggerInfo t in des.Triggers.Where(t => elegidos.Contains(t.Name) && !yaVan.Contains(t.Name)))
            yield return Item(EstructuraCategoria.Trigger, t.Name, "Recompilar: Firebird no lo hace solo cuando cambia el tipo de una columna que usa", DdlScriptBuilder.CrearOModificarTrigger(t));
    }

    /// <summary>
    /// Every recompilation item is a modify, so it is shown the same way as a changed object.
    /// </summary>
    private static EstructuraDiffItemDTO Item(EstructuraCategoria categoria, string objeto, string detalle, string script) =>
        new() { Categoria = categoria, Objeto = objeto, Accion = EstructuraAccion.Modificar, Detalle = detalle, Script = script };

    /// <summary>Columnas de la clave primaria de la tabla entre paréntesis, en orden, y el nombre de la clave; vacíos si la tabla no tiene</summary>
    private static (string, string) MakePk(DbSchemaModel m, string table)
    {
        // Rows are per column: (PEDIDOS, ID, 1) and (PEDIDOS, LINEA, 2) give "(ID,LINEA)", and the
        // key name comes from the last row. A table without rows gives two empty strings, which
        // callers treat as "no key".
        var columnas = m.PrimaryKeys.Where(p => string.Equals(p.Table, table, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Ordinal).ToList();
        if (columnas.Count == 0)
            return (string.Empty, string.Empty);
        return ("(" + string.Join(",", columnas.Select(r => r.Column)) + ")", columnas[^1].PkName);
    }

    /// <summary>Columnas de la clave foránea con la tabla y las columnas que referencia</summary>
    private static string MakeFk(DbSchemaModel m, string table, string constraint)
    {
        // Rows are per column pair: (ID_CLI→ID, 1) on table FACTURAS referencing CLIENTES gives
        // "(ID_CLI) REFERENCES CLIENTES (ID)". The referenced table is taken from the last row.
        var columnas = m.ForeignKeyColumns.Where(f => string.Equals(f.Table, table, StringComparison.OrdinalIgnoreCase) && string.Equals(f.ConstraintName, constraint, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Ordinal).ToList();
        if (columnas.Count == 0)
            return string.Empty;
        string cols = "(" + string.Join(",", columnas.Select(r => r.Column)) + ")";
        string refs = "(" + string.Join(",", columnas.Select(r => r.ReferencedColumn)) + ")";
        return $"{cols} REFERENCES {columnas[^1].ReferencedTable} {refs}";
    }

    /// <summary>Columnas de la clave única entre paréntesis, en orden</summary>
    private static string MakeUk(DbSchemaModel m, string table, string ukName)
    {
        // Same shape as the primary-key text but without a name: "(COL1,COL2)", or empty when no
        // row matches the table and name.
        var columnas = m.UniqueKeys.Where(u => string.Equals(u.Table, table, StringComparison.OrdinalIgnoreCase) && string.Equals(u.UkName, ukName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(u => u.Ordinal).ToList();
        if (columnas.Count == 0)
            return string.Empty;
        return "(" + string.Join(",", columnas.Select(r => r.Column)) + ")";
    }

    /// <summary>Indices</summary>
    private static string MakeIdx(DbSchemaModel m, string table, string indexName)
    {
        // Ordered column list of one index on one table, or empty when it has no column rows.
        var columnas = m.IndexColumns.Where(x => string.Equals(x.Table, table, StringComparison.OrdinalIgnoreCase) && string.Equals(x.IndexName, indexName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Ordinal).ToList();
        if (columnas.Count == 0)
            return string.Empty;
        return "(" + string.Join(",", columnas.Select(r => r.Column)) + ")";
    }

    /// <summary>Si la columna forma parte de una clave primaria, única o foránea (propia o referenciada) en el esquema dado</summary>
    private static bool ColumnaEnConstraint(DbSchemaModel ds, string tabla, string col) =>
        ds.PrimaryKeys.Any(p => Eq(p.Table, tabla) && Eq(p.Column, col)) ||
        ds.UniqueKeys.Any(u => Eq(u.Table, tabla) && Eq(u.Column, col)) ||
        ds.ForeignKeyColumns.Any(f => (Eq(f.Table, tabla) && Eq(f.Column, col)) || (Eq(f.ReferencedTable, tabla) && Eq(f.ReferencedColumn, col)));

    /// <summary>
    /// Case-insensitive ordinal comparison; two nulls are equal and a null never equals a non-null.
    /// </summary>
    private static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Pone NOT NULL a las columnas de la clave primaria que en destino admiten nulos</summary>
    private static string ScriptNotNullPk(DbSchemaModel des, string tabla, string pkCols)
    {
        // Parses "(ID,LINEA)" back into ID and LINEA; names missing from the destination or
        // already NOT NULL produce no statement.
        string scr = "";
        foreach (string parte in pkCols.Trim().TrimStart('(').TrimEnd(')').Split(','))
        {
            string col = parte.Trim();
            if (col.Length == 0)
                continue;
            var c = des.Columns.FirstOrDefault(x => Eq(x.Table, tabla) && Eq(x.Name, col));
            if (c is not null && c.Nullable)
                scr += $"ALTER TABLE {tabla} ALTER COLUMN {col} SET NOT NULL;\r\n";
        }
        return scr;
    }

    /// <summary>Foráneas del destino que referencian a la tabla dada y que el esquema origen no declara</summary>
    private static IEnumerable<FkInfo> FksPropiasQueReferencian(DbSchemaModel ori, DbSchemaModel des, string tabla)
    {
        // Keys are compared as "TABLE.CONSTRAINT", so a constraint name reused on another table is
        // a separate key.
        var delModelo = ori.ForeignKeys.Select(f => f.Table + "." + f.ConstraintName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A destination foreign key is included when any of its columns references the table.
        var referencian = des.ForeignKeyColumns.Where(x => Eq(x.ReferencedTable, tabla)).Select(x => x.Table + "." + x.ConstraintName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return des.ForeignKeys.Where(f => referencian.Contains(f.Table + "." + f.ConstraintName) && !delModelo.Contains(f.Table + "." + f.ConstraintName));
    }

    /// <summary>Las acciones ON DELETE/ON UPDATE de la foránea en mayúsculas, salvo RESTRICT y NO ACTION</summary>
    private static string Reglas(FkInfo fk)
    {
        // Example: AlBorrar "cascade" and AlActualizar "NO ACTION" give " ON DELETE CASCADE". The
        // leading space lets the result be appended directly to the MakeFk text.
        string Regla(string que, string? regla) => string.IsNullOrEmpty(regla) || Eq(regla, "RESTRICT") || Eq(regla, "NO ACTION")
            ? "" : " ON " + que + " " + regla.ToUpperInvariant();
        return Regla("DELETE", fk.AlBorrar) + Regla("UPDATE", fk.AlActualizar);
    }

    /// <summary>Borra las foráneas que referencian a la tabla dada</summary>
    private static string ScriptDropFksQueReferencian(DbSchemaModel des, string tabla)
    {
        // One row exists per key column, so a two-column key would otherwise be dropped twice; the
        // set keeps one DROP per "TABLE.CONSTRAINT".
        var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string scr = "";
        foreach (FkColumnaInfo fk in des.ForeignKeyColumns.Where(x => Eq(x.ReferencedTable, tabla)))
        {
            var clave = $"{fk.Table}.{fk.ConstraintName}";
            if (vistas.Add(clave))
                scr += $"ALTER TABLE {fk.Table} DROP CONSTRAINT {fk.ConstraintName};\r\n";
        }
        return scr;
    }

    // si cambió tipo o dominio, precisión o escala de un NUMERIC, o subió la longitud
    private static bool ColumnaDifiere(ColumnaInfo o, ColumnaInfo d)
        => o.DataType != d.DataType || o.Domain != d.Domain || (o.DataType == "NUMERIC" && o.Precision != d.Precision) ||
           (o.DataType == "NUMERIC" && o.Scale != d.Scale) || o.Size > d.Size;

    /// <summary>
    /// A different count is a change. Otherwise arguments are matched by name, so reordering alone
    /// is not a change. A destination default is not checked when the origin argument has none.
    /// </summary>
    private static bool ArgumentosFuncionDifieren(IReadOnlyList<FuncionArgumentoInfo> ori, IReadOnlyList<FuncionArgumentoInfo> des)
    {
        if (ori.Count != des.Count)
            return true;
        // ToDictionary throws if the destination lists the same argument name twice.
        var destino = des.ToDictionary(a => a.ArgumentName, StringComparer.OrdinalIgnoreCase);
        foreach (FuncionArgumentoInfo o in ori)
        {
            if (!destino.TryGetValue(o.ArgumentName, out var d))
                return true;
            if (o.DataType != d.DataType || o.Precision != d.Precision || o.Scale != d.Scale || o.Size != d.Size)
                return true;
            // Los valores por defecto que mencionan RDB$ no se comparan
            if (!string.IsNullOrEmpty(o.DefaultSource) && !o.DefaultSource.ToUpperInvariant().Contains("RDB$") && o.DefaultSource != d.DefaultSource)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Parameters are matched by name after a count check. Direction, type, precision, scale, size
    /// and default must all be equal, and defaults are compared exactly, including null against
    /// empty.
    /// </summary>
    private static bool ParametrosProcDifieren(IReadOnlyList<ProcedimientoParametroInfo> ori, IReadOnlyList<ProcedimientoParametroInfo> des)
    {
        if (ori.Count != des.Count)
            return true;
        // ToDictionary throws on a repeated parameter name ignoring case.
        var destino = des.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        foreach (ProcedimientoParametroInfo o in ori)
        {
            if (!destino.TryGetValue(o.Name, out var d))
                return true;
            if (o.Direction != d.Direction || o.DataType != d.DataType || o.Precision != d.Precision ||
                o.Scale != d.Scale || o.Size != d.Size || o.DefaultSource != d.DefaultSource)
                return true;
        }
        return false;
    }

    /// <summary>Texto SQL sin comentarios, con los espacios colapsados, sin el punto y coma final y en mayúsculas<br />
    /// <see cref="CompararFunciones"/> y las demás comparaciones lo usan para que dos fuentes que compilan lo mismo
    /// no se vean distintas por comentarios o separadores</summary>
    private static string Norm(string? s)
    {
        // Null and empty both normalize to "", so a missing source equals an empty one.
        if (string.IsNullOrEmpty(s))
            return "";
        // Block comments go first, so a "--" inside a block comment cannot hide the text after it.
        s = Regex.Replace(s, @"/\*.*?\*/", " ", RegexOptions.Singleline);
        // Line comments run to the end of the line; a "--" inside a string literal is also cut.
        s = Regex.Replace(s, @"--[^\r\n]*", " ");
        // Example: "select 1 -- x\r\nfrom t;" becomes "select 1 from t;" at this step.
        string r = EspaciosRegex().Replace(s.Replace("\r", " ").Replace("\n", " "), " ").Trim();
        // Only one trailing semicolon is removed; the upper-casing that follows also makes case
        // differences inside string literals compare equal.
        if (r.EndsWith(';'))
            r = r[..^1].Trim();
        return r.ToUpperInvariant();
    }

    /// <summary>
    /// A single whitespace pattern shared by every Norm call; the class is partial so this method
    /// can be declared here without a body.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex EspaciosRegex();

    /// <summary>
    /// Section header event: it carries no object or counts and marks the start of a category.
    /// </summary>
    private static EstructuraEventoDTO Header(EstructuraCategoria categoria, string mensaje) =>
        new() { Hora = Ahora(), Tipo = EstructuraEventoTipo.Progreso, Categoria = categoria, Nivel = EstructuraNivel.Info, Mensaje = mensaje };

    /// <summary>
    /// Per-object progress event; Avance over Total gives the fraction read so far in the category.
    /// </summary>
    private static EstructuraEventoDTO Lectura(EstructuraCategoria categoria, string objeto, int total, int avance) =>
        new()
        {
            Hora = Ahora(),
            Tipo = EstructuraEventoTipo.Progreso,
            Categoria = categoria,
            Nivel = EstructuraNivel.Info,
            Mensaje = "Leyendo " + objeto,
            Objeto = objeto,
            Total = total,
            Avance = avance
        };

    /// <summary>
    /// A create is raised as Falta and any other action as Alerta; the nested item holds the
    /// category, object, action and script that Recompilaciones later reads as changes.
    /// </summary>
    private static EstructuraEventoDTO Diferencia(EstructuraCategoria categoria, string objeto, EstructuraAccion accion, string detalle, string script) =>
        new()
        {
            Hora = Ahora(),
            Tipo = EstructuraEventoTipo.Diferencia,
            Categoria = categoria,
            Nivel = accion == EstructuraAccion.Crear ? EstructuraNivel.Falta : EstructuraNivel.Alerta,
            Mensaje = detalle + ": " + objeto,
            Objeto = objeto,
            Item = new EstructuraDiffItemDTO
            {
                Categoria = categoria,
                Objeto = objeto,
                Accion = accion,
                Detalle = detalle,
                Script = script
            }
        };

    /// <summary>
    /// Local wall-clock time with hours, minutes and seconds only, in 24-hour form.
    /// </summary>
    private static string Ahora() => DateTime.Now.ToString("HH:mm:ss");

    /// <summary>Si el texto nombra <paramref name="nombre"/> como palabra suelta, sin otras letras, dígitos o <c>$</c> pegados</summary>
    internal static bool MencionaPalabra(string texto, string nombre) =>
        Regex.IsMatch(texto, @"(?<![\w$])" + Regex.Escape(nombre) + @"(?![\w$])", RegexOptions.IgnoreCase);
}
