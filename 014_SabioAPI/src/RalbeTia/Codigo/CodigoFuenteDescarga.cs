using Comunes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Codigo;
using RalbeTia.Sdk.Configuration;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using static System.IO.Path;

namespace SabioAPI.RalbeTia.Codigo
{
    /// <summary>
    /// Baja el código de la empresa de GitHub y le muestra a Selrovik la versión en curso.
    ///
    /// La copia queda en disco (`ralbetia/codigo`), en una carpeta por commit, y al arrancar se
    /// retoma la más reciente que haya quedado:
    /// - No hay copia: se baja todo el repositorio del commit de la punta.
    /// - Hay una: `ActualizarAsync` le pide a GitHub lo que cambió entre el commit que tenía y la punta
    ///   y lo aplica sobre la misma carpeta; si el paso no conviene, baja todo como antes.
    /// Revisa al arrancar, cuando avisa el hook y cada media hora mientras no haya un webhook reciente.
    /// `Corresponde` solo lo deja andar si la empresa está configurada y hay token de GitHub.
    /// </summary>
    public sealed class CodigoFuenteDescarga : BackgroundService, ICodigoFuente
    {
        public const string Cliente = "SabioCodigoFuente";

        /// <summary>Lo mayor de los archivos de código del repositorio que vale la pena mirar.</summary>
        private const long MaxBytesPorArchivo = 2 * 1024 * 1024;

        /// <summary>Con más archivos cambiados que estos, se baja el repositorio entero.</summary>
        private const int MaxArchivosIncremental = 400;

        private readonly SemaphoreSlim _revisando = new(1, 1);
        private DateTime _ultimoWebhook = DateTime.MinValue;

        /// <summary>Lo que queda en cada carpeta, con el commit de la copia y cuándo se bajó.</summary>
        private const string ArchivoVersion = ".version.json";

        private static readonly TimeSpan SinWebhook = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Mientras el último webhook sea más reciente que esto, el ciclo no revisa por su cuenta.
        /// </summary>
        private static readonly TimeSpan WebhookVigente = TimeSpan.FromHours(24);

        private volatile CopiaDeCodigo? _copia;
        private string? _sha;
        private volatile string _estado = $"El código se está bajando de GitHub: en un par de minutos está. Mientras, seguí con la base y la documentación.";
        private CancellationToken _apagado;
        private int _enFondo;
        private int _otraVez;

        /// <summary>Las carpetas del repositorio que se bajan.</summary>
        private static readonly string[] Carpetas = ["API", "BackEnd", "Contracts", "NetStandard", "BaseForms", "portal-front", "MainMelvaZa"];
        private static readonly HashSet<string> Extensiones = new(StringComparer.OrdinalIgnoreCase) { ".cs", ".vb", ".razor", ".cshtml", ".sql", ".js", ".ts", ".css", ".json", ".csproj", ".vbproj" };
        private static readonly HashSet<string> CarpetasAfuera = new(StringComparer.OrdinalIgnoreCase) { "bin", "obj", "node_modules", "packages", ".vs", "lib" };

        /// <summary>GitHub baja el código como UTF-8, si no viene así se lee como latin-1.</summary>
        private static readonly UTF8Encoding Utf8Estricto = new(false, true);

        private static readonly UTF8Encoding Utf8SinBom = new(false);

        public CodigoFuenteDescarga(IOptions<RalbeTiaOptions> options, IHttpClientFactory http)
        {
            _opciones = options;
            _http = http;
        }

        public static bool Corresponde(IConfiguration configuracion, RalbeTiaOptions opciones)
            => configuracion.GetSection("Settings:Empresas:seldetia").Exists() && TokenDe(opciones) is { Length: > 0 };

        private static string? TokenDe(RalbeTiaOptions opciones)
            => string.IsNullOrWhiteSpace(opciones.CodigoFuente.Token) ? null : opciones.CodigoFuente.Token.Trim();

        public CopiaDeCodigo? Copia => _copia;

        public string Estado => _estado;

        /// <summary>Lo que mira el programa en general del producto, mientras Selrovik todavía no dirigió la lectura a nada concreto.</summary>
        public string Mapa => $"Qué hay (rama {_opciones.Value.CodigoFuente.Rama} de {_opciones.Value.CodigoFuente.Repositorio}):\r\n- La web: API (servicios en API/Services, endpoints en API/MinimalControllers, Selrovik en API/RalbeTia),\r\n  Contracts (los DTO), BackEnd/SabioDbContext (el modelo de EF: DataModels.cs) y portal-front (las pantallas,\r\n  Pages/*.razor en portal-melvaza.Shared).\r\n- El escritorio: MainMelvaZa (los formularios frm*.vb), NetStandard/BackEnd (los BE_*, por ejemplo\r\n  BE_Comprobantes/BEComproCon.cs) y BaseForms.\r\n- No están: los SP, triggers y vistas, que viven en la base de cada empresa (RDB$PROCEDURES, RDB$TRIGGERS y\r\n  RDB$RELATIONS con sql_readonly), ni la documentación, que se lee con grep_docs.";

        /// <summary>
        /// Lo llama el hook del repositorio: un push entró y baja la copia nueva.
        /// Es "aparte" — no espera el ciclo de la media hora — pero no es "por cada push": una ráfaga
        /// de pushes seguidos lo activa una vez sola (la copia vieja sigue sirviendo en ese intervalo),
        /// y si en ese medio entró otro lo revisa una segunda vez, para traer lo último.
        /// </summary>
        public void Avisar()
        {
            // Set before starting the check so that a check already running sees it and does one
            // more pass.
            Volatile.Write(ref _otraVez, 1);
            RevisarEnFondo();
        }

        /// <summary>
        /// Revisa el código de punta en un hilo aparte; si ya hay una revisión andando, no arranca
        /// otra: la que está en curso lee `_otraVez` cuando termina y vuelve a mirar si mientras se
        /// bajaba entraron pushes nuevos.
        /// </summary>
        private void RevisarEnFondo()
        {
            // Exchange makes the first caller the only runner; later callers return at once and
            // rely on the running loop seeing _otraVez, so no check is lost and none runs twice at
            // the same time.
            if (_apagado.IsCancellationRequested || Interlocked.Exchange(ref _enFondo, 1) == 1)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    do
                    {
                        // The flag is cleared before each check, so a push that arrives while
                        // RevisarAsync runs sets it again and forces one more pass; a burst of
                        // pushes during one check costs one extra pass, not one per push.
                        Volatile.Write(ref _otraVez, 0);
                        await RevisarAsync(_apagado).ConfigureAwait(false);
                    }
                    while (Volatile.Read(ref _otraVez) == 1 && !_apagado.IsCancellationRequested);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    MyLogger.logger.Warning(ex, "No se pudo revisar si el código de {Rama} cambió.", _opciones.Value.CodigoFuente.Rama);
                }
                finally
                {
                    // Reset in finally so a failed or cancelled check does not leave the flag
                    // stuck at 1, which would stop every later webhook from starting a check.
                    Volatile.Write(ref _enFondo, 0);
                }
            });
        }

        /// <summary>
        /// Al arrancar retoma la copia que había en disco y revisa enseguida si la rama cambió, porque
        /// no todo cambio trae el push: a veces se reinicia el proceso con la rama apuntada a un commit
        /// nuevo y la copia a uno viejo.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yields so host startup is not held up by the disk scan and first download.
            await Task.Yield();
            _apagado = stoppingToken;
            try
            {
                Directory.CreateDirectory(Raiz());
                // At startup nothing is kept aside except what is not ".bajando"; with
                // conservarLaUltima false only leftover partial downloads are removed.
                Limpiar(null, conservarLaUltima: false);
                (_copia, _sha) = UltimaEnDisco();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                MyLogger.logger.Warning(ex, "No se pudo leer la copia del código que había en disco.");
            }

            await IntentarAsync(stoppingToken).ConfigureAwait(false);

            using var timer = new PeriodicTimer(SinWebhook);
            try
            {
                while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
                {
                    // Con el hook andando el ciclo queda de respaldo (por si el webhook se cayó o un
                    // deploy lo cortó); sin el hook el ciclo es el mecanismo.
                    if (_copia is null || !WebhookAndando)
                    {
                        await IntentarAsync(stoppingToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        private async Task IntentarAsync(CancellationToken ct)
        {
            try
            {
                await RevisarAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MyLogger.logger.Warning(ex, "No se pudo bajar el código de {Repo} ({Rama}).", _opciones.Value.CodigoFuente.Repositorio, _opciones.Value.CodigoFuente.Rama);
                // The error text only replaces the status when nothing was ever loaded; with an
                // older copy the assistant keeps using it.
                if (_copia is null)
                {
                    _estado = $"No se pudo bajar el código de GitHub ({ex.Message}). Seguí con la base y la documentación, y decí que el código quedó sin revisar.";
                }
            }
        }

        /// <summary>
        /// Lo llama el hook cuando entra un evento: mientras sea reciente, el ciclo no revisa por su cuenta.
        /// </summary>
        public void WebhookRecibido() => _ultimoWebhook = DateTime.UtcNow;

        private bool WebhookAndando => DateTime.UtcNow - _ultimoWebhook < WebhookVigente;

        private async Task RevisarAsync(CancellationToken ct)
        {
            // Serializes the background checks with the startup and periodic ones, so two
            // downloads never write into the same commit folder or swap _copia and _sha out of
            // step.
            await _revisando.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var cfg = _opciones.Value.CodigoFuente;
                var token = TokenDe(_opciones.Value) ?? throw new InvalidOperationException("no hay token de GitHub");
                using var cliente = _http.CreateClient(Cliente);
                var sha = (await PedirAsync(cliente, token, $"https://api.github.com/repos/{cfg.Repositorio}/commits/{Uri.EscapeDataString(cfg.Rama)}", "application/vnd.github.sha", ct).ConfigureAwait(false)).Trim();
                // A full SHA is 40 characters; anything shorter than the 7-character short form
                // means the response was not a commit.
                if (sha.Length < 7)
                {
                    throw new InvalidOperationException($"GitHub no devolvió el commit de {cfg.Rama}");
                }
                // Same commit but no copy still downloads, which covers a failed first download.
                if (string.Equals(sha, _sha, StringComparison.OrdinalIgnoreCase) && _copia is not null)
                {
                    return; // El commit es el mismo
                }

                var actual = _copia;
                var previo = actual is not null ? _sha : null;
                // The incremental path only runs when a copy and its commit were both known; a
                // null result from ActualizarAsync falls through to the full download below, so
                // both paths end with _copia and _sha pointing at the same commit.
                CopiaDeCodigo? actualizada = previo is not null ? await ActualizarAsync(cliente, token, cfg, actual!, previo, sha, ct).ConfigureAwait(false) : null;
                if (actualizada is not null)
                {
                    _copia = actualizada;
                    _sha = sha;
                    return;
                }

                var destino = Combine(Raiz(), sha);
                // The download goes into a ".bajando" folder and is only moved into place once
                // complete, so a crash mid-download never leaves a half-filled commit folder that
                // UltimaEnDisco would pick up; Limpiar removes such leftovers.
                var temporal = destino + ".bajando";
                if (Directory.Exists(temporal))
                {
                    Directory.Delete(temporal, true);
                }
                Directory.CreateDirectory(temporal);

                var archivos = await BajarAsync(cliente, token, cfg.Repositorio, sha, temporal, ct).ConfigureAwait(false);
                // The version file is written before the move, so any folder without a ".bajando"
                // suffix that has one is complete.
                await File.WriteAllTextAsync(Combine(temporal, ArchivoVersion), JsonSerializer.Serialize(new VersionDeCopia(cfg.Rama, sha, DateTime.Now)), ct).ConfigureAwait(false);
                if (Directory.Exists(destino))
                {
                    Directory.Delete(destino, true);
                }
                Directory.Move(temporal, destino);

                _copia = new CopiaDeCodigo(destino, Version(cfg.Rama, sha), archivos);
                _sha = sha;
                // Runs after _copia points at the new folder, and keeps only that one; on the
                // incremental path the folder name stays the old commit while its contents move
                // forward.
                Limpiar(sha, conservarLaUltima: true);
            }
            finally
            {
                _revisando.Release();
            }
        }

        /// <summary>
        /// Baja el paso en vez del repositorio entero cuando ya hay copia: le pregunta a GitHub qué
        /// cambió entre el commit que tenía y la punta, aplica eso sobre la carpeta de la copia (borra
        /// los archivos que se fueron o quedaron demasiado grandes) y guarda el commit nuevo en la carpeta.
        ///
        /// Devuelve `null` cuando no conviene: GitHub no encuentra la comparación (una reescritura del
        /// historial hace que el commit viejo ya no aparezca), la punta no va por delante, el paso es
        /// demasiado grande o falta un archivo del paso. Ahí se baja todo.
        /// </summary>
        private async Task<CopiaDeCodigo?> ActualizarAsync(HttpClient cliente, string token, CodigoFuenteOptions cfg, CopiaDeCodigo actual, string desde, string hasta, CancellationToken ct)
        {
            string cuerpo;
            try
            {
                cuerpo = await PedirAsync(cliente, token, $"https://api.github.com/repos/{cfg.Repositorio}/compare/{desde}...{hasta}?per_page=1", "application/vnd.github+json", ct).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                return null;    // Reconstruir el historial se lleva el commit viejo como si nunca hubiera existido.
            }
            using var doc = JsonDocument.Parse(cuerpo);
            var data = doc.RootElement;
            // Anything but "ahead" (behind, diverged, identical) means the old commit is not a
            // plain ancestor of the tip, so applying the diff on top of the copy would be wrong.
            if (!data.TryGetProperty("status", out var estado) || estado.GetString() != "ahead"
                || !data.TryGetProperty("files", out var pasos) || pasos.GetArrayLength() >= 300)
            {
                // The request asks for one commit per page, but the file list is not paged; at 300
                // entries the list may be cut off, so the step is treated as too large.
                return null;    // Paso por demás de grande (arriba de 300 archivos la respuesta ya no trae la lista completa)
            }
            // Nombre viejo y nombre nuevo cuando un archivo se renombró, y si se borró o no
            var rutas = new List<(string Ruta, bool Borrado)>();
            foreach (var paso in pasos.EnumerateArray())
            {
                var nombre = paso.GetProperty("filename").GetString() ?? string.Empty;
                var estadoPaso = paso.GetProperty("status").GetString();
                // A rename is recorded as deleting the old path plus writing the new one, so the
                // old file does not stay behind in the copy.
                if (estadoPaso == "renamed" && paso.TryGetProperty("previous_filename", out var anterior) && anterior.GetString() is { } viejo && Entra(viejo, 0))
                {
                    rutas.Add((viejo, true));
                }
                if (Entra(nombre, 0))
                {
                    rutas.Add((nombre, estadoPaso == "removed"));
                }
            }
            // Only files to fetch count toward the limit, since each one is a separate request;
            // deletions cost nothing. For example 401 changed files with 50 removals still exceeds
            // 400 only if more than 400 are kept.
            if (rutas.Count(r => !r.Borrado) > MaxArchivosIncremental)
            {
                return null;    // Casi todo el producto reescrito: de una se baja entero
            }

            var carpeta = actual.Raiz;
            var raizCompleta = GetFullPath(carpeta) + DirectorySeparatorChar;
            var lista = new HashSet<string>(actual.Archivos, StringComparer.Ordinal);
            foreach (var (ruta, borrado) in rutas)
            {
                var destino = GetFullPath(Combine(carpeta, ruta));
                // A path that resolves outside the copy folder is skipped, matching the check in
                // BajarAsync.
                if (!destino.StartsWith(raizCompleta, StringComparison.Ordinal))
                {
                    continue;
                }
                byte[]? contenido = null;
                if (!borrado)
                {
                    using var pedido = Pedido(token, $"https://api.github.com/repos/{cfg.Repositorio}/contents/{string.Join('/', ruta.Split('/').Select(Uri.EscapeDataString))}?ref={hasta}", "application/vnd.github.raw+json");
                    using var respuesta = await cliente.SendAsync(pedido, ct).ConfigureAwait(false);
                    if (!respuesta.IsSuccessStatusCode)
                    {
                        // Returning here leaves the files already written in this loop in place;
                        // the full download that follows goes to a new folder named by the tip
                        // commit, so the partly updated folder is only removed by the later
                        // cleanup.
                        return null;    // Sin el archivo del paso no podría contestarle bien
                    }
                    contenido = await respuesta.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                }
                // A removed file and one that grew past the size limit are handled alike: deleted
                // from disk and from the file list, so the copy never shows a stale version.
                if (contenido is null || contenido.Length > MaxBytesPorArchivo)
                {
                    if (File.Exists(destino))
                    {
                        File.Delete(destino);
                    }
                    lista.Remove(ruta);
                    continue;
                }
                Directory.CreateDirectory(GetDirectoryName(destino)!);
                var temporal = destino + ".nuevo";
                // Written to a sibling ".nuevo" file then moved over the original, so a reader of
                // the copy sees either the old or the new text, never a partial one.
                await File.WriteAllTextAsync(temporal, Texto(contenido), Utf8SinBom, ct).ConfigureAwait(false);
                File.Move(temporal, destino, true);
                lista.Add(ruta);
            }
            // Updated last, so if the process stops mid-loop the folder still records the old
            // commit and the next start compares from there again.
            await File.WriteAllTextAsync(Combine(carpeta, ArchivoVersion), JsonSerializer.Serialize(new VersionDeCopia(cfg.Rama, hasta, DateTime.Now)), ct).ConfigureAwait(false);
            return new CopiaDeCodigo(carpeta, Version(cfg.Rama, hasta), lista);
        }

        private static async Task<List<string>> BajarAsync(HttpClient cliente, string token, string repositorio, string sha, string carpeta, CancellationToken ct)
        {
            using var pedido = Pedido(token, $"https://api.github.com/repos/{repositorio}/tarball/{sha}", "application/vnd.github+json");
            using var respuesta = await cliente.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            respuesta.EnsureSuccessStatusCode();
            await using var comprimido = await respuesta.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var gzip = new GZipStream(comprimido, CompressionMode.Decompress);
            await using var tar = new TarReader(gzip);
            var raizCompleta = GetFullPath(carpeta) + DirectorySeparatorChar;
            var guardados = new List<string>();
            while (await tar.GetNextEntryAsync(cancellationToken: ct).ConfigureAwait(false) is { } entrada)
            {
                // Directories, links and other entry kinds are skipped; only regular files carry
                // content to save.
                if (entrada.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile) || entrada.DataStream is null)
                {
                    continue;
                }
                // "genexus-backend-xyz/API/RalbeTia/x.cs" → "API/RalbeTia/x.cs"
                var union = entrada.Name.IndexOf('/');
                // Entries with no folder prefix are top-level files outside the product folders
                // and are skipped.
                if (union < 0)
                {
                    continue;
                }
                // The tarball puts every entry under one top-level folder whose name varies per
                // commit; dropping the first segment keeps the paths equal to those the compare
                // endpoint reports, which ActualizarAsync relies on.
                var ruta = entrada.Name[(union + 1)..];
                if (!Entra(ruta, entrada.Length))
                {
                    continue;
                }
                // GitHub no manda ".." en los tarball, pero un paso errado no sale del área de trabajo igual
                var destino = GetFullPath(Combine(carpeta, ruta));
                if (!destino.StartsWith(raizCompleta, StringComparison.Ordinal))
                {
                    continue;
                }
                // Entry length was already checked against MaxBytesPorArchivo in Entra, so the
                // buffer is at most 2 MiB.
                var bytes = new byte[entrada.Length];
                await entrada.DataStream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
                Directory.CreateDirectory(GetDirectoryName(destino)!);
                await File.WriteAllTextAsync(destino, Texto(bytes), Utf8SinBom, ct).ConfigureAwait(false);
                guardados.Add(ruta);
            }
            // An empty result is an error so that RevisarAsync does not move an empty folder into
            // place and replace a usable copy.
            return guardados.Count > 0 ? guardados : throw new InvalidOperationException("el repositorio bajó sin ningún archivo del producto");
        }

        private static bool Entra(string ruta, long bytes)
        {
            // Callers that do not yet know the size pass 0; the limit is then applied after the
            // content is read.
            if (bytes > MaxBytesPorArchivo)
            {
                return false;
            }
            var partes = ruta.Split('/');
            // Rules a path must meet: at least folder plus file, a first folder from Carpetas (any
            // case), no build or package folder in between, a listed extension, and no settings
            // file, minified asset or lock file. Example: "API/bin/x.cs" fails,
            // "API/Services/x.cs" passes.
            return partes.Length >= 2 && Array.Exists(Carpetas, c => c.Equals(partes[0], StringComparison.OrdinalIgnoreCase))
                && !partes.Take(partes.Length - 1).Any(CarpetasAfuera.Contains)
                && Extensiones.Contains(GetExtension(partes[^1]))
                && !partes[^1].Contains("appsettings", StringComparison.OrdinalIgnoreCase)
                && !partes[^1].EndsWith(".min.js", StringComparison.OrdinalIgnoreCase)
                && !partes[^1].EndsWith(".min.css", StringComparison.OrdinalIgnoreCase)
                && !partes[^1].Equals("package-lock.json", StringComparison.OrdinalIgnoreCase);
        }

        private static string Texto(byte[] bytes)
        {
            try
            {
                var texto = Utf8Estricto.GetString(bytes);
                // Strict decoding throws on invalid bytes, which is what sends the text to the
                // Latin-1 fallback; a leading BOM is dropped so files are saved without one.
                return texto.Length > 0 && texto[0] == '\uFEFF' ? texto[1..] : texto;
            }
            catch (DecoderFallbackException)
            {
                // Latin-1 maps every byte to a character, so this never throws and any file can be
                // saved.
                return System.Text.Encoding.Latin1.GetString(bytes);
            }
        }

        private static async Task<string> PedirAsync(HttpClient cliente, string token, string url, string accept, CancellationToken ct)
        {
            using var pedido = Pedido(token, url, accept);
            using var respuesta = await cliente.SendAsync(pedido, ct).ConfigureAwait(false);
            respuesta.EnsureSuccessStatusCode();
            return await respuesta.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }

        private static HttpRequestMessage Pedido(string token, string url, string accept)
        {
            var mensaje = new HttpRequestMessage(HttpMethod.Get, url);
            // Ningún fragmento del token queda adentro de la URL: un error de red que la lance a
            // borbotones no debe mostrarle el token a nadie, y el log no debe repetirlo
            mensaje.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            mensaje.Headers.Accept.ParseAdd(accept);
            mensaje.Headers.UserAgent.ParseAdd("MelvaZa-Selrovik");
            mensaje.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
            return mensaje;
        }

        /// <summary>La carpeta con la versión más reciente que quedó en disco.</summary>
        private static (CopiaDeCodigo? Copia, string? Sha) UltimaEnDisco()
        {
            // The newest folder is chosen by the date inside its version file, not by folder name,
            // because names are commit hashes with no order.
            var candidatas = Directory.EnumerateDirectories(Raiz())
                .Select(d => (Carpeta: d, Detalle: Combine(d, ArchivoVersion)))
                .Where(x => File.Exists(x.Detalle))
                .Select(x => (x.Carpeta, Version: JsonSerializer.Deserialize<VersionDeCopia>(File.ReadAllText(x.Detalle))))
                .Where(x => x.Version is not null)
                .OrderByDescending(x => x.Version!.Fecha)
                .FirstOrDefault();
            if (candidatas.Version is null)
            {
                return (null, null);
            }
            var copia = new CopiaDeCodigo(candidatas.Carpeta, Version(candidatas.Version.Rama, candidatas.Version.Sha),
                Directory.EnumerateFiles(candidatas.Carpeta, "*", SearchOption.AllDirectories)
                    .Select(f => GetRelativePath(candidatas.Carpeta, f).Replace(DirectorySeparatorChar, '/'))
                    .Where(r => !r.Equals(ArchivoVersion, StringComparison.Ordinal)));
            return (copia, candidatas.Version.Sha);
        }

        /// <summary>Borra las carpetas que quedaron a medio bajar y, si hace falta, todas salvo la actual.</summary>
        private static void Limpiar(string? conservar, bool conservarLaUltima)
        {
            foreach (var carpeta in Directory.EnumerateDirectories(Raiz()))
            {
                var nombre = GetFileName(carpeta);
                // Names are compared ignoring case because commit hashes may come back in either
                // case.
                if (nombre.EndsWith(".bajando", StringComparison.Ordinal) || (conservarLaUltima && !string.Equals(nombre, conservar, StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        Directory.Delete(carpeta, true);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Nada crítico: el código en disco no es el estado del programa, no vale la pena que un
                        // archivo trabado tumbe la descarga, y el intento se repite en la próxima limpieza
                    }
                }
            }
        }

        private static string Raiz() => Combine(FuncionesComunes.PUBLIC_PATH, "ralbetia", "codigo");

        /// <summary>
        /// Shows at most 9 characters of the commit, e.g. "main @ 1a2b3c4d5".
        /// </summary>
        private static string Version(string rama, string sha) => $"{rama} @ {sha[..Math.Min(9, sha.Length)]}";

        private readonly IOptions<RalbeTiaOptions> _opciones;

        private readonly IHttpClientFactory _http;

        /// <summary>
        /// Se guarda con cada carpeta: la rama, el commit de la copia y cuándo se bajó; la fecha sirve
        /// para quedarse con la más reciente al arrancar.
        /// </summary>
        private sealed record VersionDeCopia(string Rama, string Sha, DateTime Fecha);
    }
}
