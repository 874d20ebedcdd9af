using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using SabioAPI.Services.Consola.Estructura;
using SabioAPI.Services.Consola.Estructura.Modelo;
using SabioDbContext.Esquema;

namespace SabioAPI.Services.Esquema;

/// <summary>
/// Convierte la base de datos (un <c>DataSet</c> que llega de Firebird vía la API) en las fuentes del modelo: el texto
/// de los data models con sus atributos a mano y los scripts de lo demás (funciones, procedimientos, vistas, triggers,
/// excepciones, dominios, generadores y permisos).
/// </summary>
public static class ConversionModelo
{
  /// <summary>Lo que se entrega: los fuentes (el texto nuevo, no ficheros) y las diferencias a revisar.</summary>
  /// <param name="Objetos">Los scripts, por su ruta en la carpeta de la base.</param>
  public sealed record Resultado(string DataModels, string EsquemaFirebird,
    IReadOnlyDictionary<string, string> Objetos, List<string> Avisos);

  /// <summary>Las tablas de la base y lo que no es de una tabla (vistas, dominios y generadores).</summary>
  internal sealed class EstructuraBase
  {
    /// <summary>Las tablas, por nombre.</summary>
    public SortedDictionary<string, TablaBase> Tablas { get; } = new(StringComparer.Ordinal);

    /// <summary>Los comentarios de las vistas, por nombre.</summary>
    public Dictionary<string, string> DescripcionVistas { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Los comentarios de las columnas de las vistas, por vista y columna.</summary>
    public Dictionary<(string Vista, string Columna), string> DescripcionColumnasVistas { get; } = [];

    /// <summary>Los dominios sin prefijo de sistema, con el tipo como va en el DDL, en el orden de la base.</summary>
    public List<(string Nombre, string Tipo)> Dominios { get; } = [];

    /// <summary>Los generadores de la base, sin los de sistema ni los de los talonarios.</summary>
    public List<string> Generadores { get; } = [];
  }

  /// <summary>Una tabla, con lo justo para convertirla.</summary>
  internal sealed class TablaBase
  {
    public string Nombre { get; init; } = "";

    /// <summary>El comentario de la tabla, o nada si no lo tiene.</summary>
    public string? Descripcion { get; set; }

    /// <summary>El nombre de la clave primaria, o nada si no la tiene.</summary>
    public string? NombrePk { get; set; }

    /// <summary>Las columnas, en el orden de la definición.</summary>
    public List<ColumnaBase> Columnas { get; } = [];

    /// <summary>Las columnas de la clave, en su orden.</summary>
    public List<string> ColumnasPk { get; } = [];

    /// <summary>Las claves foráneas, con su nombre, sus columnas, la tabla y las columnas referidas y las acciones.</summary>
    public List<ForaneaBase> Foraneas { get; } = [];

    /// <summary>Las claves únicas (con las columnas de su índice cuando lo tienen) y el nombre del índice si difiere.</summary>
    public List<UnicaBase> Unicas { get; } = [];

    /// <summary>Los índices que no son de una clave.</summary>
    public List<IndiceBase> Indices { get; } = [];

    /// <summary>Los checks con nombre de la tabla.</summary>
    public List<ChequeoBase> Chequeos { get; } = [];
  }

  /// <summary>Una columna de una tabla, con lo que la base dice de ella.</summary>
  /// <param name="Tipo">El tipo como va en el DDL de Firebird, o el nombre del dominio cuando la columna usa uno.</param>
  /// <param name="Defecto">El valor por defecto, sin la palabra <c>DEFAULT</c>, o nada si no tiene.</param>
  internal sealed record ColumnaBase(string Nombre, string Tipo, bool NoNula, string? Defecto,
    string? Descripcion);

  /// <param name="Indice">El nombre del índice, solo cuando difiere del de la clave.</param>
  internal sealed record ForaneaBase(string Nombre, List<string> Columnas, string TablaReferida,
    List<string> ColumnasReferidas, string AlBorrar, string AlActualizar, string? Indice);

  internal sealed record UnicaBase(string Nombre, List<string> Columnas, string? Indice);

  internal sealed record IndiceBase(string Nombre, List<string> Columnas, bool Unico, bool Descendente,
    bool Inactivo, string? Expresion);

  internal sealed record ChequeoBase(string Nombre, string Condicion);

  /// <summary>Los prefijos de los objetos de sistema de Firebird.</summary>
  private static readonly string[] Sistema = ["RDB$", "MON$", "SEC$"];

  /// <summary>
  /// Only a line that holds exactly [Table("X")], with no indentation, counts as a table. A [Table]
  /// that shares its line with other text or uses named arguments is not recognised, and its class
  /// gets no attributes.
  /// </summary>
  private static readonly Regex _tabla = new("^\\[Table\\(\"(\\w+)\"\\)\\]$", RegexOptions.Compiled);
  /// <summary>
  /// A column must be an indented line with only [Column("X")]. Properties written in any other
  /// form get no attributes.
  /// </summary>
  private static readonly Regex _columna = new("^\\s+\\[Column\\(\"(\\w+)\"\\)\\]$", RegexOptions.Compiled);

  /// <summary>
  /// Convierte la base que trae el <c>DataSet</c> en el texto nuevo de los data models y los scripts, y devuelve las
  /// diferencias entre las tablas de la base y las clases del modelo.
  /// </summary>
  public static Resultado Convertir(DataSet ds, string dataModels)
  {
    List<string> avisos = [];
    EstructuraBase estructura = Estructura.Leer(ds);

    Dictionary<string, Type> clases =
      SabioDbContext.Esquema.ModeloEnCodigo.Clases().ToDictionary(SabioDbContext.Esquema.ModeloEnCodigo.NombreTabla,
        StringComparer.OrdinalIgnoreCase);

    // The table names of the base come in ordinal order. The model is matched while ignoring case,
    // so a difference in case alone produces no warning.
    foreach (string tabla in estructura.Tablas.Keys.Where(t => !clases.ContainsKey(t)))
    {
      avisos.Add($"La tabla {tabla} está en la base y no en el modelo.");
    }

    foreach (string tabla in clases.Keys.Where(t => !estructura.Tablas.ContainsKey(t)))
    {
      avisos.Add($"La clase de {tabla} está en el modelo y no en la base.");
    }

    Dictionary<string, List<string>> clase = new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, List<string>> propiedad = new(StringComparer.OrdinalIgnoreCase);

    foreach ((string tabla, TablaBase basetabla) in estructura.Tablas)
    {
      // Tables that exist only in the base were already reported above. They get no attributes
      // because there is no class to put them on.
      if (!clases.TryGetValue(tabla, out Type? clasetabla)) continue;

      clase[tabla] = AtributosDeClase(basetabla, clasetabla, avisos);

      Dictionary<string, ColumnaBase> columnas =
        basetabla.Columnas.ToDictionary(c => c.Nombre, StringComparer.OrdinalIgnoreCase);

      IReadOnlyList<PropertyInfo> propiedades = SabioDbContext.Esquema.ModeloEnCodigo.Propiedades(clasetabla);

      foreach (PropertyInfo p in propiedades)
      {
        string nombre = SabioDbContext.Esquema.ModeloEnCodigo.NombreColumna(p);

        if (!columnas.TryGetValue(nombre, out ColumnaBase? c))
        {
          avisos.Add($"{tabla}.{nombre} está en el modelo y no en la base.");
          continue;
        }

        propiedad[$"{tabla}.{nombre}"] = AtributosDePropiedad(tabla, c, p, avisos);
      }

      // This is the reverse of the loop above. A column that no property names is reported but is
      // otherwise left alone.
      foreach (ColumnaBase c in basetabla.Columnas.Where(c => propiedades.All(p =>
                 !string.Equals(SabioDbContext.Esquema.ModeloEnCodigo.NombreColumna(p), c.Nombre,
                   StringComparison.OrdinalIgnoreCase))))
      {
        avisos.Add($"{tabla}.{c.Nombre} está en la base y no en el modelo.");
      }

      // Only the columns present in both places are compared. For example, if the model has A,B,X
      // and the base has B,A, X is dropped and A,B differs from B,A, so the order warning is
      // raised.
      List<string> ordenModelo = propiedades.Select(SabioDbContext.Esquema.ModeloEnCodigo.NombreColumna)
        .Where(columnas.ContainsKey).ToList();
      List<string> ordenBase = basetabla.Columnas.Select(c => c.Nombre).Where(n =>
        ordenModelo.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
      if (!ordenModelo.SequenceEqual(ordenBase, StringComparer.OrdinalIgnoreCase))
      {
        avisos.Add($"{tabla}: las columnas están en otro orden que en la base.");
      }
    }

    return new(Insertar(dataModels, clase, propiedad), EsquemaFirebirdCs(estructura),
      Objetos(ds, estructura), avisos);
  }

  /// <summary>Los atributos encima de la clase que dicen lo mismo que la base, y avisa de la clave distinta a mano.</summary>
  private static List<string> AtributosDeClase(TablaBase t, Type clase, List<string> avisos)
  {
    List<string> a = [];

    if (!string.IsNullOrEmpty(t.Descripcion))
    {
      a.Add("[Descripcion(" + Lit(t.Descripcion) + ")]");
    }

    if (t.NombrePk is not null)
    {
      IReadOnlyList<string> columnasClase =
        SabioDbContext.Esquema.ModeloEnCodigo.ColumnasMarcadasPk(clase);
      // If the columns marked [IsPrimaryKey] already give the key in its order, only the name is
      // written. Otherwise Columnas states the order of the base, so the generated key keeps that
      // order.
      a.Add(columnasClase.SequenceEqual(t.ColumnasPk, StringComparer.OrdinalIgnoreCase)
        ? "[ClavePrimaria(" + Lit(t.NombrePk) + ")]"
        : $"[ClavePrimaria({Lit(t.NombrePk)}, Columnas = {Lit(string.Join(",", t.ColumnasPk))})]");

      // The warning compares the columns while ignoring order. A key with the right columns in a
      // different order gets the Columnas argument but no warning.
      if (!columnasClase.Order(StringComparer.OrdinalIgnoreCase).SequenceEqual(
            t.ColumnasPk.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase))
      {
        avisos.Add($"{t.Nombre}: [IsPrimaryKey] ({string.Join(",", columnasClase)}) no son las columnas " +
                   $"de la clave ({string.Join(",", t.ColumnasPk)}).");
      }
    }

    foreach (UnicaBase u in t.Unicas)
    {
      a.Add($"[ClaveUnica({Lit(u.Nombre)}, {Lit(string.Join(",", u.Columnas))}" +
            $"{(u.Indice is null ? "" : ", Indice = " + Lit(u.Indice))})]");
    }

    foreach (ForaneaBase f in t.Foraneas)
    {
      StringBuilder extra = new();
      // RESTRICT is treated as the default action and is left out. Any other text from the base,
      // including an empty one, is written as is.
      if (f.AlBorrar != "RESTRICT") extra.Append($", AlBorrar = {Lit(f.AlBorrar)}");
      if (f.AlActualizar != "RESTRICT") extra.Append($", AlActualizar = {Lit(f.AlActualizar)}");
      if (f.Indice is not null) extra.Append($", Indice = {Lit(f.Indice)}");
      a.Add($"[ClaveForanea({Lit(f.Nombre)}, {Lit(string.Join(",", f.Columnas))}, " +
            $"{Lit(f.TablaReferida)}, {Lit(string.Join(",", f.ColumnasReferidas))}{extra})]");
    }

    foreach (IndiceBase i in t.Indices)
    {
      StringBuilder extra = new();
      if (i.Unico) extra.Append(", Unico = true");
      if (i.Descendente) extra.Append(", Descendente = true");
      if (i.Inactivo) extra.Append(", Inactivo = true");
      if (i.Expresion is not null) extra.Append($", Expresion = {Lit(i.Expresion)}");
      a.Add($"[Indice({Lit(i.Nombre)}, {Lit(string.Join(",", i.Columnas))}{extra})]");
    }

    foreach (ChequeoBase c in t.Chequeos)
    {
      a.Add($"[Chequeo({Lit(c.Nombre)}, {Lit(c.Condicion)})]");
    }

    return a;
  }

  /// <summary>Los atributos de una columna redundantes con la base, y el aviso de lo que duplican a mano.</summary>
  private static List<string> AtributosDePropiedad(string tabla, ColumnaBase c, PropertyInfo p, List<string> avisos)
  {
    List<string> a = [];

    string? porCodigo;
    // A property whose type has no Firebird equivalent counts as different, so the type of the
    // base is always written explicitly.
    try { porCodigo = SabioDbContext.Esquema.ModeloEnCodigo.TipoFirebird(p); }
    catch (InvalidOperationException) { porCodigo = null; }
    // Spaces and case are ignored, so "NUMERIC(18, 2)" and "numeric(18,2)" count as equal and need
    // no [Firebird].
    if (porCodigo is null || Compacto(porCodigo) != Compacto(c.Tipo))
    {
      a.Add("  [Firebird(" + Lit(c.Tipo) + ")]");
    }

    if (c.Defecto is not null)
    {
      a.Add("  [Defecto(" + Lit(c.Defecto) + ")]");
    }

    if (!string.IsNullOrEmpty(c.Descripcion))
    {
      a.Add("  [Descripcion(" + Lit(c.Descripcion) + ")]");
    }

    bool porCodigoRequerido = p.GetCustomAttribute<System.ComponentModel.DataAnnotations.RequiredAttribute>() is not null;
    // Here [Required] is what stands for NOT NULL. A difference is only reported, and no attribute
    // is added.
    if (porCodigoRequerido != c.NoNula)
    {
      avisos.Add($"{tabla}.{c.Nombre}: en la base {(c.NoNula ? "es NOT NULL" : "admite nulos")} y en el modelo " +
                 $"{(porCodigoRequerido ? "tiene" : "no tiene")} [Required].");
    }

    return a;
  }

  /// <summary>Pone los atributos después de la línea de la tabla o de la columna a la que corresponden.</summary>
  private static string Insertar(string texto, Dictionary<string, List<string>> clases,
    Dictionary<string, List<string>> propiedades)
  {
    // The extra capacity is only a reserve for the added attributes. The StringBuilder grows on
    // its own if they need more.
    StringBuilder sb = new(texto.Length + 400000);
    string? tabla = null;
    bool keyless = false;

    foreach (string lineaCruda in texto.Split('\n'))
    {
      string linea = lineaCruda.TrimEnd('\r');
      // Each raw line is copied first, so the attributes for a line go after it. They end in "\n",
      // not in "\r\n", even when the input uses CRLF.
      sb.Append(lineaCruda).Append('\n'); // el texto se devuelve igual; las líneas se recorren sin el "\r"

      // A [Keyless] line only counts when it stands alone with no indentation. Any other form is
      // treated as an ordinary line.
      if (linea == "[Keyless]")
      {
        keyless = true;
        continue;
      }

      Match t = _tabla.Match(linea);
      if (t.Success)
        {
          // A table under [Keyless] gets no attributes, and neither do its columns, because tabla
          // stays null until the next [Table]. The flag is cleared at the next [Table], so it
          // applies to one class only.
          tabla = keyless ? null : t.Groups[1].Value;
          keyless = false;
          if (tabla is not null && clases.TryGetValue(tabla, out List<string>? atributos))
            foreach (string a in atributos)
              sb.Append(a).Append('\n');
          continue;
        }

      // Column lines found before the first table, or inside a keyless table, are skipped. This
      // keeps a column with the same name in another class from picking up attributes.
      if (tabla is null) continue;

      Match col = _columna.Match(linea);
      // The key is "TABLA.COLUMNA" as it appears in the text, and the dictionary ignores case, so
      // it matches the key built in Convertir even if the case differs.
      if (col.Success && propiedades.TryGetValue($"{tabla}.{col.Groups[1].Value}", out List<string>? atributos2))
        foreach (string a in atributos2)
          sb.Append(a).Append('\n');
    }

    // Removes only the '\n' added after the last split piece, so the output ends exactly as the
    // input did. If the input ends in '\n', Split yields a final empty piece and the text still
    // ends in a single '\n'. Split always yields at least one piece, so there is always a
    // character to remove.
    sb.Length--; // el último salto sobraba

    return sb.ToString();
  }

  /// <summary>El fuente <c>EsquemaFirebird.cs</c>, con los dominios y los generadores de la base.</summary>
  private static string EsquemaFirebirdCs(EstructuraBase e)
  {
    StringBuilder sb = new();
    sb.Append("""
              namespace SabioDbContext.Esquema;

              /// <summary>
              /// Lo de la base Firebird del modelo que no es de una tabla: los dominios (tipos con nombre que usan las columnas
              /// y los procedimientos) y los generadores. Los objetos con código (funciones, procedimientos, vistas, triggers y
              /// excepciones) están en <c>Objetos/Firebird</c>.
              /// </summary>
              public static class EsquemaFirebird
              {
                /// <summary>Los dominios, con el tipo como va en el DDL de Firebird.</summary>
                public static readonly IReadOnlyList<(string Nombre, string Tipo)> Dominios =
                [

              """);

    foreach ((string Nombre, string Tipo) in e.Dominios)
    {
      sb.Append($"    ({Lit(Nombre)}, {Lit(Tipo)}),\n");
    }

    sb.Append("""
                ];

                /// <summary>
                /// Los generadores (secuencias). Los de los talonarios (<c>GEN_TAL…</c>) los crea la API al dar de alta cada
                /// talonario y no van acá.
                /// </summary>
                public static readonly IReadOnlyList<string> Generadores =
                [

              """);

    foreach (string g in e.Generadores)
    {
      sb.Append($"    {Lit(g)},\n");
    }

    sb.Append("  ];\n}\n");

    return sb.ToString();
  }

  /// <summary>Los scripts, con su ruta en la carpeta de la base, pedidos al projector de la consola.</summary>
  private static Dictionary<string, string> Objetos(DataSet data, EstructuraBase estructura)
  {
    DbSchemaModel m = SchemaSetProjector.FromDataSet(data);
    Dictionary<string, string> sql = new(StringComparer.Ordinal);

    StringBuilder exc = new("-- Excepciones de la base (las lanzan los procedimientos y triggers).\n");
    foreach (var x in m.Exceptions.OrderBy(x => x.Name, StringComparer.Ordinal))
    {
      // Single quotes are doubled so the message stays a valid SQL string literal. For example,
      // "can't" becomes 'can''t'.
      exc.Append($"CREATE EXCEPTION {x.Name} '{x.Message.Replace("'", "''")}';\n");
    }

    sql["Excepciones.sql"] = exc.ToString();

    // If a function has no rows, it gets an empty list and is still scripted. If two functions
    // share a name, they share the same arguments.
    var argumentos = m.FunctionArguments.GroupBy(a => a.Function)
      .ToDictionary(g => g.Key, g => (IReadOnlyList<FuncionArgumentoInfo>)g.ToList());
    foreach (var f in m.Functions)
    {
      sql["Funciones/" + f.Name + ".sql"] = Normalizar(
        DdlScriptBuilder.CrearOModificarFuncion(f,
          argumentos.GetValueOrDefault(f.Name) ?? Array.Empty<FuncionArgumentoInfo>()));
    }

    var parametros = m.ProcedureParameters.GroupBy(p => p.Procedure)
      .ToDictionary(g => g.Key, g => (IReadOnlyList<ProcedimientoParametroInfo>)g.ToList());
    foreach (var p in m.Procedures)
    {
      sql["Procedimientos/" + p.Name + ".sql"] = Normalizar(
        DdlScriptBuilder.CrearOModificarProcedimiento(p,
          parametros.GetValueOrDefault(p.Name) ?? Array.Empty<ProcedimientoParametroInfo>()));
    }

    var columnas = m.ViewColumns.GroupBy(c => c.View)
      .ToDictionary(g => g.Key, g => (IReadOnlyList<VistaColumnaInfo>)g.ToList());
    foreach (var v in m.Views)
    {
      StringBuilder sbv = new(Normalizar(
        DdlScriptBuilder.CrearOModificarVista(v, columnas.GetValueOrDefault(v.Name) ?? Array.Empty<VistaColumnaInfo>())));
      // The comments go after the script of the view. Since the dictionary ignores case, the name
      // taken from the projector may differ from the base in case.
      if (estructura.DescripcionVistas.TryGetValue(v.Name, out string? descripcion))
      {
        sbv.Append($"\nCOMMENT ON VIEW {v.Name} IS '{descripcion.Replace("'", "''")}';\n");
      }

      // Here the name of the view must match exactly in case, unlike the description of the view
      // above.
      foreach ((string columna, string comentario) in estructura.DescripcionColumnasVistas
                 .Where(p => p.Key.Vista == v.Name)
                 .Select(p => (p.Key.Columna, p.Value)))
      {
        sbv.Append($"COMMENT ON COLUMN {v.Name}.{columna} IS '{comentario.Replace("'", "''")}';\n");
      }

      sql["Vistas/" + v.Name + ".sql"] = sbv.ToString();
    }

    foreach (var t in m.Triggers)
    {
      sql["Triggers/" + t.Name + ".sql"] = Normalizar(DdlScriptBuilder.CrearOModificarTrigger(t));
    }

    sql["Permisos.sql"] = Permisos(data, m);

    return sql;
  }

  /// <summary>Los GRANT de la base, ordenados, sin los de SYSDBA ni los de objetos de sistema.</summary>
  private static string Permisos(DataSet data, DbSchemaModel m)
  {
    // If an object appears as more than one kind, the last kind assigned wins, in the order
    // procedures, functions, views, triggers.
    Dictionary<string, string> tipo = new(StringComparer.OrdinalIgnoreCase);
    foreach (var p in m.Procedures) tipo[p.Name] = "PROCEDURE";
    foreach (var f in m.Functions) tipo[f.Name] = "FUNCTION";
    foreach (var v in m.Views) tipo[v.Name] = "VIEW";
    foreach (var t in m.Triggers) tipo[t.Name] = "TRIGGER";

    // A SortedSet gives stable output in ordinal order and drops repeated GRANTs, for example the
    // same privilege read from both the table and view collections.
    SortedSet<string> lineas = new(StringComparer.Ordinal);
    void agregar(string coleccion, string columnaObjeto, string? clase)
    {
      if (!data.Tables.Contains(coleccion)) return;
      foreach (DataRow r in data.Tables[coleccion]!.Rows)
      {
        string objeto = Texto(r, columnaObjeto);
        string destino = Texto(r, "GRANTEE");
        // Rows with an empty grantee are skipped, as are SYSDBA and objects whose name starts with
        // a system prefix. The prefix check is case-sensitive.
        if (destino is "SYSDBA" or "" || Sistema.Any(objeto.StartsWith)) continue;
        string privilegio = Texto(r, "PRIVILEGE") switch { "S" => "SELECT", "I" => "INSERT", "U" => "UPDATE",
          "D" => "DELETE", "R" => "REFERENCES", "X" => "EXECUTE", var otro => otro };
        // A grantee that is a known procedure, function, view or trigger is written with its kind.
        // Any other grantee that is not PUBLIC is taken to be a user.
        string a = tipo.TryGetValue(destino, out string? dt) ? dt + " " + destino :
          destino == "PUBLIC" ? "PUBLIC" : "USER " + destino;
        string el = clase is null ? objeto : clase + " " + objeto;
        // The grant option may come as "1" or as a boolean printed as text. Any other value means
        // no option.
        string opcion = Texto(r, "WITH_GRANT") is "1" or "true" or "True" ? " WITH GRANT OPTION" : "";
        lineas.Add($"GRANT {privilegio} ON {el} TO {a}{opcion};");
      }
    }
    agregar("TablePrivileges", "TABLE_NAME", null);
    agregar("ViewPrivileges", "VIEW_NAME", null);
    agregar("ProcedurePrivileges", "PROCEDURE_NAME", "PROCEDURE");
    agregar("FunctionPrivileges", "FUNCTION_NAME", "FUNCTION");

    return "-- Permisos que un objeto de la base le da a otro (un procedimiento que lee una tabla, etc.).\n"
      + string.Join("\n", lineas) + "\n";
  }

  /// <summary>Los scripts traen el final de línea de Firebird; los fuentes llevan LF.</summary>
  private static string Normalizar(string s) => s.Replace("\r\n", "\n");

  private static IEnumerable<DataRow> Filas(DataSet ds, string tabla)
    => ds.Tables.Contains(tabla) ? ds.Tables[tabla]!.Rows.Cast<DataRow>() : [];

  /// <summary>Lee la estructura de la base de las filas del <c>DataSet</c>.</summary>
  internal static class Estructura
  {
    public static EstructuraBase Leer(DataSet ds)
    {
      EstructuraBase e = new();

      Dictionary<string, string> tipo = new(StringComparer.OrdinalIgnoreCase);
      foreach (DataRow r in Filas(ds, "Tables"))
      {
        // The type of every object is recorded here, so the columns of views can be told apart
        // from the columns of tables later.
        string tabla = Texto(r, "TABLE_NAME"), tipoObjeto = Texto(r, "TABLE_TYPE");
        tipo[tabla] = tipoObjeto;

        if (tipoObjeto == "TABLE")
        {
          e.Tablas[tabla] = new TablaBase { Nombre = tabla, Descripcion = Nulo(Texto(r, "DESCRIPTION")) };
        }
        else if (tipoObjeto == "VIEW")
        {
          if (Nulo(Texto(r, "DESCRIPTION")) is string d)
            e.DescripcionVistas[tabla] = d;
        }
      }

      // The columns are ordered by table and then by position, so Columnas keeps the order of the
      // definition. A missing position parses as 0 and comes first.
      foreach (DataRow r in Filas(ds, "Columns")
                 .OrderBy(r => Texto(r, "TABLE_NAME"), StringComparer.Ordinal)
                 .ThenBy(r => Entero(r, "ORDINAL_POSITION")))
      {
        string tabla = Texto(r, "TABLE_NAME");

        if (tipo.GetValueOrDefault(tabla) == "VIEW")
        {
          if (Nulo(Texto(r, "DESCRIPTION")) is string d)
            e.DescripcionColumnasVistas[(tabla, Texto(r, "COLUMN_NAME"))] = d;
          continue;
        }

        if (!e.Tablas.TryGetValue(tabla, out TablaBase? t)) continue;

        string? defecto = Nulo(Texto(r, "COLUMN_DEFAULT")); // la base lo guarda como el DDL: "DEFAULT expresión"
        if (defecto is not null && defecto.StartsWith("DEFAULT", StringComparison.OrdinalIgnoreCase))
        {
          // "DEFAULT" has 7 characters. For example, "DEFAULT 'A'" becomes "'A'". A value with no
          // prefix is kept as it is.
          defecto = defecto[7..].Trim();
        }

        t.Columnas.Add(new(Texto(r, "COLUMN_NAME"), TipoColumna(r), !Booleano(r, "IS_NULLABLE"), defecto,
          Nulo(Texto(r, "DESCRIPTION"))));
      }

      foreach (var grupo in Filas(ds, "PrimaryKeys").Where(r => e.Tablas.ContainsKey(Texto(r, "TABLE_NAME")))
                 .GroupBy(r => Texto(r, "TABLE_NAME")))
      {
        TablaBase t = e.Tablas[grupo.Key];
        // All rows in the group are assumed to share the constraint name, so the first one is
        // taken.
        t.NombrePk = Texto(grupo.First(), "PK_NAME");
        t.ColumnasPk.AddRange(grupo.OrderBy(r => Entero(r, "ORDINAL_POSITION")).Select(r => Texto(r, "COLUMN_NAME")));
      }

      var columnasForanea = Filas(ds, "ForeignKeyColumns")
        .GroupBy(r => Texto(r, "CONSTRAINT_NAME"))
        .ToDictionary(g => g.Key, g => g.OrderBy(r => Entero(r, "ORDINAL_POSITION")).ToList());
      HashSet<string> indices = new(StringComparer.OrdinalIgnoreCase);
      foreach (DataRow r in Filas(ds, "ForeignKeys").OrderBy(r => Texto(r, "CONSTRAINT_NAME"), StringComparer.Ordinal))
      {
        if (!e.Tablas.TryGetValue(Texto(r, "TABLE_NAME"), out TablaBase? t)) continue;
        string nombre = Texto(r, "CONSTRAINT_NAME");
        List<DataRow> cols = columnasForanea.GetValueOrDefault(nombre) ?? [];
        string indice = Texto(r, "INDEX_NAME");
        // The index of a foreign key is excluded from Indices even when it has the same name as
        // the key.
        indices.Add(indice); // su índice no va como índice aparte
        t.Foraneas.Add(new(nombre, cols.Select(c => Texto(c, "COLUMN_NAME")).ToList(),
          Texto(r, "REFERENCED_TABLE_NAME"), cols.Select(c => Texto(c, "REFERENCED_COLUMN_NAME")).ToList(),
          Texto(r, "DELETE_RULE"), Texto(r, "UPDATE_RULE"),
          string.Equals(indice, nombre, StringComparison.OrdinalIgnoreCase) ? null : indice));
      }

      Dictionary<string, List<string>> columnasIndice = Filas(ds, "IndexColumns")
        .GroupBy(r => Texto(r, "INDEX_NAME"))
        .ToDictionary(g => g.Key, g => g.OrderBy(r => Entero(r, "ORDINAL_POSITION")).Select(r => Texto(r, "COLUMN_NAME"))
          .Where(c => c.Length > 0).ToList());

      List<DataRow> filasIndice = Filas(ds, "Indexes").Where(r => e.Tablas.ContainsKey(Texto(r, "TABLE_NAME"))).ToList();

      HashSet<string> indicesUnicas = new(StringComparer.OrdinalIgnoreCase);
      foreach (DataRow r in Filas(ds, "TableConstraints")
                 .Where(r => Texto(r, "CONSTRAINT_TYPE") == "UNIQUE" && e.Tablas.ContainsKey(Texto(r, "TABLE_NAME")))
                 .OrderBy(r => Texto(r, "CONSTRAINT_NAME"), StringComparer.Ordinal))
      {
        TablaBase t = e.Tablas[Texto(r, "TABLE_NAME")];
        string nombre = Texto(r, "CONSTRAINT_NAME");
        // This dictionary is rebuilt on every pass of the loop. It is the same every time, so it
        // could be built once.
        Dictionary<string, List<string>> unicas = Filas(ds, "UniqueKeys")
          .GroupBy(r => Texto(r, "UK_NAME"))
          .ToDictionary(g => g.Key, g => g.OrderBy(r => Entero(r, "ORDINAL_POSITION")).Select(r => Texto(r, "COLUMN_NAME"))
            .ToList());
        List<string> cols = unicas.GetValueOrDefault(nombre) ?? [];

        // La clave única toma el índice único de la tabla con sus mismas columnas, preferido el de su mismo nombre.
        string? porIndice = filasIndice.Where(i => Texto(i, "TABLE_NAME") == t.Nombre
            && Texto(i, "UNIQUE_KEY") == "1" && !indicesUnicas.Contains(Texto(i, "INDEX_NAME"))
            && (columnasIndice.GetValueOrDefault(Texto(i, "INDEX_NAME")) ?? []).Order(StringComparer.Ordinal)
                .SequenceEqual(cols.Order(StringComparer.Ordinal), StringComparer.Ordinal))
          .Select(i => Texto(i, "INDEX_NAME")).FirstOrDefault(n => n == nombre)
          ?? filasIndice.Where(i => Texto(i, "TABLE_NAME") == t.Nombre && Texto(i, "UNIQUE_KEY") == "1"
            && !indicesUnicas.Contains(Texto(i, "INDEX_NAME"))
            && (columnasIndice.GetValueOrDefault(Texto(i, "INDEX_NAME")) ?? []).Order(StringComparer.Ordinal)
              .SequenceEqual(cols.Order(StringComparer.Ordinal), StringComparer.Ordinal))
          .Select(i => Texto(i, "INDEX_NAME")).FirstOrDefault();
        if (porIndice is not null)
        {
          indicesUnicas.Add(porIndice);
          // When the index is found, its columns in the index's order replace the columns of the
          // constraint.
          cols = columnasIndice[porIndice];
        }

        t.Unicas.Add(new(nombre, cols, porIndice is not null && porIndice != nombre ? porIndice : null));
      }

      foreach (DataRow r in filasIndice.OrderBy(r => Texto(r, "INDEX_NAME"), StringComparer.Ordinal))
      {
        string nombre = Texto(r, "INDEX_NAME");
        // Primary, foreign and unique key indexes are already covered by their own attributes, so
        // they are not repeated as indexes.
        if (Booleano(r, "IS_PRIMARY") || indices.Contains(nombre) || indicesUnicas.Contains(nombre)) continue;
        TablaBase t = e.Tablas[Texto(r, "TABLE_NAME")];
        t.Indices.Add(new(nombre, columnasIndice.GetValueOrDefault(nombre) ?? [], Texto(r, "IS_UNIQUE") == "1",
          Texto(r, "INDEX_TYPE") == "1", Texto(r, "IS_INACTIVE") == "1", Nulo(Texto(r, "EXPRESSION_SOURCE"))));
      }

      // Only the first row of each named check is kept, because the same constraint can appear in
      // more than one row.
      foreach (DataRow r in Filas(ds, "CheckConstraintsByTable")
                 .GroupBy(r => Texto(r, "CONSTRAINT_NAME")).Select(g => g.First())
                 .OrderBy(r => Texto(r, "CONSTRAINT_NAME"), StringComparer.Ordinal))
      {
        if (e.Tablas.TryGetValue(Texto(r, "TABLE_NAME"), out TablaBase? t))
        {
          t.Chequeos.Add(new(Texto(r, "CONSTRAINT_NAME"), Texto(r, "CHECK_CLAUSULE")));
        }
      }

      foreach (DataRow r in Filas(ds, "Domains")
                 .Where(r => !Sistema.Any(Texto(r, "DOMAIN_NAME").StartsWith)))
      {
        e.Dominios.Add((Texto(r, "DOMAIN_NAME"), TipoDominio(r)));
      }

      // The system flag is read both as a boolean and as the text "1". Generators whose names
      // start with GEN_TAL are left out, because the API creates those at run time.
      foreach (DataRow r in Filas(ds, "Generators").Where(r => !Booleano(r, "IS_SYSTEM_GENERATOR")
                                                                && Texto(r, "IS_SYSTEM_GENERATOR") != "1"))
      {
        string nombre = Texto(r, "GENERATOR_NAME");
        if (!Sistema.Any(nombre.StartsWith) && !nombre.StartsWith("GEN_TAL", StringComparison.OrdinalIgnoreCase))
        {
          e.Generadores.Add(nombre);
        }
      }

      return e;
    }

    /// <returns>El dominio si la columna usa uno, o el tipo de la columna.</returns>
    private static string TipoColumna(DataRow r)
    {
      if (Nulo(Texto(r, "DOMAIN_NAME")) is string dominio)
        return dominio;

      string tipo = Tipo(Texto(r, "COLUMN_DATA_TYPE"), Texto(r, "COLUMN_SUB_TYPE"), Texto(r, "COLUMN_SIZE"),
        Texto(r, "NUMERIC_PRECISION"), Texto(r, "NUMERIC_SCALE"), Texto(r, "CHARACTER_SET_NAME"));
      return Booleano(r, "IS_IDENTITY") ? tipo + " GENERATED BY DEFAULT AS IDENTITY" : tipo;
    }

    private static string TipoDominio(DataRow r)
      => Tipo(Texto(r, "DOMAIN_DATA_TYPE"), Texto(r, "DOMAIN_SUB_TYPE"), Texto(r, "DOMAIN_SIZE"),
        Texto(r, "NUMERIC_PRECISION"), Texto(r, "NUMERIC_SCALE"), Texto(r, "CHARACTER_SET_NAME"));

    /// <summary>El tipo como lo muestra el script; el <c>charset</c> no se agrega para <c>ISO8859_1</c>.</summary>
    private static string Tipo(string dataType, string subtipo, string size, string precision, string scale, string charset)
    {
      string ds = dataType.ToLowerInvariant();
      // ISO8859_1 is treated as the default character set and is not written. An empty charset
      // adds nothing either.
      string collate = charset.Length > 0 && !string.Equals(charset, "ISO8859_1", StringComparison.OrdinalIgnoreCase)
        ? " CHARACTER SET " + charset : "";

      string tipo = ds switch
      {
        "varchar" => "VARCHAR(" + size + ")" + collate,
        "char" => "CHAR(" + size + ")" + collate,
        "numeric" => $"NUMERIC({precision},{scale})",
        "decimal" => $"DECIMAL({precision},{scale})",
        "blob sub_type 1" => "BLOB SUB_TYPE 1" + collate,
        "blob" => subtipo is "" or "0" ? "BLOB" : "BLOB SUB_TYPE " + subtipo,
        "integer" or "smallint" or "bigint" when subtipo is "1" or "2" =>
          $"{(subtipo == "1" ? "NUMERIC" : "DECIMAL")}({precision},{scale})",
        _ => ds.ToUpperInvariant(),
      };

      return tipo;
    }
  }

  private static string Texto(DataRow r, string columna)
  {
    // A missing column reads as "", just like a null. This means a DataSet without some columns is
    // read without error.
    if (!r.Table.Columns.Contains(columna)) return "";
    object? valor = r[columna];
    return valor is null or DBNull ? "" : Convert.ToString(valor, CultureInfo.InvariantCulture)!.Trim();
  }

  /// <summary>
  /// Text that is not a whole number reads as 0.
  /// </summary>
  private static int Entero(DataRow r, string columna) => int.TryParse(Texto(r, columna), out int n) ? n : 0;

  private static bool Booleano(DataRow r, string columna)
  {
    string v = Texto(r, columna).ToLowerInvariant();
    return v is "true" or "1";
  }

  private static string? Nulo(string s) => s.Length == 0 ? null : s;

  private static string Compacto(string tipo) => tipo.Replace(" ", "").ToUpperInvariant();

  /// <summary>La cadena como literal de C#, con los saltos de Windows pasados a <c>\n</c>.</summary>
  internal static string Lit(string s)
  {
    StringBuilder sb = new("\"");
    foreach (char c in s.Replace("\r\n", "\n"))
    {
      // Every character that could break a C# literal or a line is escaped. A lone '\r' is kept as
      // \r, since only CRLF pairs are folded into \n.
      sb.Append(c switch { '\\' => @"\\", '"' => "\\\"", '\n' => @"\n", '\r' => @"\r", '\t' => @"\t", _ => c.ToString() });
    }

    return sb.Append('"').ToString();
  }
}
