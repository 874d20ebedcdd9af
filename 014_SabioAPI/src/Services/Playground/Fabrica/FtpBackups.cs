using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Comunes.Models;

namespace SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// Backups de clientes que viven en un FTP: una carpeta BACKUP-&lt;tarea&gt; con un .zip por día
/// que adentro trae el .FBK. Se bajan en streaming, con reanudación.
/// </summary>
public sealed class FtpBackups
{
  private readonly PlaygroundConfig _cfg;

  public FtpBackups(PlaygroundConfig cfg)
  {
    _cfg = cfg;
  }

  /// <summary>
  /// The password is not checked; an empty password still counts as configured.
  /// </summary>
  public bool Configurado =>
    !string.IsNullOrWhiteSpace(_cfg.FtpHost) && !string.IsNullOrWhiteSpace(_cfg.FtpUsuario);

  /// <summary>
  /// La tarea (carpeta del FTP) que corresponde al origen: la de <see cref="Tareas"/> si tiene una,
  /// si no el mismo origen en mayúsculas.
  /// </summary>
  public static string Tarea(string origen)
  {
    // Lookup ignores case; an origin with no mapping is used as the folder name, trimmed and
    // uppercased.
    if (!Tareas.TryGetValue(origen.Trim(), out string? tarea))
      return origen.Trim().ToUpperInvariant();
    return tarea;
  }

  /// <summary>Carpetas BACKUP-* del FTP (sin el prefijo) que contienen el texto, ordenadas.</summary>
  public async Task<List<string>> BuscarCarpetasAsync(string texto, CancellationToken ct)
  {
    // An empty folder lists the FTP root, where the BACKUP-* folders live.
    List<string> todas = await ListarAsync("", ct);
    return todas
      .Where(n => n.StartsWith("BACKUP-", StringComparison.OrdinalIgnoreCase))
      .Select(n => n[("BACKUP-".Length)..])
      .Where(n => string.IsNullOrWhiteSpace(texto) || n.Contains(texto.Trim(), StringComparison.OrdinalIgnoreCase))
      .OrderBy(n => n)
      .ToList();
  }

  public async Task<bool> ExisteAsync(string tarea, CancellationToken ct)
  {
    List<string> carpetas = await BuscarCarpetasAsync("", ct);
    return carpetas.Any(c => string.Equals(c, tarea, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// Carpetas del FTP que comparten alguna palabra (de tres letras o más) con el origen del backup,
  /// para cuando la tarea no coincide con ninguna.
  /// </summary>
  public async Task<List<string>> ParecidasAsync(string origen, CancellationToken ct)
  {
    // Accents are removed and the text is uppercased before splitting, so "Fusión Sur" gives
    // FUSION and SUR; words under three letters are dropped to avoid noise matches.
    List<string> palabras = Regex.Split(LimpiezaBaseCliente.SinTildes(origen ?? "").ToUpperInvariant(), "[^A-Z0-9]+")
      .Where(p => p.Length >= 3)
      .Distinct()
      .ToList();
    if (palabras.Count == 0) return new List<string>();

    List<string> todas = await BuscarCarpetasAsync("", ct);
    return todas
      .Where(c => palabras.Any(p => c.Contains(p, StringComparison.OrdinalIgnoreCase)))
      .ToList();
  }

  /// <summary>
  /// De los zips de la tarea (los que empiezan con "&lt;tarea&gt;_"), el del día de hoy; si no hay,
  /// el último por nombre. null si la carpeta no existe o no tiene zips.
  /// </summary>
  public async Task<string?> ElegirZipAsync(string tarea, CancellationToken ct)
  {
    List<string> nombres;
    try
    {
      // The server answers 550 for a missing directory; only that case means "no such task" and
      // other FTP errors still throw.
      nombres = await ListarAsync("BACKUP-" + tarea, ct);
    }
    catch (WebException ex) when (ex.Response is FtpWebResponse resp &&
      resp.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
    {
      return null; // la carpeta de la tarea no existe en FTP
    }

    List<string> zips = nombres
      .Where(n => n.StartsWith(tarea + "_", StringComparison.OrdinalIgnoreCase) &&
                  n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
      .ToList();
    if (zips.Count == 0) return null;

    // El de hoy si ya subió; si no, el último por nombre.
    string[] diasPreferidos = Dias[(int)DateTime.Today.DayOfWeek];
    foreach (string dia in diasPreferidos)
    {
      // Only a day name right after an underscore counts, as in TASK_Lunes.zip; the first zip
      // containing it wins.
      string? match = zips.FirstOrDefault(z => z.Contains("_" + dia, StringComparison.OrdinalIgnoreCase));
      if (match != null) return match;
    }
    // Ordinal order means the fallback is the last name alphabetically, not necessarily the newest
    // date.
    return zips.OrderBy(z => z, StringComparer.Ordinal).Last();
  }

  /// <summary>Tamaño del zip sin bajarlo (SIZE del FTP); null si el servidor no lo informa.</summary>
  public async Task<long?> TamanoAsync(string tarea, string zip, CancellationToken ct)
  {
    FtpWebRequest req = Pedido($"BACKUP-{tarea}/{zip}", WebRequestMethods.Ftp.GetFileSize);
    req.Timeout = 30_000;
    using FtpWebResponse resp = (FtpWebResponse)await req.GetResponseAsync().WaitAsync(TimeSpan.FromSeconds(40), ct);
    // A ContentLength of zero or less is treated as unknown and returned as null.
    return resp.ContentLength > 0 ? resp.ContentLength : null;
  }

  /// <summary>
  /// Baja a <paramref name="destino"/> reanudando si quedó un .part de una corrida anterior
  /// (REST). Escribe a destino.part y recién al terminar lo renombra: nunca hay un .zip
  /// a medio terminar del que fiarse.
  /// </summary>
  public async Task BajarAsync(string tarea, string zip, string destino, Action<long> avance, CancellationToken ct)
  {
    string parcial = destino + ".part";
    // A .part left by an interrupted run sets the resume offset; without one the download starts
    // at 0.
    long desde = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;

    FtpWebRequest req = Pedido($"BACKUP-{tarea}/{zip}", WebRequestMethods.Ftp.DownloadFile);
    // A nonzero offset makes the client send REST so the server continues from that byte.
    req.ContentOffset = desde;
    // No limit on waiting for the response, since large backups can be slow to start;
    // ReadWriteTimeout still stops a transfer that stalls for two minutes.
    req.Timeout = -1;
    req.ReadWriteTimeout = 120_000;

    using FtpWebResponse resp = (FtpWebResponse)await req.GetResponseAsync().WaitAsync(ct);
    await using Stream origen = resp.GetResponseStream();
    await using FileStream archivo = new FileStream(
      parcial, desde > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);

    byte[] buffer = new byte[1024 * 1024];
    long total = desde;
    long ultimoAviso = 0;
    int leidos;
    while ((leidos = await origen.ReadAsync(buffer, ct)) > 0)
    {
      await archivo.WriteAsync(buffer.AsMemory(0, leidos), ct);
      total += leidos;
      // Progress is reported roughly every 50 MB, in whole megabytes, to avoid flooding the
      // callback.
      if (total - ultimoAviso >= 50 * 1024 * 1024)
      {
        ultimoAviso = total;
        avance(total / 1024 / 1024);
      }
    }
    // The rename only happens after the stream ends, so destino only ever holds a completed
    // download.
    File.Move(parcial, destino, overwrite: true);
  }

  /// <summary>Extrae a <paramref name="destino"/> el primer .fbk que haya dentro del zip.</summary>
  public static string Descomprimir(string zip, string destino)
  {
    using ZipArchive archivo = ZipFile.OpenRead(zip);
    // FullName can include folders inside the zip, and only the first .fbk found is extracted.
    ZipArchiveEntry? fbk = archivo.Entries.FirstOrDefault(e =>
      e.FullName.EndsWith(".fbk", StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException(
      Path.GetFileName(zip) + " no tiene un .FBK adentro.");
    fbk.ExtractToFile(destino, overwrite: true);
    return destino;
  }

  private async Task<List<string>> ListarAsync(string carpeta, CancellationToken ct)
  {
    // The trailing slash makes the URI name a directory so NLST lists its contents.
    FtpWebRequest req = Pedido(carpeta.Length == 0 ? "" : carpeta + "/", WebRequestMethods.Ftp.ListDirectory);
    req.Timeout = 30_000;
    using FtpWebResponse resp = (FtpWebResponse)await req.GetResponseAsync().WaitAsync(TimeSpan.FromSeconds(40), ct);
    await using Stream stream = resp.GetResponseStream();
    using StreamReader lector = new StreamReader(stream, Encoding.Latin1);
    string crudo = await lector.ReadToEndAsync(ct);
    return crudo
      .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
      .Select(n => Path.GetFileName(n.Trim()))
      .Where(n => n.Length > 0)
      .ToList();
  }

  private FtpWebRequest Pedido(string ruta, string metodo)
  {
    // A port of 0 or less falls back to the standard FTP port, 21.
    Uri uri = new UriBuilder("ftp", _cfg.FtpHost.Trim(), _cfg.FtpPuerto > 0 ? _cfg.FtpPuerto : 21,
      "/" + ruta.TrimStart('/')).Uri;
    FtpWebRequest req = (FtpWebRequest)WebRequest.Create(uri);
    req.Method = metodo;
    req.Credentials = new NetworkCredential(_cfg.FtpUsuario, _cfg.FtpClave);
    req.UsePassive = true;
    req.UseBinary = true;
    // KeepAlive is off so each request closes its control connection instead of reusing a possibly
    // stale one.
    req.KeepAlive = false;
    return req;
  }

  /// <summary>
  /// Orígenes cuya carpeta en el FTP no se llama igual que ellos.
  /// </summary>
  private static readonly Dictionary<string, string> Tareas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
  {
    ["MELLADOR"] = "CLIENTE_A",
    ["AMYL"] = "CLIENTE_A",
    ["ZENRIVEX"] = "CLIENTE_B",
    ["ENCENDIDO"] = "CLIENTE_C",
    ["FUSION"] = "CLIENTE_D",
    ["CPSM_SAINTMICHEL"] = "CLIENTE-E",
    ["LA_ECHEVERRIA_SABIO"] = "CLIENTE-F",
    ["ABLOGISTICA"] = "CLIENTE-G"
  };

  /// <summary>
  /// Cómo aparece cada día en el nombre de los zips, en el orden de DayOfWeek (domingo = 0),
  /// con y sin tilde.
  /// </summary>
  private static readonly string[][] Dias = new[]
  {
    new[] { "Domingo" },
    new[] { "Lunes" },
    new[] { "Martes" },
    new[] { "Miercoles", "Miércoles" },
    new[] { "Jueves" },
    new[] { "Viernes" },
    new[] { "Sabado", "Sábado" }
  };
}
