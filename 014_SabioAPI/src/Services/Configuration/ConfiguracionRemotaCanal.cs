using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using QuataTia.DTOs.Configuration;
using SabioAPI.Services.Despliegue;
using SabioAPI.Services.Playground;

namespace SabioAPI.Services.Configuration;

/// <summary>Servicio de fondo que mantiene el canal de este servidor con la
/// central de configuración remota: se anuncia, cumple los pedidos que
/// recibe y devuelve las respuestas en el anuncio siguiente.</summary>
public sealed class ConfiguracionRemotaCanal(IConfiguration configuration, ConfiguracionRemotaCentral central, ConfiguracionServidorService configuracion, IHttpClientFactory httpClients) : BackgroundService
{
    /// <summary>Espera entre anuncios cuando la central no trae pedidos ni
    /// pide seguir escuchando.</summary>
    private static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan[] Esperas = [TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5)];
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public const string ClienteHttp = "configuracion-remota";

    private IConfiguration _configuration = configuration;
    private ConfiguracionRemotaCentral _central = central;
    private ConfiguracionServidorService _configuracion = configuracion;
    private IHttpClientFactory _httpClients = httpClients;
    private int _ultimoRechazo;

    /// <summary>Responde al reto (64 caracteres hexadecimales) con la prueba
    /// derivada de la llave guardada de este servidor; sin reto válido o sin
    /// identidad guardada, null.</summary>
    public static string PruebaDeIdentidad(string reto)
    {
        // The challenge must be exactly 64 hex characters before any proof is computed.
        if (ConfiguracionRemotaCentral.EsHexa(reto, 64) && IdentidadGuardada() is { } Guardada)
            return ConfiguracionRemotaCentral.Prueba(ConfiguracionRemotaCentral.Hash(Guardada.Llave), reto);
        return null;
    }

    /// <summary>La identidad de este servidor, si ya la tiene guardada.</summary>
    public static (string Id, string Llave)? IdentidadDeEsteServidor()
        => IdentidadGuardada();

    private bool Activo
        => !ConfiguracionViva.Apagada && !ConfiguracionRemotaCentral.EsCentral(_configuration)
        && (!bool.TryParse(_configuration["Settings:ConfiguracionRemota:Anunciar"], out var A) || A)
        && (VersionDelSistema.Numero is not null || !string.IsNullOrWhiteSpace(_configuration["Settings:ConfiguracionRemota:UrlCentral"]));

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var Respuestas = new List<RespuestaRemotaDTO>(); // se envían en el anuncio SIGUIENTE
        var Fallas = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // While inactive, the conditions are checked again every 5 minutes.
                if (!Activo) { await Task.Delay(TimeSpan.FromMinutes(5), ct); continue; }
                CanalRemotoDTO Canal;
                try
                { Canal = await AnunciarAsync(Respuestas, ct); }
                catch (Exception E) when ((E is HttpRequestException or IOException or JsonException or TaskCanceledException) && !ct.IsCancellationRequested)
                {
                    Canal = null;
                }
                // Backoff grows with consecutive failures and then stays at the last step: Fallas
                // 0 waits 30 s, 1 waits 1 min, 2 waits 2 min, 3 or more wait 5 min. The index is
                // read before the increment.
                if (Canal is null) { await Task.Delay(Esperas[Math.Min(Fallas++, Esperas.Length - 1)], ct); continue; }
                Fallas = 0;
                // The responses are replaced only after an announcement succeeds. If an
                // announcement fails, the same responses are sent again on the next attempt.
                Respuestas = [];
                foreach (var Pedido in Canal.Pedidos)
                    Respuestas.Add(await HacerAsync(Pedido, ct));
                // There is no pause when results are waiting or the hub asks to keep listening.
                // The next announcement then goes out at once and carries the results.
                if (Respuestas.Count is 0 && !Canal.Escuchar)
                    await Task.Delay(Intervalo, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>El servidor se anuncia a la central con su identidad, sus
    /// empresas, su dirección pública y las respuestas de la vuelta anterior;
    /// la central contesta con el canal y sus pedidos. Si la central rechaza
    /// el anuncio se avisa una sola vez por cada estado distinto.</summary>
    private async Task<CanalRemotoDTO> AnunciarAsync(List<RespuestaRemotaDTO> respuestas, CancellationToken ct)
    {
        var (Id, Llave) = Identidad();
        var Anuncio = new AnuncioRemotoDTO
        {
            Id = Id,
            Llave = Llave,
            Empresas = [.. _configuration.GetSection("Settings:Empresas").GetChildren()
                .Where(E => !BasesDemo.EsDemo(E["Database"]))
                .Select(E => new EmpresaRemotaDTO { Alias = E.Key, Nombre = E["Nombre"] })],
            UrlPublica = _configuration["Settings:UrlPublicaApi"]?.Trim() is { Length: > 0 } U ? U : null,
            Sistema = VersionDelSistema.Texto,
            Canal = VersionDelSistema.Canal,
            Respuestas = respuestas,
        };
        var Cliente = _httpClients.CreateClient(ClienteHttp);
        using var Res = await Cliente.PostAsJsonAsync(_central.UrlCentral + "/configuracion-remota/canal", Anuncio, Json, ct);
        if (!Res.IsSuccessStatusCode)
        {
            var Estado = (int)Res.StatusCode;
            // A warning is logged only when the status differs from the last rejection. A success
            // resets this to 0, so a rejection after a success is logged again.
            if (Interlocked.Exchange(ref _ultimoRechazo, Estado) != Estado)
                MyLogger.logger.Warning("Configuración remota: la central contestó {Estado} al anuncio de este servidor{Motivo}", Estado, Estado is 403 ? " (no reconoce su llave: hay que olvidarlo en la central para que se vuelva a anotar)" : string.Empty);
            return null;
        }
        Interlocked.Exchange(ref _ultimoRechazo, 0);
        // A JSON null body yields null, which the loop treats as a failure.
        return await Res.Content.ReadFromJsonAsync<CanalRemotoDTO>(Json, ct);
    }

    /// <summary>Cumple un pedido de la central a nombre de quien lo pidió
    /// (o de "central" si no lo dice); la respuesta lleva su estado y su
    /// cuerpo.</summary>
    private async Task<RespuestaRemotaDTO> HacerAsync(PedidoRemotoDTO pedido, CancellationToken ct)
    {
        var Usuario = string.IsNullOrWhiteSpace(pedido.Usuario) ? "central" : pedido.Usuario;
        var Respuesta = await _configuracion.HacerAsync(pedido, Usuario, ct);
        // Status is 200 on success, otherwise the error's own status if it is positive, otherwise
        // 400. The body is serialized with the runtime type, so properties of a derived response
        // are included.
        return new RespuestaRemotaDTO { PedidoId = pedido.Id, Estado = Respuesta.Success ? 200 : Respuesta.Error?.StatusCode is > 0 and var S ? S : 400, Cuerpo = JsonSerializer.Serialize(Respuesta, Respuesta.GetType(), Json) };
    }

    /// <summary>Este servidor se reconoce solo: un Id y una llave al azar,
    /// la primera vez que corre, guardados en la carpeta del servidor.</summary>
    private static (string Id, string Llave) Identidad()
    {
        if (IdentidadGuardada() is { } Guardada) return Guardada;
        var Nueva = (Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
        Directory.CreateDirectory(Path.GetDirectoryName(Archivo));
        File.WriteAllText(Archivo, JsonSerializer.Serialize(new Dictionary<string, string> { ["Id"] = Nueva.Item1, ["Llave"] = Nueva.Item2 }));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Archivo, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return Nueva;
    }

    private static (string Id, string Llave)? IdentidadGuardada()
    {
        try
        {
            if (!File.Exists(Archivo)) return null;
            var Leido = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Archivo));
            // 32 and 64 are the hex lengths of the 16 and 32 random bytes written by Identidad. A
            // file that fails this check reads as absent, and Identidad then overwrites it with a
            // new identity.
            return Leido is not null && Leido.TryGetValue("Id", out var Id) && Leido.TryGetValue("Llave", out var Llave)
                && Id.Length is 32 && Llave.Length is 64 ? (Id, Llave) : null;
        }
        catch (JsonException) { return null; }
    }

    private static string Archivo => Path.Combine(FuncionesComunes.PUBLIC_PATH, ClienteHttp, "este-servidor.json");
}
