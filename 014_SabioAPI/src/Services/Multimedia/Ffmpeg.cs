using System.Diagnostics;
using System.Globalization;

namespace SabioAPI.Services.Multimedia;

public sealed class Ffmpeg(Microsoft.Extensions.Configuration.IConfiguration configuration)
{
  /// <summary>
  /// The check result is cached after the first call: true or false. The cache is not guarded
  /// against concurrent first calls.
  /// </summary>
  private bool? _anda;

  public bool? Anda => _anda;

  public string Ejecutable => string.IsNullOrWhiteSpace(configuration["Settings:Grabaciones:Ffmpeg"])
    ? "ffmpeg"
    : configuration["Settings:Grabaciones:Ffmpeg"]!.Trim();

  public async Task<bool> AndaAsync(CancellationToken ct)
  {
    if (_anda.HasValue)
      return _anda.Value;

    // A missing executable throws from Process.Start instead of returning a false Ok, so that case
    // is caught here and treated as false.
    try
    {
      (_anda, _) = await CorrerAsync(["-hide_banner", "-version"], TimeSpan.FromMinutes(1), ct);
    }
    catch (Exception Ex) when (Ex is System.ComponentModel.Win32Exception or InvalidOperationException)
    {
      _anda = false;
    }

    if (_anda == false)
      Comunes.MyLogger.logger.Warning(
        "No se encontró ffmpeg ({Ruta}): no se comprimen las grabaciones ni se parten los audios largos. Settings:Grabaciones:Ffmpeg.", Ejecutable);

    return _anda.Value;
  }

  // Un solo lugar por donde pasa ffmpeg: corre abajo de lo normal y muere con el tope, aunque el
  // proceso salga colgado con el audio largo a medio terminar.
  public async Task<(bool Ok, string Salida)> CorrerAsync(IReadOnlyList<string> argumentos, TimeSpan tope, CancellationToken ct)
  {
    ProcessStartInfo Opciones = new(Ejecutable)
    {
      RedirectStandardError = true,
      RedirectStandardOutput = true,
      UseShellExecute = false,
      CreateNoWindow = true
    };

    foreach (string Argumento in argumentos)
      Opciones.ArgumentList.Add(Argumento);

    using Process Proceso = Process.Start(Opciones) ?? throw new InvalidOperationException("No arrancó ffmpeg.");

    try
    {
      // Setting the priority can fail on some platforms, or if the process has already exited.
      // That failure is ignored.
      Proceso.PriorityClass = ProcessPriorityClass.BelowNormal;
    }
    catch (Exception Ex) when (Ex is InvalidOperationException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
    {
    }

    // La salida toda y en su lugar: no se espera a que se cierre, llena el buffer y cuelga al proceso.
    Task<string> Error = Proceso.StandardError.ReadToEndAsync(ct);
    // stdout is drained but its content is discarded. Only stderr is returned to the caller.
    Proceso.StandardOutput.ReadToEndAsync(ct);

    using var Corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
    Corte.CancelAfter(tope);

    try
    {
      await Proceso.WaitForExitAsync(Corte.Token);
    }
    catch (OperationCanceledException)
    {
      try { Proceso.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }

      // The caller's cancellation propagates as an exception. Only the internal timeout turns into
      // a (false, message) result.
      ct.ThrowIfCancellationRequested();
      return (false, "tardó más de " + tope.TotalMinutes.ToString(CultureInfo.InvariantCulture) + " min");
    }

    string Salida = await Error;
    // Only the last 500 characters of stderr are kept, because the final errors are the useful
    // ones.
    return (Proceso.ExitCode == 0, Salida.Length <= 500 ? Salida : Salida[^500..]);
  }

  // Parte el audio de la grabación en pedazos cortos (AAC, mono).
  public async Task<string?> PedazosDeAudioAsync(string origen, string carpeta, int segundos, TimeSpan tope, CancellationToken ct)
  {
    (bool Ok, string Salida) = await CorrerAsync([
      "-hide_banner", "-nostdin", "-loglevel", "error", "-y",
      "-i", origen,
      // Solo audio: el video y las demás pistas no entran en el archivo.
      "-vn", "-map", "0:a:0",
      "-ac", "1", "-ar", "16000", "-c:a", "aac", "-b:a", "32k",
      "-f", "segment", "-segment_time", segundos.ToString(CultureInfo.InvariantCulture),
      "-segment_format", "mp4", "-segment_format_options", "movflags=+faststart",
      "-reset_timestamps", "1",
      Path.Combine(carpeta, "%03d.m4a")
    ], tope, ct);

    // Success requires both exit code 0 and at least one file in the folder. A null result means
    // the pieces are ready.
    if (Ok && Directory.EnumerateFiles(carpeta).Any())
      return null;

    // The "matches no streams" error from "-map 0:a:0" is reported as a recording without audio,
    // not as a failure.
    return Salida?.Contains("matches no streams", StringComparison.OrdinalIgnoreCase) == true
      ? "no tiene audio"
      : string.IsNullOrWhiteSpace(Salida)
        ? "ffmpeg no pudo sacar el audio"
        : "ffmpeg no pudo sacar el audio: " + Salida.Trim();
  }
}
