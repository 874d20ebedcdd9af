using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Comunes;
using SabioAPI.Services.Consola.Estructura;
using SabioAPI.Services.Consola.Estructura.Modelo;
using SabioDbContext.Esquema;

using static SabioAPI.Services.Esquema.ConversionModelo;

namespace SabioAPI.Services.Esquema;

/// <summary>La bajada: lo que en la base es más nuevo que el repo entra al repo. Las columnas que ya están no se
/// tocan: si la base les cambió un tipo o una nula, el modelo vuelve a mentir, pero cambiar una columna de tipo
/// con datos adentro sin mirar es perder datos – lo que no da seguro se avisa y se hace a mano.</summary>
public static partial class ImportacionModelo
{
    #region Ceremonia

    public static Resultado Importar(DataSet ds, string raizRepo)
    {
        List<string> traido = [];
        List<string> avisos = [];
        ImportarObjetos(ds, ConstruccionFirebird.CarpetaObjetos(raizRepo), traido, avisos);
        ImportarTablas(ds, raizRepo, traido, avisos);
        return new Resultado(traido, avisos);
    }

    public sealed record Resultado(List<string> Traido, List<string> Avisos);

    #endregion


    #region Los objetos de código

    /// <summary>Funciones, procedimientos y vistas están enteros en la base: si el que viene en el DataSet es
    /// distinto del archivo, el archivo se reemplaza (cada objeto nuevo entra solo); los que sobran se avisan.
    /// Las excepciones se agregan al Excepciones.sql.</summary>
    private static void ImportarObjetos(DataSet ds, string carpeta, List<string> traido, List<string> avisos)
    {
        DbSchemaModel esquema = SchemaSetProjector.FromDataSet(ds);
        Dictionary<string, IReadOnlyList<FuncionArgumentoInfo>> argsPorFuncion = esquema.FunctionArguments
            .GroupBy(a => a.Function)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<FuncionArgumentoInfo>)g.ToList());
        Dictionary<string, IReadOnlyList<ProcedimientoParametroInfo>> parametrosPorProcedimiento = esquema.ProcedureParameters
            .GroupBy(p => p.Procedure)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ProcedimientoParametroInfo>)g.ToList());
        Dictionary<string, IReadOnlyList<VistaColumnaInfo>> columnasPorVista = esquema.ViewColumns
            .GroupBy(c => c.View)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<VistaColumnaInfo>)g.ToList());

        // A las vistas se les agrega el COMMENT con la descripción que trae el diccionario.
        Dictionary<string, string> comentariosVistas = ds.Tables.Contains("Tables")
            ? ds.Tables["Tables"]!.Rows.Cast<DataRow>()
                .Where(r => Convert.ToString(r["TABLE_TYPE"]) == "VIEW")
                .Select(r => (
                    Convert.ToString(r["TABLE_NAME"])!.Trim(),
                    r.Table.Columns.Contains("DESCRIPTION") ? Convert.ToString(r["DESCRIPTION"]) : null))
                .Where(x => !string.IsNullOrWhiteSpace(x.Item2))
                .ToDictionary(x => x.Item1, x => x.Item2!, StringComparer.OrdinalIgnoreCase)
            : [];

        Dictionary<string, string> deseados = new(StringComparer.Ordinal);
        foreach (FuncionInfo function in esquema.Functions)
            deseados[$"Funciones/{function.Name}.sql"] = DdlScriptBuilder.CrearOModificarFuncion(function, argsPorFuncion.GetValueOrDefault(function.Name) ?? []);
        foreach (ProcedimientoInfo procedure in esquema.Procedures)
            deseados[$"Procedimientos/{procedure.Name}.sql"] = DdlScriptBuilder.CrearOModificarProcedimiento(procedure, parametrosPorProcedimiento.GetValueOrDefault(procedure.Name) ?? []);
        foreach (VistaInfo view in esquema.Views)
        {
            string sql = DdlScriptBuilder.CrearOModificarVista(view, columnasPorVista.GetValueOrDefault(view.Name) ?? []);
            if (comentariosVistas.TryGetValue(view.Name, out string? comentario))
                sql += $"\nCOMMENT ON VIEW {view.Name} IS '{comentario.Replace("'", "''")}';\n";
            deseados[$"Vistas/{view.Name}.sql"] = sql;
        }

        foreach (TriggerInfo trigger in esquema.Triggers)
            deseados[$"Triggers/{trigger.Name}.sql"] = DdlScriptBuilder.CrearOModificarTrigger(trigger);

        foreach ((string archivo, string sql) in deseados)
        {
            string ruta = Path.Combine(carpeta, archivo);
            // Line endings are brought to "\n" so files written on any platform compare and split
            // the same way in the helpers below.
            string deseado = sql.Replace("\r\n", "\n");
            bool existia = File.Exists(ruta);
            if (existia)
            {
                string enRepo = File.ReadAllText(ruta);
                // Comparación ignorando formato: la consulta sin comentarios y sin espacios es la pieza.
                if (Norm(SinComentariosDeVista(enRepo)) == Norm(SinComentariosDeVista(deseado))) continue;
                // En los archivos de vista el campo DESCRIPTION manda solo cuando todavía no es archivo: si la
                // consulta cambió, los COMMENT del repo se conservan (una descripción escrita a mano se respeta).
                if (archivo.StartsWith("Vistas/", StringComparison.Ordinal))
                    deseado = SinComentariosDeVista(deseado) + ComentariosDeVista(enRepo);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            File.WriteAllText(ruta, deseado);
            traido.Add((existia ? "objeto cambiado" : "objeto nuevo") + $": {archivo}");
        }

        // Los archivos del repo que ya no existen en la base: no se borran solos (un cambio en la base sin
        // respaldo no se lleva arriba), se avisan.
        foreach (string archivo in Directory.EnumerateFiles(carpeta, "*.sql", SearchOption.AllDirectories)
                     .Select(a => Path.GetRelativePath(carpeta, a).Replace('\\', '/')))
        {
            // Files at the top level of the folder, such as Excepciones.sql, have no '/' in their
            // relative path and are never reported as left over.
            if (archivo.Contains('/') && !deseados.ContainsKey(archivo))
                avisos.Add($"{archivo} está en el repo y no en la base: si se borró en la base, borralo a mano (la puesta al día nunca borra).");
        }

        // Las excepciones (mensajes de error de usuario) no están en triggers ni en procedimientos: van al
        // archivo Excepciones.sql.
        string archivoExcepciones = Path.Combine(carpeta, "Excepciones.sql");
        string excepciones = File.Exists(archivoExcepciones) ? File.ReadAllText(archivoExcepciones) : "";
        // An exception counts as existing only when its exact "CREATE EXCEPTION name" with a word
        // boundary already appears in the file, so running the import twice does not duplicate it
        // and a longer name that begins the same way does not hide a shorter one.
        foreach (ExcepcionInfo ex in esquema.Exceptions.Where(x => !Regex.IsMatch(excepciones, $@"CREATE EXCEPTION {Regex.Escape(x.Name)}\b")))
        {
            // Single quotes are doubled to keep the SQL string literal valid; the same escaping is
            // used for view comments.
            File.AppendAllText(archivoExcepciones, $"CREATE EXCEPTION {ex.Name} '{ex.Message.Replace("'", "''")}';\n");
            traido.Add($"excepción nueva: {ex.Name}");
        }
    }

    /// <summary>El archivo sin sus líneas COMMENT ON.</summary>
    private static string SinComentariosDeVista(string sql) =>
        string.Join("\n", sql.Split('\n').Where(l => !l.StartsWith("COMMENT ON ", StringComparison.Ordinal))).TrimEnd() + "\n";

    /// <summary>Las líneas COMMENT ON del archivo, para volver a ponerlas al final de la vista.</summary>
    private static string ComentariosDeVista(string sql)
    {
        List<string> comentarios = sql.Split('\n').Where(l => l.StartsWith("COMMENT ON ", StringComparison.Ordinal)).ToList();
        return comentarios.Count == 0 ? "" : "\n" + string.Join("\n", comentarios) + "\n";
    }

    /// <summary>Comparación sin formato: comentarios y espacios no cuentan (el SYSTEM_DEF y el archivo se
    /// formatean diferente).</summary>
    private static string Norm(string s) => Regex.Replace(
        Regex.Replace(Regex.Replace(s, @"/\*.*?\*/", " ", RegexOptions.Singleline), @"--[^\n]*", " "),
        @"\s+", " ").Trim().ToUpperInvariant();

    #endregion


    #region Las tablas en código

    /// <summary>Lo que está en la base y no en el código entra al código: las tablas nuevas van con todo lo que
    /// manda el diccionario (el mismo generador que crea las tablas), las columnas nuevas entran en cada tabla,
    /// cada una en el orden en que está en la base. Lo que está en el código y no en la base se avisa.</summary>
    private static void ImportarTablas(DataSet ds, string raiz, List<string> traido, List<string> avisos)
    {
        EstructuraBase baseDatos = ConversionModelo.Estructura.Leer(ds);
        string archivoModelo = Path.Combine(raiz, "BackEnd", "SabioDbContext", "DataModels.cs");
        string archivoContexto = Path.Combine(raiz, "BackEnd", "SabioDbContext", "SabioDbContext.cs");
        string modelo = File.ReadAllText(archivoModelo);
        string contexto = File.ReadAllText(archivoContexto);
        Dictionary<string, TablaFisica> enCodigo = ModeloEnCodigo.Tablas().ToDictionary(t => t.Nombre, StringComparer.OrdinalIgnoreCase);

        foreach ((string tabla, ConversionModelo.TablaBase deBase) in baseDatos.Tablas)
        {
            if (!enCodigo.TryGetValue(tabla, out TablaFisica? delCodigo))
            {
                // New classes and DbSets are inserted into the in-memory text one at a time; each
                // insert searches the text already updated by the earlier ones.
                modelo = InsertarClase(modelo, tabla, ClaseNueva(ds, deBase));
                contexto = InsertarDbSet(contexto, tabla, deBase.Descripcion);
                traido.Add($"tabla nueva: {tabla} ({deBase.Columnas.Count} columnas)");
                continue;
            }
            Dictionary<string, ColumnaFisica> columnasDelCodigo = delCodigo.Columnas.ToDictionary(c => c.Nombre, StringComparer.OrdinalIgnoreCase);
            foreach (ConversionModelo.ColumnaBase columna in deBase.Columnas)
            {
                if (!columnasDelCodigo.TryGetValue(columna.Nombre, out ColumnaFisica? delC))
                {
                    modelo = InsertarPropiedad(modelo, tabla, Propiedad(ds, deBase, columna));
                    traido.Add($"columna nueva: {tabla}.{columna.Nombre} ({columna.Tipo})");
                    continue;
                }
                // Types are compared ignoring spaces and case, so "VARCHAR (10)" and "varchar(10)"
                // count as equal. A real difference is only reported, never rewritten, because
                // changing the type of a column that holds data may lose it.
                if (!string.Equals(delC.TipoFirebird.Replace(" ", ""), columna.Tipo.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                    avisos.Add($"{tabla}.{columna.Nombre}: en la base es {columna.Tipo} y en el modelo {delC.TipoFirebird}. Cambialo a mano en DataModels.cs.");
            }
            foreach (ColumnaFisica sobra in delCodigo.Columnas.Where(c => deBase.Columnas.All(x => !string.Equals(x.Nombre, c.Nombre, StringComparison.OrdinalIgnoreCase))))
                avisos.Add($"{tabla}.{sobra.Nombre} está en el modelo y no en la base.");
            Comparar(tabla, "índices", delCodigo.Indices.Select(i => i.Nombre), deBase.Indices.Select(i => i.Nombre), avisos);
            Comparar(tabla, "foráneas", delCodigo.ClavesForaneas.Select(f => f.Nombre), deBase.Foraneas.Select(f => f.Nombre), avisos);
            Comparar(tabla, "únicas", delCodigo.ClavesUnicas.Select(u => u.Nombre), deBase.Unicas.Select(u => u.Nombre), avisos);
            Comparar(tabla, "chequeos", delCodigo.Chequeos.Select(x => x.Nombre), deBase.Chequeos.Select(x => x.Nombre), avisos);
        }

        // Both files are written once at the end, after every table has been applied to the text
        // kept in memory, so a failure partway through the loop leaves them as they were.
        File.WriteAllText(archivoModelo, modelo);
        File.WriteAllText(archivoContexto, contexto);
    }

    private static void Comparar(string tabla, string que, IEnumerable<string> modelo, IEnumerable<string> bas, List<string> avisos)
    {
        HashSet<string> enCodigo = modelo.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> enBase = bas.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string falta in enBase.Except(enCodigo))
            avisos.Add($"{tabla}: la base tiene {que} {falta} que el modelo no tiene. Agregalo con su atributo en DataModels.cs.");
        foreach (string sobra in enCodigo.Except(enBase))
            avisos.Add($"{tabla}: el modelo tiene {que} {sobra} que la base no tiene.");
    }

    /// <summary>La clase de una tabla que todavía no está en el código: el mismo molde que usa el generador de
    /// las tablas nuevas de un script (GeneradorDataObjects).</summary>
    private static string ClaseNueva(DataSet ds, TablaBase t)
    {
        StringBuilder s = new();
        if (!string.IsNullOrWhiteSpace(t.Descripcion))
        {
            s.Append($"/// <summary>\n/// Modelo que representa la tabla {t.Nombre}\n/// </summary>\n/// <remarks>\n");
            foreach (string l in t.Descripcion.Split(["\r\n", "\r", "\n"], StringSplitOptions.RemoveEmptyEntries).Where(l => l.Trim() != ""))
                s.Append($"/// {l.Trim()}\n");
            s.Append("/// </remarks>\n");
        }
        s.Append($"[Table(\"{t.Nombre}\")]\n");
        // A generator name is looked up only for a single-column primary key; composite or missing
        // keys pass an empty description.
        ColumnaBase? pk = t.ColumnasPk.Count == 1 ? t.Columnas.FirstOrDefault(c => c.Nombre == t.ColumnasPk[0]) : null;
        string gen = GeneradorDataObjects.GeneradorDeTabla(t.Nombre, pk?.Descripcion ?? "");
        // "Proximo" is the generator's default, so the attribute is only written when a different
        // generator applies.
        if (gen != "Proximo")
            s.Append($"[SabioPkGenerator(\"{gen}\")]\n");
        if (!string.IsNullOrEmpty(t.Descripcion))
            s.Append($"[Descripcion({Lit(t.Descripcion)})]\n");
        if (t.NombrePk != null)
            s.Append($"[ClavePrimaria({Lit(t.NombrePk)})]\n");
        foreach (UnicaBase u in t.Unicas)
            s.Append($"[ClaveUnica({Lit(u.Nombre)}, {Lit(string.Join(",", u.Columnas))}{(u.Indice != null ? ", Indice = " + Lit(u.Indice) : "")})]\n");
        foreach (ForaneaBase f in t.Foraneas)
            s.Append($"[ClaveForanea({Lit(f.Nombre)}, {Lit(string.Join(",", f.Columnas))}, {Lit(f.TablaReferida)}, {Lit(string.Join(",", f.ColumnasReferidas))}" +
                     $"{(f.AlBorrar != "RESTRICT" ? ", AlBorrar = " + Lit(f.AlBorrar) : "")}{(f.AlActualizar != "RESTRICT" ? ", AlActualizar = " + Lit(f.AlActualizar) : "")}" +
                     $"{(f.Indice != null ? ", Indice = " + Lit(f.Indice) : "")})]\n");
        foreach (IndiceBase i in t.Indices)
            s.Append($"[Indice({Lit(i.Nombre)}, {Lit(string.Join(",", i.Columnas))}" +
                     $"{(i.Unico ? ", Unico = true" : "")}{(i.Descendente ? ", Descendente = true" : "")}{(i.Inactivo ? ", Inactivo = true" : "")}" +
                     $"{(i.Expresion != null ? ", Expresion = " + Lit(i.Expresion) : "")})]\n");
        foreach (ChequeoBase c in t.Chequeos)
            s.Append($"[Chequeo({Lit(c.Nombre)}, {Lit(c.Condicion)})]\n");

        s.Append($"public class {FuncionesComunes.Proper(t.Nombre)}Model\n{{\n");
        foreach (ConversionModelo.ColumnaBase c in t.Columnas)
            s.Append(Propiedad(ds, t, c));
        s.Append("}\n\n");
        return s.ToString();
    }

    /// <summary>Una columna como propiedad del modelo: el bloque que dicta el cuerpo del proyecto (DES / TIP
    /// en la descripción), con Required / MaxLength / IsPrimaryKey derivados del código, y el ? del tipo
    /// nullable cuando la columna puede ser nula.</summary>
    private static string Propiedad(DataSet ds, ConversionModelo.TablaBase t, ConversionModelo.ColumnaBase c)
    {
        StringBuilder s = new();
        string des = GeneradorDataObjects.Extrae(c.Descripcion ?? "", "DES");
        if (des.Trim() != "")
        {
            s.Append("  /// <summary>\n");
            for (string resto = des; resto.Length > 0;)
            {
                // Description text is wrapped to lines of at most 80 characters, breaking at the
                // last space before the limit when there is one. Example: a 100-character text
                // with a space at position 70 gives a 70-character line and then the remaining 30.
                int corte = Math.Min(80, resto.Length);
                // The check ultimo > 0 means a word longer than 80 characters, or a space only at
                // position 0, is cut hard at 80 so the loop always makes progress.
                if (corte < resto.Length) { int ultimo = resto[..corte].LastIndexOf(' '); if (ultimo > 0) corte = ultimo; }
                s.Append("  /// ").Append(resto[..corte].Trim()).Append('\n');
                resto = corte >= resto.Length ? "" : resto[corte..].Trim();
            }
            s.Append("  /// </summary>\n");
        }
        bool esPk = t.ColumnasPk.Contains(c.Nombre, StringComparer.OrdinalIgnoreCase);
        ForaneaBase? fk = t.Foraneas.FirstOrDefault(f => f.Columnas.Contains(c.Nombre, StringComparer.OrdinalIgnoreCase));
        string tipoCs = TipoCsharp(c, c.Descripcion ?? "");
        if (esPk) s.Append("  [IsPrimaryKey]\n");
        if (c.NoNula) s.Append("  [Required]\n");
        int tamano = Tamano(ds, t.Nombre, c.Nombre);
        if (tipoCs == "string" && tamano > 0) s.Append($"  [MaxLength({tamano})]\n");
        s.Append($"  [Display(Name = \"{GeneradorDataObjects.Titulo(c.Descripcion ?? "", c.Nombre)}\")]\n");
        s.Append($"  [Column(\"{c.Nombre}\")]\n");
        // El atributo [Firebird("tipo")] trae el tipo de la base y manda sobre el del C#: solo se pone cuando
        // el tipo al que va a llegar el generador (el que deduce el tipo de C#) es otro.
        string? tipoDeducido = TipoDeducido(tipoCs, tamano);
        // The [Firebird] attribute is written whenever the type the generator would deduce differs
        // from the real one, ignoring spaces and case. Example: a string with size 40 deduces
        // VARCHAR(40), so a VARCHAR(40) column needs no attribute but a CHAR(40) column does.
        // Types with no deduction, such as decimal, always get it.
        if (tipoDeducido == null || !string.Equals(tipoDeducido.Replace(" ", ""), c.Tipo.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
            s.Append($"  [Firebird({Lit(c.Tipo)})]\n");
        if (c.Defecto != null) s.Append($"  [Defecto({Lit(c.Defecto)})]\n");
        if (!string.IsNullOrEmpty(c.Descripcion)) s.Append($"  [Descripcion({Lit(c.Descripcion)})]\n");
        if (fk != null)
        {
            int idx = fk.Columnas.FindIndex(x => string.Equals(x, c.Nombre, StringComparison.OrdinalIgnoreCase));
            // The referenced column is taken at the same position as this column within the
            // foreign key, so multi-column keys pair up column by column.
            s.Append($"  [IsForeignKey(Tabla = \"{fk.TablaReferida}\", Campo = \"{fk.ColumnasReferidas[idx]}\")]\n");
        }
        // Primary key columns never get the nullable '?', even when the database allows nulls.
        bool nullable = !c.NoNula && !esPk;
        s.Append($"  public {tipoCs}{(nullable ? "?" : "")} {FuncionesComunes.Proper(c.Nombre)} {{ get; set; }}\n");
        return s.ToString();
    }

    /// <summary>Qué tipo deduciría el generador a partir del tipo de C# de la propiedad (el que acaba de
    /// calcular el importador), para saber si el [Firebird("...")] trae el tipo de la columna del diccionario
    /// o si sobra.</summary>
    private static string? TipoDeducido(string tipoCsharp, int tamano) => tipoCsharp switch
    {
        "string" => tamano is > 0 and <= 32765 ? $"VARCHAR({tamano})" : "BLOB SUB_TYPE 1",
        "int" => "INTEGER",
        "short" or "bool" => "SMALLINT",
        "long" => "BIGINT",
        "DateTime" => "DATE",
        "TimeSpan" => "TIME",
        "double" => "DOUBLE PRECISION",
        "float" => "FLOAT",
        "byte[]" => "BLOB",
        _ => null,
    };

    /// <summary>El tipo de C# de una columna, a partir de su tipo de Firebird (en los dominios, el tipo del
    /// dominio).</summary>
    private static string TipoCsharp(ConversionModelo.ColumnaBase c, string descripcion)
    {
        // When the column type is a domain, the domain's underlying type decides the C# type;
        // otherwise the column type is used directly.
        string tipo = EsquemaFirebird.Dominios.FirstOrDefault(d => string.Equals(d.Nombre, c.Tipo, StringComparison.OrdinalIgnoreCase)).Definicion ?? c.Tipo;
        tipo = tipo.ToUpperInvariant();
        if (tipo.StartsWith("VARCHAR", StringComparison.Ordinal) || tipo.StartsWith("CHAR", StringComparison.Ordinal) || tipo.StartsWith("BLOB SUB_TYPE 1", StringComparison.Ordinal)) return "string";
        if (tipo.StartsWith("NUMERIC", StringComparison.Ordinal) || tipo.StartsWith("DECIMAL", StringComparison.Ordinal)) return "decimal";
        // A SMALLINT becomes bool only when the TIP tag in the description says BOOLEAN.
        if (tipo.StartsWith("SMALLINT", StringComparison.Ordinal)) return GeneradorDataObjects.Extrae(descripcion, "TIP").Equals("BOOLEAN", StringComparison.OrdinalIgnoreCase) ? "bool" : "short";
        if (tipo.StartsWith("INTEGER", StringComparison.Ordinal)) return "int";
        if (tipo.StartsWith("BIGINT", StringComparison.Ordinal)) return "long";
        if (tipo.StartsWith("DATE", StringComparison.Ordinal) || tipo.StartsWith("TIMESTAMP", StringComparison.Ordinal)) return "DateTime";
        // This test must follow the DATE/TIMESTAMP one, because "TIMESTAMP" also starts with
        // "TIME".
        if (tipo.StartsWith("TIME", StringComparison.Ordinal)) return "TimeSpan";
        if (tipo.StartsWith("DOUBLE", StringComparison.Ordinal)) return "double";
        if (tipo.StartsWith("FLOAT", StringComparison.Ordinal)) return "float";
        if (tipo.StartsWith("BLOB", StringComparison.Ordinal)) return "byte[]";
        return "string";
    }

    /// <summary>El largo de la columna según el COLUMN_SIZE del diccionario (0 si no lo da).</summary>
    private static int Tamano(DataSet ds, string tabla, string columna) => ds.Tables["Columns"]!.Rows.Cast<DataRow>()
        .Where(r => Convert.ToString(r["TABLE_NAME"])!.Trim() == tabla && Convert.ToString(r["COLUMN_NAME"])!.Trim() == columna)
        .Select(r => int.TryParse(Convert.ToString(r["COLUMN_SIZE"], System.Globalization.CultureInfo.InvariantCulture), out int t) ? t : 0)
        .FirstOrDefault();

    /// <summary>El modelo guarda las clases en orden alfabético por tabla: cada tabla nueva entra antes de la
    /// primera clase que sigue en el orden (al final si no hay ninguna).</summary>
    private static string InsertarClase(string modelo, string tabla, string clase)
    {
        foreach (Match modelClase in TablaRegex().Matches(modelo))
        {
            if (string.CompareOrdinal(modelClase.Groups[1].Value, tabla) > 0)
            {
                int inicio = modelClase.Index;
                // LastIndexOf searching backward from the start of the next class finds the
                // "\n}\n" that closes the previous class; the new class goes right after it, so it
                // lands above any comments or attributes that belong to the next class. With no
                // such closing the insert falls back to the [Table] line itself.
                int cierre = modelo.LastIndexOf("\n}\n", inicio, StringComparison.Ordinal);
                int insertarEn = cierre < 0 ? inicio : cierre + 3;
                while (insertarEn < inicio && modelo[insertarEn] == '\n') insertarEn++;
                return modelo[..insertarEn] + clase + modelo[insertarEn..];
            }
        }
        // When no existing table sorts after the new one, the class is appended at the end with
        // exactly one blank line before it, however many trailing newlines the file had.
        return modelo.TrimEnd('\n') + "\n\n" + clase;
    }

    /// <summary>La columna nueva entra al final de la clase de la tabla (que siempre termina con '}' en
    /// columna 0).</summary>
    private static string InsertarPropiedad(string modelo, string tabla, string propiedad)
    {
        Match clase = Regex.Match(modelo, @"\[Table\(""" + Regex.Escape(tabla) + @"""\)\]", RegexOptions.IgnoreCase);
        // The property is inserted just after the "\n" that precedes the class's closing '}', so
        // the new line sits before the brace. This relies on the class ending with '}' in column 0.
        int cierre = modelo.IndexOf("\n}", clase.Index, StringComparison.Ordinal);
        return modelo[..(cierre + 1)] + propiedad + modelo[(cierre + 1)..];
    }

    /// <summary>Las tablas del contexto están en orden alfabético por nombre del modelo: la nueva entra antes de
    /// la primera que la sigue (al final de la región si no hay ninguna). Lleva un comentario de resumen con la
    /// primera línea de la descripción de la tabla.</summary>
    private static string InsertarDbSet(string contexto, string tabla, string? descripcion)
    {
        string clase = FuncionesComunes.Proper(tabla);
        string? resumen = descripcion?.Split(["\r\n", "\r", "\n"], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
        // A summary longer than 80 characters is cut to 77 plus "...", exactly 80, so the
        // generated line length stays bounded.
        if (resumen != null && resumen.Length > 80) resumen = resumen[..77] + "...";
        string nuevo = (resumen != null ? $"        /// <summary>{resumen}</summary>\n" : "") +
                       $"        public virtual DbSet<{clase}Model> {clase} {{ get; set; }}\n";
        foreach (Match m in DbSetRegex().Matches(contexto))
        {
            // DbSet property names are in Proper case while table names come in upper case, so the
            // name is upper-cased before the ordinal comparison to keep the alphabetical order
            // consistent.
            if (string.CompareOrdinal(m.Groups[1].Value.ToUpperInvariant(), tabla) > 0)
            {
                int inicioLinea = contexto.LastIndexOf('\n', m.Index) + 1;
                // The line before the matched DbSet is examined because it may hold that
                // property's summary; inserting above it keeps the summary attached to its own
                // property.
                int lineaAnterior = contexto.LastIndexOf('\n', inicioLinea - 2) + 1;
                int insertarEn = contexto[lineaAnterior..inicioLinea].TrimStart().StartsWith("/// <summary>", StringComparison.Ordinal) ? lineaAnterior : inicioLinea;
                return contexto[..insertarEn] + nuevo + contexto[insertarEn..];
            }
        }
        // With no later DbSet the new one goes just before the first "        #endregion", so this
        // assumes the DbSet region is the first region closed with eight-space indentation.
        int finRegion = contexto.IndexOf("        #endregion", StringComparison.Ordinal);
        return contexto[..finRegion] + nuevo + contexto[finRegion..];
    }

    [GeneratedRegex(@"^\[Table\(""(\w+)""\)\]$", RegexOptions.Multiline)]
    private static partial Regex TablaRegex();

    [GeneratedRegex(@"public virtual DbSet<\w+Model> (\w+) \{ get; set; \}")]
    private static partial Regex DbSetRegex();
    #endregion
}
