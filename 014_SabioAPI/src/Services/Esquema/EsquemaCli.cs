/*
 * Dispatches a command-line subcommand, given as the first argument, to one of several schema
 * routines that read Firebird databases or schema.xml dumps, compare structures, build throwaway
 * databases from the object scripts in a repo, plan or apply schema updates on Firebird or
 * Postgres, translate Firebird objects to Postgres, and regenerate derived source files. The
 * remaining arguments are parsed once into an Opciones instance that every routine reads through
 * Valor, Tiene and Pedir, and that also builds Firebird connection strings. Exit codes follow one
 * convention: 0 when nothing differs or fails, 1 for differences, partial failures or help, and 2
 * for any exception.
 */
namespace SabioAPI.Services.Esquema;

using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Consola.Estructura;
using SabioAPI.Services.Consola.Estructura.Modelo;
using QuataTia.DTOs.Consola.Estructura;
using SabioDbContext;

/// <summary>
/// Herramientas de esquema, disparadas con `SabioAPI --esquema ...`.
/// volcar/comparar leen la estructura de una base; convertir pasa los DataModels
/// al formato Code First; generar/construir derivan schema.xml, DataObjects.cs
/// y la base del código.
/// </summary>
public static class EsquemaCli
{
  /// <summary>
  /// Entry point for the esquema tools; returns the process exit code. With no arguments it only
  /// prints help. Missing required options surface as ArgumentException from Pedir and end in the
  /// catch block with code 2.
  /// </summary>
  public static async Task<int> EjecutarAsync(string[] args)
  {
    if (args.Length == 0)
      return Ayuda();

    // Everything after the command name is parsed, so options may appear in any order after it,
    // and positional words land in Sueltos.
    Opciones op = Opciones.Leer(args[1..]);
    try
    {
      // An unknown command falls to Ayuda, which returns 1 rather than 2.
      return args[0] switch
      {
        "volcar" => await VolcarAsync(op),
        "comparar" => Comparar(op),
        "convertir" => Convertir(op),
        "construir" => await ConstruirAsync(op),
        "dataobjects" => DataObjects(op),
        "plan" => await PlanAsync(op),
        "postgres" => await PostgresAsync(op),
        "deriva" => await DerivaAsync(op),
        "verificar" => await VerificarAsync(op),
        "compuerta" => await CompuertaAsync(op),
        "traducir" => Traducir(op),
        "importar" => await ImportarAsync(op),
        "generar" => await GenerarAsync(op),
        "modelo-ef" => ModeloEf(op),
        _ => Ayuda(),
      };
    }
    catch (Exception ex)
    {
      // The whole InnerException chain is printed one level per indented line, so a wrapped driver
      // error still shows its root message.
      Console.Error.WriteLine("esquema " + args[0] + ": " + ex.Message);

      for (Exception? e = ex.InnerException; e != null; e = e.InnerException)
        Console.Error.WriteLine("  " + e.Message);

      return 2;
    }
  }

  /// <summary>
  /// Reads the structure of the database named by --base and saves it to --salida; both options are
  /// required.
  /// </summary>
  private static async Task<int> VolcarAsync(Opciones op)
  {
    DataSet schema = await VolcadoEsquema.LeerAsync(op.CadenaFirebird(op.Pedir("base")), CancellationToken.None);

    VolcadoEsquema.Grabar(schema, op.Pedir("salida"));

    Console.WriteLine($"Volcado: {schema.Tables.Count} colecciones en {op.Pedir("salida")}");
    return 0;
  }

  /// <summary>
  /// Takes exactly two positional sources, each either an XML path or "base:PATH". Any other count
  /// shows help.
  /// </summary>
  private static int Comparar(Opciones op)
  {
    if (op.Sueltos.Count != 2)
      return Ayuda();

    DataSet antes = Cargar(op, op.Sueltos[0]);
    DataSet despues = Cargar(op, op.Sueltos[1]);

    // The first source is treated as the earlier state and the second as the later one.
    List<ComparacionEsquemas.Diferencia> diferencias = ComparacionEsquemas.Comparar(antes, despues);
    string informe = ComparacionEsquemas.Informe(diferencias, op.Sueltos[0] + " contra " + op.Sueltos[1]);

    string? ruta = op.Valor("informe");
    if (ruta != null)
      File.WriteAllText(ruta, informe);

    // Differences flagged SoloFormato are counted separately and do not affect the exit code. For
    // example, 3 differences with 2 formatting-only give "1 de contenido, 2 sólo de formato" and
    // exit 1.
    int de_fondo = diferencias.Count(d => !d.SoloFormato);
    Console.WriteLine($"Diferencias: {de_fondo} de contenido, {diferencias.Count - de_fondo} sólo de formato.");

    // The full report goes to the console only when it was not written to a file.
    if (op.Valor("informe") == null)
      Console.WriteLine(informe);

    return de_fondo == 0 ? 0 : 1;
  }

  /// <summary>
  /// Builds a Firebird database at --base from the repo's object folder; --reemplazar is passed as
  /// a plain presence flag. Statements that fail are listed on stderr, and any failure makes the
  /// exit code 1.
  /// </summary>
  private static async Task<int> ConstruirAsync(Opciones op)
  {
    ConstruccionFirebird.Resultado r = await ConstruccionFirebird.ConstruirAsync(
      op.CadenaFirebird(op.Pedir("base")),
      ConstruccionFirebird.CarpetaObjetos(op.Pedir("repo")),
      op.Tiene("reemplazar"),
      CancellationToken.None);

    foreach (string f in r.Fallidas)
      Console.Error.WriteLine(f);

    Console.WriteLine($"Base armada: {r.Aplicadas} sentencias aplicadas, {r.Fallidas.Count} sin entrar.");
    return r.Fallidas.Count == 0 ? 0 : 1;
  }

  /// <summary>
  /// Compares a saved schema.xml (the desired state) with a live database (the current state) and
  /// turns the differences into an ordered list of script items, optionally applying them.
  /// </summary>
  private static async Task<int> PlanAsync(Opciones op)
  {
    DbSchemaModel origen = SchemaSetProjector.FromDataSet(VolcadoEsquema.Abrir(op.Pedir("schema")));
    string cadena = op.CadenaFirebird(op.Pedir("base"));
    DbSchemaModel destino = await LiveSchemaReader.LeerCadenaAsync(cadena, op.Pedir("base"), CancellationToken.None);

    // Diff entries without an Item are dropped, so only actionable changes reach the plan.
    List<EstructuraDiffItemDTO> items = SchemaDiffEngine
      .Comparar(origen, destino, CancellationToken.None)
      .Where(e => e.Item != null)
      .Select(e => e.Item!)
      .ToList();

    // Recompilation items are computed from the live model plus the changes already planned;
    // --recompilar asks for all of them.
    items.AddRange(SchemaDiffEngine.Recompilaciones(destino, items, todos: op.Tiene("recompilar")));

    // Each item becomes one tab-separated line. CRLF is replaced before LF, so "A\r\nB" becomes
    // "A⏎B" with a single marker and no stray carriage return. Ordinal sorting makes two runs over
    // the same inputs produce identical text.
    List<string> renglones = items
      .Select(i => $"{i.Categoria}\t{i.Accion}\t{i.Objeto}\t{i.Script.Replace("\r\n", "⏎").Replace("\n", "⏎")}")
      .OrderBy(x => x, StringComparer.Ordinal)
      .ToList();

    string texto = string.Join("\n", renglones) + "\n";
    string? ruta = op.Valor("salida");

    if (ruta != null)
      File.WriteAllText(ruta, texto);

    Console.WriteLine($"Plan de {op.Pedir("base")}: {renglones.Count} cambios.");

    // Without --aplicar, or with nothing to do, the plan is only reported. The plan file is
    // written before any change is applied.
    if (!op.Tiene("aplicar") || items.Count == 0)
      return 0;

    // The items go to the executor unsorted, in the order the diff engine and recompilation step
    // produced them.
    SchemaScriptExecutor.ResultadoPasadas r = await SchemaScriptExecutor.AplicarConPasadasAsync(
      cadena,
      op.Pedir("base"),
      items,
      null,
      CancellationToken.None);

    Console.WriteLine($"Aplicados {r.Aplicados}; no entraron {r.Fallidos.Count}.");

    foreach (string f in r.Fallidos)
      Console.WriteLine("  " + f);

    return r.Fallidos.Count == 0 ? 0 : 1;
  }

  /// <summary>Arma el modelo de Postgres desde el código y planifica la puesta al día de una base con él; con --aplicar la hace.</summary>
  private static async Task<int> PostgresAsync(Opciones op)
  {
    // --servidor is "host" or "host:port"; "db:6543" gives host db and port 6543, a bare host gets
    // 5432, and a non-numeric port makes int.Parse throw, ending in exit code 2.
    string[] hp = (op.Valor("servidor") ?? "localhost:5432").Split(':');
    Comunes.Models.PlaygroundPostgresConfig pg = new() { Servidor = hp[0], Puerto = hp.Length > 1 ? int.Parse(hp[1]) : 5432, Usuario = op.Valor("usuario") ?? "postgres", Clave = op.Valor("clave") ?? Environment.GetEnvironmentVariable("PGPASSWORD") ?? "x" };
    SabioAPI.Services.Playground.Fabrica.PostgresCrudo crudo = new(pg, op.Pedir("base"));

    // --crear drops the target database and creates it again before the model is compared against
    // it.
    if (op.Tiene("crear"))
    {
      await crudo.BorrarAsync(CancellationToken.None);
      await crudo.CrearAsync(CancellationToken.None);
    }

    EsquemaPostgres.Modelo modelo = EsquemaPostgres.Armar();
    // The opened connection is owned here and disposed in the finally block whichever way the
    // method exits.
    Npgsql.NpgsqlConnection cn = await crudo.AbrirAsync(CancellationToken.None);

    try
    {
      List<PuestaAlDiaPostgres.Cambio> cambios = await PuestaAlDiaPostgres.PlanAsync(cn, modelo, CancellationToken.None);
      string? ruta = op.Valor("plan");

      // The plan file lists the changes first, then model entries marked "omitido" and "aviso",
      // each as one tab-separated line.
      if (ruta != null)
        File.WriteAllLines(ruta, cambios.Select(c => $"{c.Categoria}\t{c.Objeto}\t{c.Sql}").Concat(modelo.Omitidos.Select(o => "omitido\t" + o)).Concat(modelo.Avisos.Select(a => "aviso\t" + a)));

      string por_categoria = string.Join(", ", cambios.GroupBy(c => c.Categoria).Select(g => $"{g.Count()} {g.Key}"));
      Console.WriteLine($"Modelo de Postgres: {modelo.Tablas.Count} tablas; {modelo.Omitidos.Count} cosas de Firebird que no van; {modelo.Avisos.Count} avisos. Plan para {op.Pedir("base")}: {cambios.Count} cambios ({por_categoria}).");

      if (!op.Tiene("aplicar"))
        return 0;

      // Applying runs in a fixed order: the planned changes, then the library, then the exception
      // messages. The exception count is only reported and does not affect the exit code.
      PuestaAlDiaPostgres.Resultado r = await PuestaAlDiaPostgres.AplicarAsync(cn, cambios, CancellationToken.None);
      List<string> biblioteca = await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, CancellationToken.None);
      // Without --repo the object folder is resolved from the current directory.
      int excepciones = await CargarExcepcionesAsync(cn, ConstruccionFirebird.CarpetaObjetos(op.Valor("repo") ?? "."));

      foreach (string f in r.Fallidos.Concat(biblioteca))
        Console.Error.WriteLine(f);

      Console.WriteLine($"Aplicados {r.Aplicados} de {r.Cambios} cambios; biblioteca {(biblioteca.Count == 0 ? "entera" : $"con {biblioteca.Count} errores")}; {excepciones} excepciones.");
      return r.Fallidos.Count == 0 && biblioteca.Count == 0 ? 0 : 1;
    }
    finally
    {
      await cn.DisposeAsync();
    }
  }

  /// <summary>
  /// Lo que una base tiene distinto del código. Arma una base nueva con el código y compara los dos lados.
  /// </summary>
  private static async Task<int> DerivaAsync(Opciones op)
  {
    string raiz = op.Pedir("repo");
    // The process id in the file name keeps concurrent runs from sharing one temporary database.
    string temporal = Path.Combine(Path.GetFullPath(raiz), ".tmp", "esquema", $"DERIVA_{Environment.ProcessId}.FDB");
    Directory.CreateDirectory(Path.GetDirectoryName(temporal)!);

    string cadena = op.CadenaFirebird(temporal);

    try
    {
      // Build failures are printed but do not stop the comparison, so the drift report reflects
      // whatever part of the code did build.
      ConstruccionFirebird.Resultado r = await ConstruccionFirebird.ConstruirAsync(
        cadena,
        ConstruccionFirebird.CarpetaObjetos(raiz),
        reemplazar: true,
        CancellationToken.None);

      foreach (string f in r.Fallidas)
        Console.Error.WriteLine(f);

      DataSet codigo = await VolcadoEsquema.LeerAsync(cadena, CancellationToken.None);
      DataSet vivo = await VolcadoEsquema.LeerAsync(op.CadenaFirebird(op.Pedir("base")), CancellationToken.None);
      // The database built from code is the earlier side and the live database the later one, so
      // additions are what the live base has beyond the code.
      List<ComparacionEsquemas.Diferencia> diferencias = ComparacionEsquemas.Comparar(codigo, vivo);

      string informe = ComparacionEsquemas.Informe(diferencias, "El código contra " + op.Pedir("base"));
      string? salida = op.Valor("informe");

      if (salida != null)
        File.WriteAllText(salida, informe);
      else
        Console.WriteLine(informe);

      int de_fondo = diferencias.Count(d => !d.SoloFormato);
      Console.WriteLine($"Deriva: {de_fondo} diferencias de contenido entre el código y la base.");

      return de_fondo == 0 ? 0 : 1;
    }
    finally
    {
      // The temporary database is dropped even when building or reading throws.
      await BorrarBaseAsync(cadena);
    }
  }

  /// <summary>Traduce objetos de Firebird a Postgres: uno de una base (--fb y --propio), un texto o archivo (--sql), un archivo fuente (--fuente) o objetos del código (--objetos o --lista, con --salida).</summary>
  private static int Traducir(Opciones op)
  {
    // Sources are checked in a fixed order: --fb with --propio, then --sql, then --fuente, then
    // --objetos or --lista. --fb without --propio falls through to the other modes.
    string? fb = op.Valor("fb");

    if (fb != null && op.Valor("propio") is { } propio)
      return TraducirPropio(op.CadenaFirebird(fb), propio);

    // Every mode past the first needs --repo, because the translation context is built from the
    // object folder.
    string carpeta = ConstruccionFirebird.CarpetaObjetos(op.Pedir("repo"));
    string? sql = op.Valor("sql");

    if (sql != null)
    {
      // --sql is read as a file when a file of that name exists; otherwise the option value itself
      // is translated as SQL text.
      Console.WriteLine(TraductorFirebird.Sql(File.Exists(sql) ? File.ReadAllText(sql) : sql, TraductorFirebird.Modelo(carpeta)));
      return 0;
    }

    string? fuente = op.Valor("fuente");

    if (fuente != null)
    {
      TraductorFirebird.Objeto o = TraductorFirebird.Traducir(File.ReadAllText(fuente), TraductorFirebird.Modelo(carpeta));

      foreach (string a in o.Avisos)
        Console.WriteLine("-- REVISAR: " + a);

      Console.WriteLine(o.Sql);
      // An empty translation is the failure signal and yields exit code 1.
      return o.Sql.Length > 0 ? 0 : 1;
    }

    string? nombres = op.Valor("objetos");
    // --objetos takes a comma list, so " a, ,b " yields "a" and "b". Without it, --lista is
    // required and read as JSON.
    List<string> pedidos = nombres != null
      ? nombres.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
      : NombresDeLista(op.Pedir("lista"));

    TraductorFirebird.Contexto contexto = TraductorFirebird.Modelo(carpeta);
    List<(TraductorFirebird.Objeto Objeto, string Ruta)> leidas = [];

    // Names are upper-cased before deduplication, so "vx" and "VX" are looked up once.
    foreach (string nombre in pedidos.Select(n => n.ToUpperInvariant()).Distinct())
    {
      // The first folder holding NAME.sql wins, checked in the order Funciones, Procedimientos,
      // Vistas, Triggers.
      string? ruta = new[] { "Funciones", "Procedimientos", "Vistas", "Triggers" }
        .Select(d => Path.Combine(carpeta, d, nombre + ".sql"))
        .FirstOrDefault(File.Exists);

      // A name with no file is reported and skipped, and it does not affect the exit code, which
      // looks only at objects that were read.
      if (ruta == null)
      {
        Console.WriteLine(nombre + ": no está en " + carpeta);
        continue;
      }

      leidas.Add((TraductorFirebird.Traducir(File.ReadAllText(ruta), contexto), Path.GetRelativePath(carpeta, ruta)));
    }

    // Las vistas van al final, cada una después de las que usa; el resto, alfabético.
    IEnumerable<(TraductorFirebird.Objeto, string)> demas = leidas
      .Where(o => o.Item1.Clase != "VIEW")
      .OrderBy(o => o.Item1.Nombre, StringComparer.Ordinal);
    // OrdenarVistas receives only views; its result is appended after all other objects.
    List<(TraductorFirebird.Objeto, string)> vistas = OrdenarVistas(leidas.Where(o => o.Item1.Clase == "VIEW").ToList());

    StringBuilder salida = new();

    foreach ((TraductorFirebird.Objeto o, string ruta) in demas.Concat(vistas))
    {
      salida.Append("\n-- ").Append(o.Nombre).Append(" (Firebird: ").Append(ruta).Append(")\n");

      foreach (string a in o.Avisos)
        salida.Append("-- REVISAR: ").Append(a).Append('\n');

      salida.Append(o.Sql);
      // Status column: "NO" for an empty translation, "aviso" when there are warnings, "ok"
      // otherwise, followed by the object class padded to nine characters.
      Console.WriteLine($"{(o.Sql.Length == 0 ? "NO   " : o.Avisos.Count > 0 ? "aviso" : "ok   ")} {o.Clase,-9} {o.Nombre}" + (o.Avisos.Count > 0 ? ": " + string.Join(" | ", o.Avisos) : ""));
    }

    // --salida is required and the file is written even when no object was found; with nothing
    // read, All is true and the exit code is 0.
    File.WriteAllText(op.Pedir("salida"), salida.ToString());
    return leidas.All(o => o.Item1.Sql.Length > 0) ? 0 : 1;
  }

  /// <summary>
  /// Los nombres de una lista en JSON: un arreglo de nombres o un objeto que agrupe arreglos, a cualquier profundidad. Los vacíos se descartan.
  /// </summary>
  private static List<string> NombresDeLista(string ruta)
  {
    // Walks the JSON recursively: arrays contribute their elements, objects recurse into every
    // property value, and scalars at other positions are ignored. A JSON null element becomes ""
    // and is dropped afterwards; a non-string scalar inside an array makes GetString throw.
    void Juntar(JsonElement e, List<string> r)
    {
      if (e.ValueKind == JsonValueKind.Array)
        r.AddRange(e.EnumerateArray().Select(x => x.GetString() ?? ""));
      else if (e.ValueKind == JsonValueKind.Object)
        foreach (JsonProperty p in e.EnumerateObject())
          Juntar(p.Value, r);
    }

    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(ruta));
    List<string> nombres = [];
    Juntar(doc.RootElement, nombres);
    // For {"a":["X",""],"b":{"c":["Y"]}} the result is X, Y in document order.
    return nombres.Where(x => x.Length > 0).ToList();
  }

  /// <summary>Las vistas que se arman sobre otras tienen que venir después de la que usan.</summary>
  private static List<(TraductorFirebird.Objeto, string)> OrdenarVistas(List<(TraductorFirebird.Objeto, string)> vistas)
  {
    // Repeatedly takes the alphabetically first pending view whose SQL mentions no other pending
    // view's name as a whole word, ignoring case. Its own name is excluded, so a self-reference
    // does not block it.
    List<(TraductorFirebird.Objeto, string)> orden = [];
    List<(TraductorFirebird.Objeto, string)> pendientes = vistas.OrderBy(v => v.Item1.Nombre, StringComparer.Ordinal).ToList();

    while (pendientes.Count > 0)
    {
      (TraductorFirebird.Objeto, string) lista = pendientes.FirstOrDefault(v =>
        pendientes.All(o => o.Item1.Nombre == v.Item1.Nombre || !Regex.IsMatch(v.Item1.Sql, @"\b" + o.Item1.Nombre + @"\b", RegexOptions.IgnoreCase)));

      // FirstOrDefault on a value tuple yields a default tuple with a null Item1 when no view is
      // free, as in a mutual reference. The alphabetically first pending view is then taken, so
      // the loop always ends.
      if (lista.Item1 == null)
        lista = pendientes[0];

      orden.Add(lista);
      // Removing the chosen view from the pending list can free views that mention it. With V_B
      // using V_A, V_A is placed first and V_B follows on the next pass.
      pendientes.Remove(lista);
    }

    return orden;
  }

  /// <summary>Muestra traducido el texto que en Firebird arma un procedimiento, una función, una vista o un trigger.</summary>
  private static int TraducirPropio(string cadena, string nombre)
  {
    // Reads the whole live structure synchronously before searching it; "propio" is only the label
    // passed to the reader.
    DbSchemaModel modelo = LiveSchemaReader.LeerCadenaAsync(cadena, "propio", CancellationToken.None).GetAwaiter().GetResult();
    string mayusculas = nombre.ToUpperInvariant();

    // Names are compared upper-cased and exactly, in the order procedures, functions, views,
    // triggers, so the first kind that matches decides which DDL builder is used.
    string? texto = modelo.Procedures.FirstOrDefault(p => p.Name == mayusculas) is { } p_
        ? DdlScriptBuilder.CrearOModificarProcedimiento(p_, modelo.ProcedureParameters.Where(x => x.Procedure == mayusculas).ToList())
        : modelo.Functions.FirstOrDefault(f => f.Name == mayusculas) is { } f_
        ? DdlScriptBuilder.CrearOModificarFuncion(f_, modelo.FunctionArguments.Where(x => x.Function == mayusculas).ToList())
        : modelo.Views.FirstOrDefault(v => v.Name == mayusculas) is { } v_
        ? DdlScriptBuilder.CrearOModificarVista(v_, modelo.ViewColumns.Where(x => x.View == mayusculas).ToList())
        : modelo.Triggers.FirstOrDefault(t => t.Name == mayusculas) is { } t_
        ? DdlScriptBuilder.CrearOModificarTrigger(t_)
        : null;

    if (texto == null)
    {
      Console.Error.WriteLine(mayusculas + ": no está en esa base.");
      return 1;
    }

    // The translation context here is built from the live model, not from repo files, so no --repo
    // is needed in this mode.
    TraductorFirebird.Objeto o = TraductorFirebird.Traducir(texto, TraductorFirebird.Modelo(modelo));

    foreach (string a in o.Avisos)
      Console.WriteLine("-- REVISAR: " + a);

    // When translation yields nothing, the original Firebird text is printed under a "--
    // Firebird:" marker and the exit code is 1.
    Console.WriteLine(o.Sql.Length > 0 ? o.Sql : "-- Firebird:\n" + texto);
    return o.Sql.Length > 0 ? 0 : 1;
  }

  /// <summary>Comprueba que las consultas den las mismas filas en Firebird y en Postgres. Solo compara; no cambia nada.</summary>
  private static async Task<int> CompuertaAsync(Opciones op)
  {
    // Postgres credentials use --usuario-pg and --clave-pg, kept apart from the Firebird --usuario
    // and --clave read by CadenaFirebird.
    string[] hp = (op.Valor("servidor") ?? "localhost:5432").Split(':');
    // Pooling is off and commands may run up to 600 seconds, since comparison queries can be long.
    string pg = new Npgsql.NpgsqlConnectionStringBuilder
    {
      Host = hp[0],
      Port = hp.Length > 1 ? int.Parse(hp[1]) : 5432,
      Username = op.Valor("usuario-pg") ?? "postgres",
      Password = op.Valor("clave-pg") ?? Environment.GetEnvironmentVariable("PGPASSWORD") ?? "x",
      Database = op.Pedir("pg"),
      Pooling = false,
      CommandTimeout = 600,
    }.ToString();

    // Sin --casos, los casos son el SQL guardado.
    List<Compuerta.Resultado> resultados = op.Valor("casos") != null
      ? await Compuerta.CorrerAsync(op.CadenaFirebird(op.Pedir("fb")), pg, Compuerta.Leer(op.Valor("casos")!), CancellationToken.None)
      : await Compuerta.SqlGuardadoAsync(op.CadenaFirebird(op.Pedir("fb")), pg, int.Parse(op.Valor("maximo") ?? "100000"), CancellationToken.None);

    // The report always goes to the console, and also to --informe when given. An empty result
    // list passes, because All over nothing is true.
    string informe = Compuerta.Informe(resultados);
    string? ruta = op.Valor("informe");

    if (ruta != null)
      File.WriteAllText(ruta, informe);

    Console.WriteLine(informe);
    return resultados.All(r => r.Igual) ? 0 : 1;
  }

  /// <summary>Arma una base con el código y verifica que schema.xml y DataObjects.cs estén al día con él y que el escritorio pueda leer schema.xml.</summary>
  private static async Task<int> VerificarAsync(Opciones op)
  {
    // Builds the code into a throwaway database and runs four checks: statements that failed,
    // schema.xml differences from the code, DataObjects.cs differences from what schema.xml
    // generates, and assembly names in schema.xml that the desktop cannot read. Any failed check
    // gives exit code 1.
    string raiz = op.Pedir("repo");
    string temporal = Path.Combine(Path.GetFullPath(raiz), ".tmp", "esquema", $"VERIFICAR_{Environment.ProcessId}.FDB");
    Directory.CreateDirectory(Path.GetDirectoryName(temporal)!);
    string cadena = op.CadenaFirebird(temporal);

    try
    {
      ConstruccionFirebird.Resultado r = await ConstruccionFirebird.ConstruirAsync(cadena, ConstruccionFirebird.CarpetaObjetos(raiz), reemplazar: true, CancellationToken.None);

      foreach (string f in r.Fallidas)
        Console.Error.WriteLine(f);

      DataSet schema = VolcadoEsquema.Abrir(Path.Combine(raiz, "schema.xml"));
      DataSet codigo = await VolcadoEsquema.LeerAsync(cadena, CancellationToken.None);
      // schema.xml is the earlier side and the freshly built database the later one.
      List<ComparacionEsquemas.Diferencia> diferencias = ComparacionEsquemas.Comparar(schema, codigo);
      int de_fondo = diferencias.Count(d => !d.SoloFormato);

      string? salida = op.Valor("informe");

      // The detailed report is written only to --informe; otherwise only the one-line summary is
      // printed.
      if (salida != null)
        File.WriteAllText(salida, ComparacionEsquemas.Informe(diferencias, "schema.xml contra el código"));

      string actual = File.ReadAllText(Path.Combine(raiz, "NetStandard", "BackEnd", "SylaVel", "DataObjects.cs"));
      // Line endings are normalised on both sides, so a checkout with CRLF endings does not count
      // as a difference.
      bool iguales = GeneradorDataObjects.Generar(schema).Replace("\r\n", "\n") == actual.Replace("\r\n", "\n");
      IReadOnlyList<string> ajenos = VolcadoEsquema.EnsambladosNoPortables(Path.Combine(raiz, "schema.xml"));

      foreach (string a in ajenos)
        Console.Error.WriteLine("schema.xml nombra " + a + ": el escritorio no lo puede leer.");

      Console.WriteLine($"Código: {r.Aplicadas} sentencias, {r.Fallidas.Count} sin entrar. schema.xml: {de_fondo} diferencias con el código{(ajenos.Count == 0 ? "" : " y el escritorio no lo puede leer")}. " +
        $"DataObjects.cs: {(iguales ? "igual" : "distinto")} a lo que sale de schema.xml.");
      return r.Fallidas.Count == 0 && de_fondo == 0 && iguales && ajenos.Count == 0 ? 0 : 1;
    }
    finally
    {
      await BorrarBaseAsync(cadena);
    }
  }

  /// <summary>Trae al código lo que la base tiene y el código no; lo que no se puede traer queda en los avisos, para mirar a mano.</summary>
  private static async Task<int> ImportarAsync(Opciones op)
  {
    // Compares the live database with the repo and records what is pulled in. It returns 0
    // whatever it finds, since leftovers are only listed as warnings.
    DataSet vivo = await VolcadoEsquema.LeerAsync(op.CadenaFirebird(op.Pedir("base")), CancellationToken.None);
    ImportacionModelo.Resultado r = ImportacionModelo.Importar(vivo, op.Pedir("repo"));

    foreach (string c in r.Traido)
      Console.WriteLine("+ " + c);

    foreach (string a in r.Avisos)
      Console.WriteLine("! " + a);

    Console.WriteLine($"Importado: {r.Traido.Count} cambios al código, {r.Avisos.Count} para mirar a mano.");
    return 0;
  }

  /// <summary>Carga en fb_excepciones los mensajes de las excepciones de Excepciones.sql; devuelve las filas tocadas.</summary>
  private static async Task<int> CargarExcepcionesAsync(Npgsql.NpgsqlConnection cn, string carpetaObjetos)
  {
    int n = 0;

    // Only statements that are exactly CREATE EXCEPTION NAME 'message' match; Singleline lets the
    // message span lines, and other statements are skipped.
    foreach (string sentencia in ConstruccionFirebird.Sentencias(Path.Combine(carpetaObjetos, "Excepciones.sql")))
    {
      Match m = Regex.Match(sentencia, @"^CREATE EXCEPTION (\w+) '(.*)'$", RegexOptions.Singleline);

      if (m.Success)
      {
        // The upsert on nombre makes reruns overwrite messages instead of failing on duplicates.
        await using Npgsql.NpgsqlCommand cmd = new("INSERT INTO fb_excepciones (nombre, mensaje) VALUES (@n, @m) ON CONFLICT (nombre) DO UPDATE SET mensaje = EXCLUDED.mensaje", cn);
        cmd.Parameters.AddWithValue("n", m.Groups[1].Value);
        // SQL-escaped quotes are undone: 'It''s' is stored as It's.
        cmd.Parameters.AddWithValue("m", m.Groups[2].Value.Replace("''", "'"));
        // The return value sums affected rows, so each inserted or updated exception adds one.
        n += await cmd.ExecuteNonQueryAsync();
      }
    }

    return n;
  }

  /// <summary>
  /// Needs only --schema and --salida, with no repo or database.
  /// </summary>
  private static int DataObjects(Opciones op)
  {
    string destino = op.Pedir("salida");
    File.WriteAllText(destino, GeneradorDataObjects.Generar(VolcadoEsquema.Abrir(op.Pedir("schema"))));
    Console.WriteLine("DataObjects: " + destino);
    return 0;
  }

  /// <summary>
  /// Deriva schema.xml y DataObjects.cs desde el código de la base de Firebird.
  /// Usa una base sacrificable (--base, o una temporal que se borra al final) y escribe en --repo;
  /// si la base no se arma entera, no toca nada.
  /// </summary>
  private static async Task<int> GenerarAsync(Opciones op)
  {
    string raiz = op.Pedir("repo");
    // A temporary database is used only when --base is absent. A database given with --base is
    // rebuilt in place and left afterwards.
    bool temporal = op.Valor("base") == null;
    string baseSacrificable = op.Valor("base")
      ?? Path.Combine(Path.GetFullPath(raiz), ".tmp", "esquema", $"ESTANDAR_{Environment.ProcessId}.FDB");

    if (temporal)
      Directory.CreateDirectory(Path.GetDirectoryName(baseSacrificable)!);

    string cadena = op.CadenaFirebird(baseSacrificable);

    try
    {
      ConstruccionFirebird.Resultado construida = await ConstruccionFirebird.ConstruirAsync(
        cadena,
        ConstruccionFirebird.CarpetaObjetos(raiz),
        reemplazar: true,
        CancellationToken.None);

      foreach (string f in construida.Fallidas)
        Console.Error.WriteLine(f);

      // Any failed statement aborts before schema.xml or DataObjects.cs is written, so a partial
      // build never reaches the repo.
      if (construida.Fallidas.Count > 0)
      {
        Console.Error.WriteLine($"La base no se pudo armar entera ({construida.Fallidas.Count} sentencias): no se tocó schema.xml.");
        return 1;
      }

      DataSet schema = await VolcadoEsquema.LeerAsync(cadena, CancellationToken.None);
      VolcadoEsquema.Grabar(schema, Path.Combine(raiz, "schema.xml"));

      // DataObjects se deriva de lo que se acaba de escribir, para que las clases
      // salgan exactamente del mismo archivo.
      DataSet escrito = VolcadoEsquema.Abrir(Path.Combine(raiz, "schema.xml"));
      string destino = Path.Combine(raiz, "NetStandard", "BackEnd", "SylaVel", "DataObjects.cs");
      File.WriteAllText(destino, GeneradorDataObjects.Generar(escrito));

      Console.WriteLine($"Generado: schema.xml y DataObjects.cs desde el código ({construida.Aplicadas} sentencias).");
      return 0;
    }
    finally
    {
      // Only the temporary database is dropped, even when building or writing throws.
      if (temporal)
        await BorrarBaseAsync(cadena);
    }
  }

  /// <summary>
  /// Clearing all pools first releases pooled connections that still hold the database, since
  /// Firebird will not drop a database with other attachments.
  /// </summary>
  private static async Task BorrarBaseAsync(string cadena)
  {
    FbConnection.ClearAllPools();
    await FbConnection.DropDatabaseAsync(cadena);
  }

  /// <summary>Pasa los DataModels a Code First con lo que dice schema.xml, una sola vez: reescribe DataModels.cs y EsquemaFirebird.cs y deja los objetos en Objetos/Firebird.</summary>
  private static int Convertir(Opciones op)
  {
    string raiz = op.Pedir("repo");
    string datos = Path.Combine(raiz, "BackEnd", "SabioDbContext");
    string destino = Path.Combine(datos, "DataModels.cs");
    string modelosActuales = File.ReadAllText(destino);

    // The [ClavePrimaria( marker is the signal that conversion already ran; finding it throws,
    // which ends with exit code 2 and leaves every file untouched.
    if (modelosActuales.Contains("[ClavePrimaria(", StringComparison.Ordinal))
      throw new InvalidOperationException("El modelo ya está convertido: DataModels.cs tiene [ClavePrimaria].");

    ConversionModelo.Resultado r = ConversionModelo.Convertir(VolcadoEsquema.Abrir(op.Pedir("schema")), modelosActuales);

    File.WriteAllText(destino, r.DataModels);
    File.WriteAllText(Path.Combine(datos, "Esquema", "EsquemaFirebird.cs"), r.EsquemaFirebird);

    string objetos = Path.Combine(datos, "Objetos", "Firebird");

    // Object paths may contain subfolders, which are created as needed under Objetos/Firebird.
    foreach ((string archivo, string sql) in r.Objetos)
    {
      string ruta = Path.Combine(objetos, archivo);
      Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
      File.WriteAllText(ruta, sql);
    }

    string avisos = string.Join("\n", r.Avisos);
    string? archivoAvisos = op.Valor("avisos");

    // Warnings go to --avisos when given, otherwise to the console; the counts are printed in both
    // cases.
    if (archivoAvisos != null)
      File.WriteAllText(archivoAvisos, avisos + "\n");
    else
      Console.WriteLine(avisos);

    Console.WriteLine($"Convertido: {r.Objetos.Count} objetos, {r.Avisos.Count} avisos.");
    return 0;
  }

  /// <summary>Vuelca el modelo que arma EF Core sobre el contexto, con Firebird o, con --motor postgres, con Postgres. No se conecta a nada.</summary>
  private static int ModeloEf(Opciones op)
  {
    // The connection strings are placeholders that are never opened; building ctx.Model needs only
    // a provider to shape the model.
    DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext> b = new();

    if (string.Equals(op.Valor("motor"), "postgres", StringComparison.OrdinalIgnoreCase))
      b.UseNpgsql("Host=localhost;Database=modelo");
    else
      b.UseFirebird("database=localhost:modelo.fdb;user=SYSDBA");

    // The custom model customizer replaces EF's default one, so the dumped model includes whatever
    // it adds.
    b.ReplaceService<Microsoft.EntityFrameworkCore.Infrastructure.IModelCustomizer, SabioModelCustomizer>();

    using global::SabioDbContext.SabioDbContext ctx = new(b.Options);
    string modelo = ctx.Model.ToDebugString(Microsoft.EntityFrameworkCore.Infrastructure.MetadataDebugStringOptions.IncludeAnnotations);
    File.WriteAllText(op.Pedir("salida"), modelo);

    Console.WriteLine($"Modelo de EF ({op.Valor("motor") ?? "firebird"}): {ctx.Model.GetEntityTypes().Count()} entidades en {op.Pedir("salida")}");
    return 0;
  }

  /// <summary>
  /// "base:C:/d.fdb" reads the live database C:/d.fdb, and the prefix is matched
  /// case-insensitively; anything else is opened as a saved XML file.
  /// </summary>
  private static DataSet Cargar(Opciones op, string origen)
  {
    return origen.StartsWith("base:", StringComparison.OrdinalIgnoreCase)
      ? VolcadoEsquema.LeerAsync(op.CadenaFirebird(origen[5..]), CancellationToken.None).GetAwaiter().GetResult()
      : VolcadoEsquema.Abrir(origen);
  }

  /// <summary>
  /// Prints usage to stderr and returns 1; it serves for no command, unknown commands and a wrong
  /// comparar argument count.
  /// </summary>
  private static int Ayuda()
  {
    Console.Error.WriteLine(@"SabioAPI --esquema <comando> [opciones]
  volcar   --base RUTA.FDB --salida schema.xml       lee la estructura de una base como schema.xml
  comparar A B [--informe ARCHIVO]                  compara dos estructuras (xml o base:RUTA.FDB)
  convertir --schema schema.xml --repo RAIZ         pasa el modelo de frmGenerar a Code First (una sola vez)
  modelo-ef --motor firebird|postgres --salida TXT  vuelca el modelo que arma EF
  construir --base RUTA.FDB --repo RAIZ [--reemplazar]   arma una base Firebird desde el código
  generar --repo RAIZ                               schema.xml y DataObjects.cs desde el código
  dataobjects --schema XML --salida CS              DataObjects del escritorio desde un schema.xml
  plan --schema XML --base RUTA.FDB [--salida TXT] [--aplicar]  lo que la puesta al día le haría (y hacerlo)
  postgres --base cli_x [--crear] [--aplicar]       el modelo de Postgres desde el código en una base cli_*
  deriva --base RUTA.FDB --repo RAIZ                lo que una base tiene distinto del código
  traducir --repo RAIZ --objetos A,B --salida X.sql  traduce objetos de Firebird a Postgres (borrador del port)
  compuerta --fb RUTA.FDB --pg cli_x [--casos C.json]  mismas filas en los dos motores (sin casos: el SQL guardado)
  importar --base RUTA.FDB --repo RAIZ              trae al código lo que la base tiene y el código no
Firebird: --usuario/--clave o ISC_USER/ISC_PASSWORD.");
    return 1;
  }

  /// <summary>
  /// Holds command-line options by name, case-insensitively, plus positional words in argument
  /// order.
  /// </summary>
  internal sealed class Opciones
  {
    private readonly Dictionary<string, string> _valores = new(StringComparer.OrdinalIgnoreCase);

    public List<string> Sueltos { get; } = [];

    public static Opciones Leer(string[] args)
    {
      Opciones op = new();

      // "--x" followed by a word not starting with "--" takes that word as its value; otherwise it
      // is stored as "true". So "--reemplazar A" consumes A as the value. A repeated option keeps
      // its last value.
      for (int i = 0; i < args.Length; i++)
      {
        if (!args[i].StartsWith("--", StringComparison.Ordinal))
        {
          op.Sueltos.Add(args[i]);
          continue;
        }

        string nombre = args[i][2..];
        string valor = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
          ? args[++i]
          : "true";

        op._valores[nombre] = valor;
      }

      return op;
    }

    public string? Valor(string nombre) => _valores.TryGetValue(nombre, out string? v) ? v : null;

    public bool Tiene(string nombre) => _valores.ContainsKey(nombre);

    /// <summary>
    /// The ArgumentException reaches EjecutarAsync and ends the run with exit code 2 and a "Falta
    /// --name." message.
    /// </summary>
    public string Pedir(string nombre) =>
      Valor(nombre) ?? throw new ArgumentException("Falta --" + nombre + ".");

    /// <summary>
    /// The user comes from --usuario, then ISC_USER, then SYSDBA. The password comes from --clave,
    /// then ISC_PASSWORD, and otherwise the call throws, so every Firebird command needs one.
    /// </summary>
    public string CadenaFirebird(string baseDatos)
    {
      return VolcadoEsquema.Cadena(
        baseDatos,
        Valor("usuario") ?? Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA",
        Valor("clave") ?? Environment.GetEnvironmentVariable("ISC_PASSWORD")
          ?? throw new ArgumentException("Falta la clave de Firebird: --clave o ISC_PASSWORD."));
    }
  }
}
