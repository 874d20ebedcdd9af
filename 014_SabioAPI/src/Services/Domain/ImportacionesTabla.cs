/*
 * Writes rows from an import plan into whatever table the EF model maps, and looks up which keys
 * already exist, using only model metadata and reflection-built LINQ queries. AplicarAsync is the
 * entry point: it works in batches of 300 good rows, asks ExistentesAsync which keys exist,
 * creates or attaches a stub entity per row, and fills it through Asignar and Convertir. When a
 * version is being recorded, it first reads the prior values of the file's columns with
 * ValoresAsync and then hands each row to Anotar. Nothing is saved here: the tracked changes stay
 * in the context for the caller. Composite keys travel as text with their parts joined by '|', in
 * primary-key order.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using SabioAPI.Services.Versiones;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Escritura y búsqueda genéricas sobre la tabla importada: el modelo EF conoce
/// sus columnas, su tipo y su clave, así que sirve para cualquiera de las tablas
/// nuevas sin escribir SQL por tabla.
/// </summary>
internal static class ImportacionesTabla
{
    /// <summary>
    /// Matches the table name case-insensitively and returns the first entity type that maps to it,
    /// or null when none does.
    /// </summary>
    public static IEntityType? Entidad(DbContext db, string tabla) =>
        db.Model.GetEntityTypes().FirstOrDefault(e =>
            string.Equals(e.GetTableName(), tabla, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// El primer valor de clave de la tabla a la que apunta la FK de esta columna,
    /// para la vista previa.
    /// </summary>
    public static async Task<string> PrimerFkAsync(DbContext db, string tabla, string columna)
    {
        var entidad = Entidad(db, tabla);
        // Picks the first foreign key that includes the column, comparing against the mapped
        // column name rather than the property name.
        var fk = entidad?.GetForeignKeys().FirstOrDefault(f => f.Properties.Any(p =>
            NombreColumna(p).Equals(columna, StringComparison.OrdinalIgnoreCase)));
        var principal = fk?.PrincipalEntityType;
        var pk = principal?.FindPrimaryKey()?.Properties.FirstOrDefault();
        // Returns an empty string when there is no such foreign key or the principal's first key
        // property has no CLR property; only that first key property is used, even for a composite
        // key.
        if (principal?.ClrType is null || pk?.PropertyInfo is null) return "";

        var primero = await PrimeroAsync(db, principal.ClrType, pk.PropertyInfo);
        // Yields an empty string for an empty principal table or a null key value; otherwise the
        // lowest key value, as text and trimmed.
        return (primero is null ? null : pk.PropertyInfo.GetValue(primero))?.ToString()?.Trim() ?? "";
    }

    public static async Task<HashSet<string>> ExistentesAsync(
        DbContext db, IEntityType entidad, IReadOnlyList<string> claves)
    {
        // Ordinal comparison, so the caller's key text must match the text built from the database
        // value exactly, including case.
        var salida = new HashSet<string>(StringComparer.Ordinal);
        var pks = entidad.FindPrimaryKey()?.Properties;
        if (pks is null || pks.Count == 0 || claves.Count == 0) return salida;

        // A single key with a CLR property uses one IN-style query per 300 keys: 650 keys run as
        // 300, 300 and 50.
        if (pks.Count == 1 && pks[0].PropertyInfo is not null)
        {
            // En lotes: así no dependemos de cuántos valores acepta el servidor.
            for (var i = 0; i < claves.Count; i += 300)
            {
                var lote = claves.Skip(i).Take(300).ToList();
                // The keys added are the database values as text, not the caller's strings: for an
                // int key, "007" in the file converts to 7 and comes back as "7", so the caller's
                // Contains("007") finds nothing.
                foreach (var c in await ListarClavesAsync(db, entidad.ClrType, pks[0].PropertyInfo!, lote))
                    salida.Add(c);
            }
            return salida;
        }

        // Clave compleja: se busca registro por registro.
        foreach (var clave in claves)
        {
            // Composite keys cost one query per key, and the caller's own string is what gets
            // added, so here the text matches as given.
            var encontrado = await BuscarAsync(db, entidad, clave);
            if (encontrado is not null) salida.Add(clave);
        }
        return salida;
    }

    /// <summary>
    /// Aplica el plan de a lotes de 300 filas: crea las nuevas, actualiza las que
    /// ya existen (sin tocar la clave) y salta las que no corresponden a la acción.
    /// Los cambios quedan en el contexto; guardarlos es tarea de quien llama.
    /// </summary>
    public static async Task<(int creados, int actualizados, int saltados)> AplicarAsync(
        DbContext db, IEntityType entidad, ImportacionesMapeo.Plan plan,
        VersionEnCurso? version = null)
    {
        var pks = entidad.FindPrimaryKey()?.Properties ?? [];
        // Entities without a primary key cannot be applied at all, since existence and updates are
        // decided by key.
        if (pks.Count == 0)
            throw new InvalidOperationException($"La tabla {plan.Tabla} no tiene clave.");

        // Rows carrying an Error are dropped here and are not counted in any of the three totals.
        var buenas = plan.Filas.Where(f => f.Error is null).ToList();
        int creados = 0, actualizados = 0, saltados = 0;
        var accion = plan.Accion;

        for (var indice = 0; indice < buenas.Count; indice += 300)
        {
            var lote = buenas.Skip(indice).Take(300).ToList();
            // Existence is checked per batch, so the database is read again for every 300 rows.
            var existentes = await ExistentesAsync(db, entidad, lote.Select(f => f.Clave).Distinct().ToList());

            // Una sola consulta con las filas que se van a actualizar y solo sus
            // columnas que trae el archivo: sirve para registrar la foto de ANTES
            // sin ir al servidor fila por fila.
            var columnas = version is null ? new List<IProperty>() : lote
                .SelectMany(f => f.Valores.Keys)
                .Select(c => entidad.GetProperties().FirstOrDefault(p => NombreColumna(p).Equals(c, StringComparison.OrdinalIgnoreCase)))
                .Where(p => p is not null && p.PropertyInfo is not null && !p.IsKey()).Distinct().Cast<IProperty>().ToList();
            // Prior values are read only when a version is recorded, there is at least one non-key
            // column, and only for keys that already exist; each array holds values in the same
            // order as columnas, which Anotar relies on.
            var previos = columnas.Count == 0
                ? new Dictionary<string, object?[]>()
                : await ValoresAsync(db, entidad, columnas,
                    lote.Select(f => f.Clave).Where(existentes.Contains).Distinct().ToList());

            foreach (var fila in lote)
            {
                // La forma del archivo manda: en INSERT solo van los registros
                // nuevos, en UPDATE solo los que ya existen.
                var existe = existentes.Contains(fila.Clave);
                // Any action other than INSERT or UPDATE both creates and updates.
                if (accion == "INSERT" && existe) { saltados++; continue; }
                if (accion == "UPDATE" && !existe) { saltados++; continue; }

                // A fresh instance is built even for existing records, so the row is never loaded;
                // the entity type needs a parameterless constructor.
                var destino = Activator.CreateInstance(entidad.ClrType)
                    ?? throw new InvalidOperationException($"No se pudo crear un registro de {plan.Tabla}.");

                if (existe)
                {
                    // A key with the wrong number of parts is skipped even though it was reported
                    // as existing. Attach then tracks the stub as Unchanged, so only the columns
                    // marked later are written.
                    if (!AsignarClave(entidad, destino, fila.Clave)) { saltados++; continue; }
                    db.Attach(destino);
                }

                foreach (var (columna, texto) in fila.Valores)
                {
                    // Key columns in an existing row are left as they are; for a new row they
                    // arrive through Valores like any other column.
                    if (existe && pks.Any(p => NombreColumna(p).Equals(columna, StringComparison.OrdinalIgnoreCase)))
                        continue; // la clave no se toca
                    // Each cell is resolved separately, so a SQL(...) cell runs its query once per
                    // row.
                    var resuelto = await ResolverSqlAsync(db, texto);
                    Asignar(entidad, destino, columna, resuelto);
                    // Called after Asignar so that the mark is set only when Asignar actually
                    // wrote a value.
                    if (existe) MarcarModificado(db, entidad, destino, columna, resuelto);
                }

                // New records are added in the Added state; existing ones are already tracked
                // through Attach.
                if (!existe) db.Add(destino);

                if (existe) actualizados++; else creados++;

                if (version is not null)
                    Anotar(version, entidad, fila, destino, existe, columnas, previos);
            }
        }

        return (creados, actualizados, saltados);
    }

    /// <summary>
    /// Deja constancia en la versión: el alta con su foto completa o, si el
    /// registro ya existía, cada columna del archivo que cambió respecto de antes.
    /// </summary>
    private static void Anotar(VersionEnCurso version, IEntityType entidad, ImportacionesMapeo.Fila fila,
        object destino, bool existe, List<IProperty> columnas, Dictionary<string, object?[]> previos)
    {
        // New records take their key from the entity itself rather than from fila.Clave, so the
        // recorded key reflects converted values.
        var tabla = VersionesModelo.Tabla(entidad);
        if (!existe)
        {
            var clave = VersionesModelo.Clave(entidad, p => p.PropertyInfo?.GetValue(destino));
            if (clave is not null)
                version.Alta(tabla, clave, VersionesModelo.Foto(entidad, p => p.PropertyInfo?.GetValue(destino)));
            return;
        }

        // Existing rows whose key text is longer than 40 characters, or that had no prior values
        // read, leave no change record.
        if (fila.Clave.Length > 40 || !previos.TryGetValue(fila.Clave, out var antes)) return;

        // i indexes both columnas and antes, since ValoresAsync built each array after the key
        // values in columnas order.
        for (var i = 0; i < columnas.Count; i++)
        {
            var prop = columnas[i];
            // columnas is the union of the batch's columns, so columns this row does not carry are
            // passed over.
            if (!fila.Valores.Keys.Any(k => k.Equals(NombreColumna(prop), StringComparison.OrdinalIgnoreCase)))
                continue;

            var columna = VersionesModelo.Columna(prop);
            var ahora = prop.PropertyInfo!.GetValue(destino);
            if (VersionesModelo.EsSecreto(columna))
            {
                // De un secreto solo queda constancia de que cambió, no del valor.
                if (!VersionesModelo.Iguales(antes[i], ahora))
                    version.Cambio(tabla, fila.Clave, columna, null, null, null, "*");
            }
            else if (!VersionesModelo.Iguales(antes[i], ahora) &&
                     VersionesModelo.Guardable(prop, antes[i], out var numeroAntes, out var textoAntes) &&
                     VersionesModelo.Guardable(prop, ahora, out var numeroAhora, out var textoAhora))
            {
                // A change is recorded only when the values differ and both the old and the new
                // value can be stored by VersionesModelo.Guardable.
                version.Cambio(tabla, fila.Clave, columna, numeroAntes, numeroAhora, textoAntes, textoAhora);
            }
        }
    }

    /// <summary>
    /// Los valores actuales de las columnas pedidas para cada clave, indexados por
    /// la clave en texto: de a 300 claves con clave simple, una consulta por clave
    /// con clave compuesta.
    /// </summary>
    private static async Task<Dictionary<string, object?[]>> ValoresAsync(
        DbContext db, IEntityType entidad, List<IProperty> columnas, List<string> claves)
    {
        // Results are keyed by the rebuilt key text using ordinal comparison, and AplicarAsync
        // looks them up with fila.Clave.
        var salida = new Dictionary<string, object?[]>(StringComparer.Ordinal);
        var pks = entidad.FindPrimaryKey()?.Properties;
        // Returns an empty result if any key property lacks a CLR property.
        if (pks is null || claves.Count == 0 || pks.Any(p => p.PropertyInfo is null)) return salida;

        var clr = entidad.ClrType;
        var param = Expression.Parameter(clr, "e");
        // Each row is projected into one object[] with the key values first and then the requested
        // columns: key Id plus Nombre and Precio gives [Id, Nombre, Precio].
        var campos = pks.Concat(columnas)
            .Select(p => (Expression)Expression.Convert(Expression.Property(param, p.PropertyInfo!), typeof(object)));
        var selector = Expression.Lambda(Expression.NewArrayInit(typeof(object), campos), param);

        var select = typeof(Queryable).GetMethods().First(m => m.Name == "Select" && m.GetParameters().Length == 2)
            .MakeGenericMethod(clr, typeof(object[]));
        var where = typeof(Queryable).GetMethods().First(m => m.Name == "Where" && m.GetParameters().Length == 2)
            .MakeGenericMethod(clr);
        var toList = typeof(EntityFrameworkQueryableExtensions).GetMethods()
            .First(m => m.Name == "ToListAsync" && m.GetParameters().Length == 2)
            .MakeGenericMethod(typeof(object[]));

        var filtros = new List<LambdaExpression>();
        // A single key gets one Contains filter per 300 keys; a composite key gets one equality
        // filter per key.
        if (pks.Count == 1)
        {
            var pk = pks[0].PropertyInfo!;
            var tipo = Nullable.GetUnderlyingType(pk.PropertyType) ?? pk.PropertyType;
            for (var i = 0; i < claves.Count; i += 300)
            {
                // The list has the non-nullable type, and keys that fail conversion are simply
                // left out.
                var lista = Activator.CreateInstance(typeof(List<>).MakeGenericType(tipo))!;
                var alta = lista.GetType().GetMethod("Add")!;
                foreach (var c in claves.Skip(i).Take(300))
                {
                    var valor = Convertir(pk.PropertyType, c);
                    if (valor is not null) alta.Invoke(lista, [valor]);
                }

                var contiene = lista.GetType().GetMethod("Contains", [tipo])!;
                Expression propiedad = Expression.Property(param, pk);
                // A nullable key property is converted to its underlying type so it matches the
                // list's Contains(T).
                if (propiedad.Type != tipo) propiedad = Expression.Convert(propiedad, tipo);
                filtros.Add(Expression.Lambda(Expression.Call(Expression.Constant(lista), contiene, propiedad), param));
            }
        }
        else
        {
            foreach (var clave in claves)
            {
                var partes = clave.Split('|');
                // Composite keys with the wrong number of '|' parts get no filter and therefore no
                // entry.
                if (partes.Length != pks.Count) continue;

                Expression? todo = null;
                for (var i = 0; i < pks.Count; i++)
                {
                    var prop = pks[i].PropertyInfo!;
                    var igual = Expression.Equal(Expression.Property(param, prop),
                        Expression.Constant(Convertir(prop.PropertyType, partes[i]), prop.PropertyType));
                    todo = todo is null ? igual : Expression.AndAlso(todo, igual);
                }
                filtros.Add(Expression.Lambda(todo!, param));
            }
        }

        // Each filter is its own round trip: Where, then the projection, then ToListAsync, all
        // invoked through reflection for the runtime type.
        foreach (var filtro in filtros)
        {
            var filtrado = where.Invoke(null, [Set(db, clr), filtro])!;
            var proyectado = select.Invoke(null, [filtrado, selector])!;
            var tarea = (Task)toList.Invoke(null, [proyectado, CancellationToken.None])!;
            await tarea;

            var filas = (List<object[]>)tarea.GetType().GetProperty("Result")!.GetValue(tarea)!;
            foreach (var fila in filas)
            {
                // The key text is rebuilt from trimmed values joined by '|', so it matches
                // fila.Clave only if the file wrote the key in that same form.
                var clave = string.Join('|', fila.Take(pks.Count).Select(v => VersionesModelo.Texto(v)?.Trim() ?? ""));
                salida[clave] = fila.Skip(pks.Count).ToArray();
            }
        }
        return salida;
    }

    private static async Task<string> ResolverSqlAsync(DbContext db, string texto)
    {
        // Only text written as SQL(...) is run: "SQL( SELECT 1 )" runs "SELECT 1"; anything else
        // is returned unchanged.
        if (!texto.StartsWith("SQL(", StringComparison.OrdinalIgnoreCase) || !texto.EndsWith(')'))
            return texto;
        var consulta = texto[4..^1].Trim();
        // "SQL()" resolves to an empty string, and Asignar then leaves the column untouched.
        if (consulta.Length == 0) return "";
        // The cast requires the context to be a SabioDbContext.SabioDbContext; any other DbContext
        // throws InvalidCastException here.
        return await ImportacionesMasivoEf.EjecutarEscalarAsync((SabioDbContext.SabioDbContext)db, consulta);
    }

    private static async Task<object?> BuscarAsync(DbContext db, IEntityType entidad, string clave)
    {
        // Assumes a primary key exists; ExistentesAsync only calls this after confirming one.
        var pkProps = entidad.FindPrimaryKey()!.Properties;
        var partes = clave.Split('|');
        if (partes.Length != pkProps.Count) return null;

        var clr = entidad.ClrType;
        var param = Expression.Parameter(clr, "e");
        Expression? todo = null;
        for (var i = 0; i < pkProps.Count; i++)
        {
            var prop = pkProps[i].PropertyInfo;
            if (prop is null) return null;
            var valor = Convertir(prop.PropertyType, partes[i]);
            // A non-empty key part that fails conversion means no record can match, so null is
            // returned without querying.
            if (valor is null && partes[i].Length > 0) return null;
            var igual = Expression.Equal(Expression.Property(param, prop), Expression.Constant(valor, prop.PropertyType));
            todo = todo is null ? igual : Expression.AndAlso(todo, igual);
        }
        var predicado = Expression.Lambda(todo!, param);

        var set = Set(db, clr);
        var where = typeof(Queryable).GetMethods().First(m => m.Name == "Where" && m.GetParameters().Length == 2)
            .MakeGenericMethod(clr);
        var filtrado = where.Invoke(null, [set, predicado])!;
        // Returns the first entity matching every key part, or null.
        return await PrimeroDeQueryAsync(clr, (IQueryable)filtrado);
    }

    /// <summary>
    /// Cuáles de las claves de la lista ya están en la tabla, con una sola consulta
    /// que filtra por la lista y trae solo la clave.
    /// </summary>
    private static async Task<List<string>> ListarClavesAsync(
        DbContext db, Type clr, PropertyInfo pk, List<string> claves)
    {
        // The list is built with the underlying type so that nullable and non-nullable keys are
        // handled the same way.
        var tipo = Nullable.GetUnderlyingType(pk.PropertyType) ?? pk.PropertyType;

        var lista = Activator.CreateInstance(typeof(List<>).MakeGenericType(tipo))!;
        var alta = lista.GetType().GetMethod("Add")!;
        foreach (var c in claves)
        {
            var valor = Convertir(pk.PropertyType, c);
            // Unconvertible keys are left out, while an empty key is still added to the list.
            if (valor is not null || c.Length == 0) alta.Invoke(lista, [valor]);
        }

        var param = Expression.Parameter(clr, "e");
        var contiene = lista.GetType().GetMethod("Contains", [tipo])!;
        var cuerpo = Expression.Call(Expression.Constant(lista), contiene, Expression.Property(param, pk));
        var predicado = Expression.Lambda(cuerpo, param);

        var where = typeof(Queryable).GetMethods().First(m => m.Name == "Where" && m.GetParameters().Length == 2)
            .MakeGenericMethod(clr);
        var filtrado = (IQueryable)where.Invoke(null, [Set(db, clr), predicado])!;

        var select = typeof(Queryable).GetMethods().First(m => m.Name == "Select" && m.GetParameters().Length == 2)
            .MakeGenericMethod(clr, pk.PropertyType);
        var proyeccion = Expression.Lambda(Expression.Property(param, pk), param);
        var claves2 = (IQueryable)select.Invoke(null, [filtrado, proyeccion])!;

        var toList = typeof(EntityFrameworkQueryableExtensions).GetMethods()
            .First(m => m.Name == "ToListAsync" && m.GetParameters().Length == 2)
            .MakeGenericMethod(pk.PropertyType);
        var tarea = (Task)toList.Invoke(null, [claves2, CancellationToken.None])!;
        await tarea;

        // The task's result is read through reflection, and each value becomes trimmed text, so
        // padded values such as "AB  " come back as "AB".
        var resultado = tarea.GetType().GetProperty("Result")!.GetValue(tarea)!;
        var salida = new List<string>();
        foreach (var v in (System.Collections.IEnumerable)resultado)
            salida.Add(v?.ToString()?.Trim() ?? "");
        return salida;
    }

    private static async Task<object?> PrimeroAsync(DbContext db, Type clr, PropertyInfo orden)
    {
        var param = Expression.Parameter(clr, "e");
        var porOrden = Expression.Lambda(Expression.Property(param, orden), param);
        // Ascending order on the given property, so the first row is the one with the lowest
        // value.
        var esOrden = typeof(Queryable).GetMethods().First(m => m.Name == "OrderBy" && m.GetParameters().Length == 2)
            .MakeGenericMethod(clr, orden.PropertyType);
        var ordenado = esOrden.Invoke(null, [Set(db, clr), porOrden])!;
        return await PrimeroDeQueryAsync(clr, (IQueryable)ordenado);
    }

    private static async Task<object?> PrimeroDeQueryAsync(Type clr, IQueryable query)
    {
        // Selects the FirstOrDefaultAsync(source, token) overload, the one without a predicate.
        var metodo = typeof(EntityFrameworkQueryableExtensions).GetMethods()
            .First(m => m.Name == "FirstOrDefaultAsync" && m.GetParameters().Length == 2 &&
                        m.GetParameters()[1].ParameterType == typeof(CancellationToken))
            .MakeGenericMethod(clr);
        var tarea = (Task)metodo.Invoke(null, [query, CancellationToken.None])!;
        await tarea;
        return tarea.GetType().GetProperty("Result")!.GetValue(tarea);
    }

    /// <summary>El DbSet&lt;T&gt; del contexto para un tipo que llega en runtime.</summary>
    private static IQueryable Set(DbContext db, Type clr)
    {
        // Calls the parameterless generic DbContext.Set<T>() for the runtime type.
        var set = typeof(DbContext).GetMethods().First(m => m.Name == "Set" && m.IsGenericMethod && m.GetParameters().Length == 0)
            .MakeGenericMethod(clr);
        return (IQueryable)set.Invoke(db, null)!;
    }

    /// <summary>
    /// Only the [Column] attribute is read; without it, the property name is used as the column
    /// name.
    /// </summary>
    private static string NombreColumna(IProperty propiedad) =>
        propiedad.PropertyInfo?.GetCustomAttribute<ColumnAttribute>()?.Name ?? propiedad.Name;

    /// <summary>
    /// Devuelve false si la clave no tiene tantas partes como la clave primaria:
    /// así la fila se salta en vez de guardarse con una clave equivocada.
    /// </summary>
    private static bool AsignarClave(IEntityType entidad, object destino, string clave)
    {
        var pks = entidad.FindPrimaryKey()!.Properties;
        var partes = clave.Split('|');
        if (partes.Length != pks.Count) return false;
        // The key parts are assigned in primary-key order, so the parts in the key text must
        // follow that same order.
        for (var i = 0; i < pks.Count; i++) Asignar(entidad, destino, NombreColumna(pks[i]), partes[i]);
        return true;
    }

    private static void Asignar(IEntityType entidad, object destino, string columna, string texto)
    {
        var propiedad = entidad.GetProperties()
            .FirstOrDefault(p => NombreColumna(p).Equals(columna, StringComparison.OrdinalIgnoreCase));
        var info = propiedad?.PropertyInfo;
        // Unknown columns and blank text leave the property as it is, so a blank cell never clears
        // a value.
        if (info is null || string.IsNullOrWhiteSpace(texto)) return;

        var valor = Convertir(info.PropertyType, texto);
        var tipo = Nullable.GetUnderlyingType(info.PropertyType) ?? info.PropertyType;
        // Text columns take the text as given; other types take only values that Convertir could
        // parse.
        if (valor is null && tipo != typeof(string)) return; // no se graba un texto no convertible sobre una columna que no es de texto

        info.SetValue(destino, valor);
    }

    /// <summary>
    /// En un registro adjuntado vacío, un valor igual al de por defecto no se ve
    /// como cambio: se marca la columna a mano cuando Asignar la grabó.
    /// </summary>
    private static void MarcarModificado(DbContext db, IEntityType entidad, object destino, string columna, string texto)
    {
        var propiedad = entidad.GetProperties()
            .FirstOrDefault(p => NombreColumna(p).Equals(columna, StringComparison.OrdinalIgnoreCase));
        var info = propiedad?.PropertyInfo;
        // These conditions mirror the ones in Asignar, so a column is marked only when Asignar
        // wrote it: an int cell of "0" on a stub already at 0 shows no difference to EF, yet it is
        // still marked modified.
        if (propiedad is null || info is null || string.IsNullOrWhiteSpace(texto)) return;
        var tipo = Nullable.GetUnderlyingType(info.PropertyType) ?? info.PropertyType;
        if (Convertir(info.PropertyType, texto) is null && tipo != typeof(string)) return;
        db.Entry(destino).Property(propiedad.Name).IsModified = true;
    }

    /// <summary>
    /// Dates are tried in this culture first, which reads the day before the month.
    /// </summary>
    private static readonly CultureInfo EsAr = CultureInfo.GetCultureInfo("es-AR");

    private static object? Convertir(Type tipoDeclarado, string texto)
    {
        var tipo = Nullable.GetUnderlyingType(tipoDeclarado) ?? tipoDeclarado;
        if (tipo == typeof(string)) return texto;
        // decimal, double and float all go through ImportacionesFormula.TryParse, and the decimal
        // result is cast for double and float.
        if (tipo == typeof(decimal) && ImportacionesFormula.TryParse(texto, out var d)) return d;
        if (tipo == typeof(double) && ImportacionesFormula.TryParse(texto, out var f)) return (double)f;
        if (tipo == typeof(float) && ImportacionesFormula.TryParse(texto, out var fl)) return (float)fl;
        // Integers use the invariant culture with no group separators, so "1.000" fails for int
        // and the column is left untouched.
        if (tipo == typeof(short) && short.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)) return s;
        if (tipo == typeof(int) && int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
        if (tipo == typeof(long) && long.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        if (tipo == typeof(DateTime) && DateTime.TryParse(texto, EsAr, DateTimeStyles.None, out var fechaAr)) return fechaAr;
        // Invariant culture is the fallback only when the es-AR parse fails.
        if (tipo == typeof(DateTime) && DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)) return fecha;
        // bool never fails: only "1", "S", "SI", "true" and "True" give true, and anything else,
        // including "si", gives false.
        if (tipo == typeof(bool)) return texto is "1" or "S" or "SI" or "true" or "True";
        // Any other type, such as Guid or byte, is not converted, and the cell is ignored.
        return null;
    }
}
