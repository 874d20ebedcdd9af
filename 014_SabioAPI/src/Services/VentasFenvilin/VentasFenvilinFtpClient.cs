/*
 * Lists, downloads, renames and uploads text files in the FTP directory named by
 * ScheduledJobItemConfig. Every operation builds its request through Crear, which normalizes the
 * path and applies the shared connection settings. Responses are awaited with WaitAsync, so
 * cancellation ends the wait, while the request itself is bounded by the timeout set in Crear.
 * Text is read as Latin1.
 */
using Comunes.Models;
using System.Net;
using System.Text;

namespace SabioAPI.Services.VentasFenvilin;

/// <summary>FTP simple sobre FtpWebRequest para el sub servicio de importación.</summary>
internal static class VentasFenvilinFtpClient
{
    public static async Task<List<string>> ListarAsync(ScheduledJobItemConfig cfg, CancellationToken ct)
    {
        var req = Crear(cfg, "", WebRequestMethods.Ftp.ListDirectory);
        using var resp = (FtpWebResponse)await req.GetResponseAsync().WaitAsync(ct);
        await using var stream = resp.GetResponseStream();
        using var reader = new StreamReader(stream, Encoding.Latin1);
        var texto = await reader.ReadToEndAsync(ct);
        var lista = new List<string>();
        // The listing is split on CR and LF. Path.GetFileName drops any directory the server
        // prepends, so "in/a.txt" becomes "a.txt", and blank lines are skipped.
        foreach (var linea in texto.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var nombre = Path.GetFileName(linea.Trim());
            if (!string.IsNullOrWhiteSpace(nombre)) lista.Add(nombre);
        }
        return lista;
    }

    public static async Task<string> DescargarAsync(ScheduledJobItemConfig cfg, string archivo, CancellationToken ct)
    {
        var req = Crear(cfg, archivo, WebRequestMethods.Ftp.DownloadFile);
        using var resp = (FtpWebResponse)await req.GetResponseAsync().WaitAsync(ct);
        await using var stream = resp.GetResponseStream();
        using var reader = new StreamReader(stream, Encoding.Latin1);
        return await reader.ReadToEndAsync(ct);
    }

    public static async Task RenombrarAsync(ScheduledJobItemConfig cfg, string origen, string destino, CancellationToken ct)
    {
        var req = Crear(cfg, origen, WebRequestMethods.Ftp.Rename);
        req.RenameTo = destino;
        // The response is awaited only so the rename completes, then it is closed at once.
        using var resp = (FtpWebResponse)await req.GetResponseAsync().WaitAsync(ct);
        resp.Close();
    }

    public static async Task SubirAsync(ScheduledJobItemConfig cfg, string archivo, string contenido, CancellationToken ct)
    {
        // Characters this encoding cannot represent are written as "?" instead of throwing. Null
        // content uploads an empty file.
        var encoding = Encoding.GetEncoding(28591,
            new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);
        var bytes = encoding.GetBytes(contenido ?? "");
        var req = Crear(cfg, archivo, WebRequestMethods.Ftp.UploadFile);
        req.ContentLength = bytes.Length;
        // The request stream is disposed before GetResponseAsync, so the uploaded bytes are
        // complete when the response is read.
        await using (var stream = await req.GetRequestStreamAsync().WaitAsync(ct))
        {
            await stream.WriteAsync(bytes, ct);
        }
        using var resp = (FtpWebResponse)await req.GetResponseAsync().WaitAsync(ct);
        resp.Close();
    }

    private static FtpWebRequest Crear(ScheduledJobItemConfig cfg, string archivo, string metodo)
    {
        // FtpPath "entrada" with archivo "a.txt" gives "/entrada/a.txt", and a null path means the
        // root. An empty archivo addresses the directory itself, which the listing relies on.
        var ruta = (cfg.FtpPath ?? "/").Trim();
        if (!ruta.StartsWith('/')) ruta = "/" + ruta;
        if (!ruta.EndsWith('/')) ruta += "/";
        var rutaCompleta = string.IsNullOrWhiteSpace(archivo) ? ruta : ruta + archivo;

        // A port of zero or less falls back to 21.
        var uri = new UriBuilder("ftp", cfg.FtpHost, cfg.FtpPort > 0 ? cfg.FtpPort : 21, rutaCompleta).Uri;
        var req = (FtpWebRequest)WebRequest.Create(uri);
        req.Method = metodo;
        req.Credentials = new NetworkCredential(cfg.FtpUser, cfg.FtpPassword);
        req.UsePassive = true;
        req.UseBinary = true;
        req.KeepAlive = false;
        req.Timeout = 120_000;
        return req;
    }
}
