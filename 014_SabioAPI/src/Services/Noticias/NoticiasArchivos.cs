/*
 * Keeps the news feature's state as JSON files under a noticias folder: one file per reader, per
 * topic and per pending topic request, monthly archive files per topic, and flag files per alias.
 * Every write goes through GuardarAsync, which holds one process-wide semaphore and swaps in a
 * finished temporary file. Reads go through LeerAsync, take no lock and fall back to a fresh empty
 * object when a file is missing or unreadable. Clave builds the keys that name topic files, and
 * IdDe builds article ids from them.
 */
using Comunes;
using QuataTia.DTOs.Noticias;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SabioAPI.Services.Noticias;

/// <summary>
/// Per-reader state stored under lectores/alias/user.json; a reader with no file starts from these
/// empty defaults.
/// </summary>
public sealed class NoticiasLector
{
  public bool TemasElegidos { get; set; }
  public List<string> Temas { get; set; } = new();
  public DateTime UltimaVisita { get; set; }
  public HashSet<string> Fijadas { get; set; } = new();
  public HashSet<string> MasTarde { get; set; } = new();
  public HashSet<string> Leidas { get; set; } = new();
  public Dictionary<string, NoticiaDTO> Guardadas { get; set; } = new();
}

/// <summary>
/// Topic state stored under temas by Clave alone, so every reader of the same key uses one file.
/// </summary>
public sealed class NoticiasTema
{
  public string Clave { get; set; } = string.Empty;
  public string Nombre { get; set; } = string.Empty;
  public List<NoticiaDTO> Noticias { get; set; } = new();
  public DateTime? Actualizado { get; set; }
}

/// <summary>
/// A pending topic request stored under pedidos by Clave; Intentos and NoAntes are only saved and
/// loaded here.
/// </summary>
public sealed class NoticiasPedido
{
  public string Clave { get; set; } = string.Empty;
  public string Nombre { get; set; } = string.Empty;
  public string Alias { get; set; } = string.Empty;
  public int Intentos { get; set; }
  public DateTime? NoAntes { get; set; }
}

public static class NoticiasArchivos
{
  /// <summary>
  /// Four-digit year then two-digit month, so archive file names sort chronologically under an
  /// ordinal comparison.
  /// </summary>
  private const string FormatoMes = "yyyy-MM";
  private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
  /// <summary>
  /// A single lock covers writes to every path, not one lock per file.
  /// </summary>
  private static readonly SemaphoreSlim Candado = new(1, 1);

  private static string Carpeta => Path.Combine(FuncionesComunes.PUBLIC_PATH, "noticias");

  private static string RutaTema(string clave) => Path.Combine(Carpeta, "temas", Seguro(clave) + ".json");
  private static string RutaPedido(string clave) => Path.Combine(Carpeta, "pedidos", Seguro(clave) + ".json");
  private static string RutaLector(string alias, int usuario) =>
    Path.Combine(Carpeta, "lectores", Seguro(alias), usuario.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".json");
  private static string RutaSinWeb(string alias) => Path.Combine(Carpeta, "sin-web", Seguro(alias));
  private static string CarpetaArchivo(string clave) => Path.Combine(Carpeta, "archivo", Seguro(clave));

  /// <summary>
  /// Lowercases the name, removes accents after FormD decomposition and joins letter or digit runs
  /// with single dashes; "Economía  Global!" becomes "economia-global".
  /// </summary>
  public static string Clave(string nombre)
  {
    static string Aseado(string texto)
    {
      string BaseQuitada = texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
      StringBuilder Retorno = new();

      foreach (char letra in BaseQuitada)
      {
        if (CharUnicodeInfo.GetUnicodeCategory(letra) != UnicodeCategory.NonSpacingMark)
          Retorno.Append(char.IsLetterOrDigit(letra) ? letra : '-');
      }

      return string.Join('-', Retorno.ToString().Split('-', StringSplitOptions.RemoveEmptyEntries));
    }

    string Clave = Aseado(nombre);
    // A name with no letters or digits becomes "tema"; anything over 60 characters is cut to its
    // first 60.
    return Clave.Length <= 60 ? (Clave.Length == 0 ? "tema" : Clave) : Clave[..60];
  }

  /// <summary>
  /// Hashes the normalized title with SHA-1 and keeps 12 hex characters, so titles that differ only
  /// in case, accents or punctuation get the same id within a topic.
  /// </summary>
  public static string IdDe(string clave, string titulo)
  {
    byte[] Huella = SHA1.HashData(Encoding.UTF8.GetBytes(Clave(titulo)));
    return clave + "~" + Convert.ToHexString(Huella)[..12].ToLowerInvariant();
  }

  /// <summary>
  /// Keeps only letters, digits, '-' and '_', so a key or alias cannot add separators or dots to a
  /// path.
  /// </summary>
  private static string Seguro(string texto) =>
    new(texto.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());

  public static Task<NoticiasLector> LeerLectorAsync(string alias, int usuario, CancellationToken ct) =>
    LeerAsync(RutaLector(alias, usuario), () => new NoticiasLector(), ct);

  public static Task GuardarLectorAsync(string alias, int usuario, NoticiasLector lector, CancellationToken ct) =>
    GuardarAsync(RutaLector(alias, usuario), lector, ct);

  public static async Task<NoticiasTema?> LeerTemaAsync(string clave, CancellationToken ct)
  {
    string ruta = RutaTema(clave);
    return File.Exists(ruta) ? await LeerAsync(ruta, () => new NoticiasTema(), ct) : null;
  }

  public static Task GuardarTemaAsync(NoticiasTema tema, CancellationToken ct) => GuardarAsync(RutaTema(tema.Clave), tema, ct);

  /// <summary>
  /// Groups the articles by the month of Fecha and merges each group into that month's file, newest
  /// first.
  /// </summary>
  public static async Task ArchivarAsync(string clave, IReadOnlyCollection<NoticiaDTO> caidas, CancellationToken ct)
  {
    foreach (var delMes in caidas.GroupBy(n => n.Fecha.ToString(FormatoMes, System.Globalization.CultureInfo.InvariantCulture)))
    {
      string ruta = Path.Combine(CarpetaArchivo(clave), delMes.Key + ".json");
      List<NoticiaDTO> mes = await LeerAsync(ruta, () => new List<NoticiaDTO>(), ct);
      HashSet<string> vistas = mes.Select(n => n.Id).ToHashSet();
      // vistas.Add is false for ids already in the file or earlier in the batch, so both kinds of
      // duplicate are dropped.
      List<NoticiaDTO> nuevas = delMes.Where(n => vistas.Add(n.Id)).ToList();

      if (nuevas.Count == 0)
        continue;

      mes.AddRange(nuevas);
      await GuardarAsync(ruta, mes.OrderByDescending(n => n.Fecha).ThenByDescending(n => n.Redactada).ToList(), ct);
    }
  }

  public static bool TieneArchivo(string clave)
  {
    string carpeta = CarpetaArchivo(clave);
    return Directory.Exists(carpeta) && Directory.EnumerateFiles(carpeta, "*.json").Any();
  }

  /// <summary>
  /// Walks the month files newest first, keeping articles with desde &lt;= Fecha &lt; antes.
  /// </summary>
  public static async Task<List<NoticiaDTO>> ArchivadasAsync(string clave, DateTime? desde, DateTime? antes, int tope, CancellationToken ct)
  {
    List<NoticiaDTO> Salida = new();
    string Carpeta = CarpetaArchivo(clave);

    if (!Directory.Exists(Carpeta))
      return Salida;

    foreach (string Ruta in Directory.EnumerateFiles(Carpeta, "*.json").OrderByDescending(Path.GetFileName, StringComparer.Ordinal))
    {
      if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(Ruta), FormatoMes,
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime Mes))
        continue;

      // A month starting on or after antes holds nothing earlier than it.
      if (antes.HasValue && Mes >= antes.Value)
        continue;

      // Once a whole month ends before desde, every older file does too, so the loop stops.
      if (desde.HasValue && Mes.AddMonths(1) <= desde.Value)
        break;

      List<NoticiaDTO> Cargadas = await LeerAsync(Ruta, () => new List<NoticiaDTO>(), ct);
      Salida.AddRange(Cargadas.Where(n => (!antes.HasValue || n.Fecha < antes.Value) && (!desde.HasValue || n.Fecha >= desde.Value)));

      // The cap is checked only after a full month is added, so the result can hold more than tope
      // articles.
      if (Salida.Count >= tope)
        break;
    }

    return Salida.OrderByDescending(n => n.Fecha).ThenByDescending(n => n.Redactada).ToList();
  }

  public static async Task<NoticiaDTO?> ArchivadaAsync(string clave, string id, CancellationToken ct)
  {
    string Carpeta = CarpetaArchivo(clave);

    if (!Directory.Exists(Carpeta))
      return null;

    // Loads month files newest first until the id turns up; null when no file has it.
    foreach (string Ruta in Directory.EnumerateFiles(Carpeta, "*.json").OrderByDescending(Path.GetFileName, StringComparer.Ordinal))
    {
      List<NoticiaDTO> Cargadas = await LeerAsync(Ruta, () => new List<NoticiaDTO>(), ct);

      if (Cargadas.FirstOrDefault(n => n.Id == id) is NoticiaDTO Encontrada)
        return Encontrada;
    }

    return null;
  }

  public static bool Pedido(string clave) => File.Exists(RutaPedido(clave));

  /// <summary>
  /// An existing request is left as it is, so its Intentos and NoAntes survive a repeated request.
  /// </summary>
  public static Task PedirAsync(string clave, string nombre, string alias, CancellationToken ct)
  {
    if (Pedido(clave))
      return Task.CompletedTask;

    return GuardarAsync(RutaPedido(clave), new NoticiasPedido { Clave = clave, Nombre = nombre, Alias = alias }, ct);
  }

  public static async Task<List<NoticiasPedido>> PedidosAsync(CancellationToken ct)
  {
    string Carpeta = Path.Combine(NoticiasArchivos.Carpeta, "pedidos");

    if (!Directory.Exists(Carpeta))
      return new();

    List<NoticiasPedido> Salida = new();

    foreach (string Archivo in Directory.EnumerateFiles(Carpeta, "*.json"))
      Salida.Add(await LeerAsync(Archivo, () => new NoticiasPedido(), ct));

    return Salida;
  }

  /// <summary>
  /// A null request means removing it; otherwise the given state overwrites the file.
  /// </summary>
  public static async Task ActualizarPedidoAsync(string clave, NoticiasPedido? pedido, CancellationToken ct)
  {
    if (pedido is not null)
    {
      await GuardarAsync(RutaPedido(clave), pedido, ct);
      return;
    }

    try
    {
      // Deleting a missing file does not throw; an IOException leaves the request file in place.
      File.Delete(RutaPedido(clave));
    }
    catch (IOException)
    {
    }
  }

  public static async Task<List<(string Alias, NoticiasLector Lector)>> LectoresActivosAsync(DateTime desde, CancellationToken ct)
  {
    string Carpeta = Path.Combine(NoticiasArchivos.Carpeta, "lectores");

    if (!Directory.Exists(Carpeta))
      return new();

    List<(string Alias, NoticiasLector Lector)> Salida = new();

    foreach (string Archivo in Directory.EnumerateFiles(Carpeta, "*.json", SearchOption.AllDirectories))
    {
      NoticiasLector Lector = await LeerAsync(Archivo, () => new NoticiasLector(), ct);

      if (Lector.UltimaVisita >= desde)
        Salida.Add((Path.GetFileName(Path.GetDirectoryName(Archivo)) ?? string.Empty, Lector));
    }

    return Salida;
  }

  /// <summary>
  /// Only the file's presence counts as the flag; the timestamp written into it is never read back
  /// here.
  /// </summary>
  public static void MarcarSinBusquedaWeb(string alias, bool sinWeb)
  {
    string Ruta = RutaSinWeb(alias);

    try
    {
      if (sinWeb)
      {
        Directory.CreateDirectory(Path.GetDirectoryName(Ruta)!);
        File.WriteAllText(Ruta, DateTime.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
      }
      else if (File.Exists(Ruta))
        File.Delete(Ruta);
    }
    catch (IOException)
    {
    }
  }

  public static bool SinBusquedaWeb(string alias) => File.Exists(RutaSinWeb(alias));

  /// <summary>
  /// A missing file, a JSON null, bad JSON or an IO error all yield vacio(); the last two also log
  /// a warning.
  /// </summary>
  private static async Task<T> LeerAsync<T>(string ruta, Func<T> vacio, CancellationToken ct)
  {
    if (!File.Exists(ruta))
      return vacio();

    try
    {
      await using FileStream Archivo = File.OpenRead(ruta);
      T? Cargado = await JsonSerializer.DeserializeAsync<T>(Archivo, Json, ct);
      return Cargado ?? vacio();
    }
    catch (Exception Ex) when (Ex is JsonException or IOException)
    {
      MyLogger.logger.Warning(Ex, "Noticias: no se pudo leer {Ruta}", ruta);
      return vacio();
    }
  }

  private static async Task GuardarAsync<T>(string ruta, T valor, CancellationToken ct)
  {
    // Un solo escritor: los usuarios comparten el archivo del tema.
    await Candado.WaitAsync(ct);

    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);

      // Writing to a uniquely named temporary file and then moving it over the target means a
      // reader sees either the old content or the full new content.
      string Temporal = ruta + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
      await File.WriteAllTextAsync(Temporal, JsonSerializer.Serialize(valor, Json), ct);
      File.Move(Temporal, ruta, overwrite: true);
    }
    finally
    {
      Candado.Release();
    }
  }
}
