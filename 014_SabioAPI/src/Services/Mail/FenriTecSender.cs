/*
 * Sends mail either over SMTP straight to Amazon SES or, when SMTP credentials or host are
 * missing, by posting the request as JSON to an HTTP relay. Both public send methods go through
 * EnviarInternoAsync. On the SES path it validates the addresses, strips suppressed recipients,
 * applies an hourly limit per key, waits for a turn in a shared token bucket and then builds the
 * MailMessage. The relay path skips suppression and the token bucket. Every instance in the
 * process shares the hourly send log, the token bucket and the last-warning timestamp, which are
 * all static. Most failures come back as response objects built by Fallo, not as exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using Comunes;
using Comunes.Models;
using Microsoft.Extensions.Options;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Mail;
using static Comunes.MyLogger;

namespace SabioAPI.Services.Mail
{
  public class FenriTecSender : ServiceErrorBase, IFenriTecSender
  {
    /// <summary>
    /// The API key travels in this header on both relay calls, sending and the suppression lookup.
    /// </summary>
    private const string HeaderApiKey = "X-Brimetro-Mail-Key";

    // Envíos por cuit|replyTo por hora en este servidor.
    private static readonly ConcurrentDictionary<string, List<long>> EnviosPorClave = new();

    // Ritmo hacia SES: un balde de tokens compartido por todo el proceso, con MaxPorSegundo tokens
    // por segundo y una cola de hasta EsperaMaximaSegundos de espera. Se arma la primera vez que hay
    // un envío y se rearma si cambia la config.
    private static (int PorSegundo, int Espera, TokenBucketRateLimiter Balde)? _ritmo;
    /// <summary>
    /// Guards every read and rebuild of _ritmo, so two concurrent first sends cannot each build
    /// their own bucket.
    /// </summary>
    private static readonly object CandadoRitmo = new();

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON from the relay fill the PascalCase DTO
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonRelay = new()
    {
      PropertyNameCaseInsensitive = true
    };

    // Una consulta de supresión que falla se avisa como mucho una vez por hora.
    private static DateTime _ultimoAvisoConsulta;

    private readonly IOptions<FenriTecConfig> _options;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly FenriTecSupresion _supresion;

    public FenriTecSender(
      IOptions<FenriTecConfig> options,
      IHttpClientFactory httpClientFactory,
      FenriTecSupresion supresion)
    {
      _options = options;
      _httpClientFactory = httpClientFactory;
      _supresion = supresion;
    }

    /// <summary>
    /// This is evaluated on every access, and a null options value falls back to a freshly built
    /// config object.
    /// </summary>
    private FenriTecConfig _config => _options.Value ?? new FenriTecConfig();

    /// <summary>
    /// Needs only a user/password pair or a relay URL, not a host. With credentials but no host and
    /// no relay URL, this is true, yet sends take the relay path and get a 503.
    /// </summary>
    public bool IsConfigured =>
      _config.Enabled &&
      ((!string.IsNullOrWhiteSpace(_config.User) && !string.IsNullOrWhiteSpace(_config.Password)) ||
       !string.IsNullOrWhiteSpace(_config.RelayUrl));

    /// <summary>
    /// Decides the route everywhere in this class: suppression filtering, SES pacing and where
    /// SuprimidosAsync looks.
    /// </summary>
    public bool TieneSmtpSes =>
      _config.Enabled &&
      !string.IsNullOrWhiteSpace(_config.User) &&
      !string.IsNullOrWhiteSpace(_config.Password) &&
      !string.IsNullOrWhiteSpace(_config.Host);

    public Task<FenriTecEnviarResponseDTO> SendAsync(FenriTecEnviarRequestDTO request, CancellationToken cancellationToken = default) =>
      EnviarInternoAsync(request, esAviso: false, cancellationToken);

    /// <summary>
    /// Event notices use a per-recipient hourly limit instead of the per-CUIT one, never carry
    /// attachments and are tagged tipo=aviso.
    /// </summary>
    public Task<FenriTecEnviarResponseDTO> SendAvisoEventoAsync(FenriTecEnviarRequestDTO request, CancellationToken cancellationToken = default) =>
      EnviarInternoAsync(request, esAviso: true, cancellationToken);

    private async Task<FenriTecEnviarResponseDTO> EnviarInternoAsync(
      FenriTecEnviarRequestDTO request,
      bool esAviso,
      CancellationToken cancellationToken)
    {
      // The checks run in order: disabled gives 503, then a missing or '@'-less Para gives 400,
      // then a missing or '@'-less ReplyTo gives 400. An '@' anywhere in the string is the only
      // format test.
      if (!_config.Enabled)
        return Fallo(503, "Brimetro Mail no está habilitado en este servidor.");

      if (request == null || string.IsNullOrWhiteSpace(request.Para) || !request.Para.Contains('@'))
        return Fallo(400, "Falta un destinatario válido.");

      if (string.IsNullOrWhiteSpace(request.ReplyTo) || !request.ReplyTo.Contains('@'))
        return Fallo(400, "Falta la dirección de respuesta (Reply-To).");

      // Los correos rebotados o dados de baja se sacan del envío: a los demás se les manda igual.
      // Solo se filtra en el SES directo; el relay filtra de su lado.
      var suprimidos = new List<FenriTecSuprimidoDTO>();
      if (TieneSmtpSes)
      {
        // Filtrar returns the list that remains plus the entries it removed. The same is done for
        // Cc and Cco so that no copy reaches a suppressed address.
        var (para, suprimidosPara) = _supresion.Filtrar(request.Para);
        var (cc, suprimidosCc) = _supresion.Filtrar(request.Cc);
        var (bcc, suprimidosBcc) = _supresion.Filtrar(request.Cco);

        suprimidos = [.. suprimidosPara, .. suprimidosCc, .. suprimidosBcc];

        if (suprimidos.Count > 0)
        {
          // Only Para is tested here. If every Para address was suppressed, the send is refused
          // even when Cc or Cco still have recipients, and unlike Fallo the response carries no
          // Error object.
          if (!para.Contains('@'))
          {
            // No queda ningún destinatario: se devuelve por qué.
            return new FenriTecEnviarResponseDTO
            {
              Success = false,
              Mensaje = string.Join(" ", suprimidos.Select(FenriTecSupresion.Texto)),
              Suprimidos = suprimidos,
            };
          }

          // The request is changed in place, and only when something was suppressed, so the
          // caller's object ends up holding the filtered lists.
          request.Para = para;
          request.Cc = cc;
          request.Cco = bcc;
        }
      }

      string clave;
      int limite;
      if (esAviso)
      {
        clave = "aviso:" + request.Para.Trim().ToLowerInvariant();
        limite = _config.MaxAvisosPerDestPerHour;
      }
      else
      {
        // A CUIT is only trimmed, while a Reply-To fallback is also lowercased, so case
        // differences in the address share one counter.
        clave = !string.IsNullOrWhiteSpace(request.Cuit)
          ? request.Cuit.Trim()
          : request.ReplyTo.Trim().ToLowerInvariant();
        limite = _config.MaxPerCuitPerHour;
      }

      // The send is counted before delivery is tried, so a later SMTP or relay failure still uses
      // up one slot of the hour.
      if (!RegistrarYPermitir(clave, limite))
      {
        logger.Warning("FenriTec rate limit excedido para {Clave}", clave);
        return Fallo(429, "Se superó el límite de envíos por hora. Probá más tarde.");
      }

      // Relay sends go out right away. Pacing toward SES applies only to the direct SMTP path.
      if (!TieneSmtpSes)
        return await EnviarRelayAsync(request, cancellationToken).ConfigureAwait(false);

      // Solo el SMTP directo a SES espera su turno en el ritmo.
      RateLimitLease turno = null;
      // A null result means pacing is off. The lease then stays null, the using statement accepts
      // it, and the IsAcquired check below does not match.
      var pedidoTurno = TurnoAsync(cancellationToken);
      if (pedidoTurno.HasValue)
        turno = await pedidoTurno.Value.ConfigureAwait(false);

      // The lease is held until the method ends, which is after the SMTP send finishes.
      using var liberarTurno = turno;
      // A lease that is not acquired means the queue was full. For example, with 10 per second and
      // 30 seconds of wait, 300 requests can be waiting, and the 301st is refused at once.
      if (liberarTurno is { IsAcquired: false })
      {
        logger.Warning("FenriTec: la cola del ritmo hacia SES está llena ({PorSegundo}/s, {Espera} s de espera)", _config.MaxPorSegundo, _config.EsperaMaximaSegundos);
        return Fallo(429, "El servidor de mails tiene mucha cola en este momento: probá de nuevo en unos minutos.");
      }

      var respuesta = await EnviarSmtpSesAsync(request, esAviso, cancellationToken).ConfigureAwait(false);

      // Suppressed addresses are reported back only on the SES path and only alongside the result
      // of an actual send attempt.
      if (suprimidos.Count > 0)
        respuesta.Suprimidos = suprimidos;

      return respuesta;
    }

    /// <summary>
    /// Pide al balde del ritmo hacia SES un turno para el envío.
    /// <see cref="RateLimitLease.IsAcquired"/> viene falso si la cola ya está llena.
    /// Null si el ritmo está apagado (MaxPorSegundo en cero o menos).
    /// </summary>
    private ValueTask<RateLimitLease>? TurnoAsync(CancellationToken cancellationToken)
    {
      int porSegundo = _config.MaxPorSegundo;
      if (porSegundo <= 0)
        return null;

      // Clamped to at least one second, so the queue limit below is never zero while pacing is on.
      int esperaMaxima = Math.Max(1, _config.EsperaMaximaSegundos);
      TokenBucketRateLimiter balde;
      lock (CandadoRitmo)
      {
        // The bucket is rebuilt only when either setting changes. Requests already queued on the
        // previous bucket stay on it.
        if (_ritmo is not { } ritmo || ritmo.PorSegundo != porSegundo || ritmo.Espera != esperaMaxima)
        {
          // TokenLimit equal to the rate allows a burst of porSegundo sends at once. Each send
          // asks for one token, so QueueLimit counts waiting sends.
          _ritmo = (porSegundo, esperaMaxima, new TokenBucketRateLimiter(new TokenBucketRateLimiterOptions
          {
            TokenLimit = porSegundo,
            TokensPerPeriod = porSegundo,
            ReplenishmentPeriod = TimeSpan.FromSeconds(1),
            AutoReplenishment = true,
            QueueLimit = porSegundo * esperaMaxima,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
          }));
        }

        // Only the reference is taken under the lock. Waiting in AcquireAsync happens outside it,
        // so a queued send never blocks other threads from reaching the bucket.
        balde = _ritmo.Value.Balde;
      }

      return balde.AcquireAsync(1, cancellationToken);
    }

    public async Task<List<FenriTecSuprimidoDTO>> SuprimidosAsync(IEnumerable<string> mails, CancellationToken cancellationToken = default)
    {
      // Blank entries are dropped and duplicates that differ only in case collapse to one, so an
      // empty result returns without any lookup.
      var lista = mails.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      if (lista.Count == 0)
        return [];

      if (TieneSmtpSes)
        return _supresion.Buscar(lista);

      // With neither SES nor a relay URL there is nothing to ask, so an empty list means "not
      // known", not "none suppressed".
      if (!_config.Enabled || string.IsNullOrWhiteSpace(_config.RelayUrl))
        return [];

      try
      {
        // La consulta vive junto al envío en el mismo relay, así que se deriva de su URL:
        // se cambia el último tramo por "supresion".
        var urlSupresion = _config.RelayUrl.Trim().TrimEnd('/');
        // A relay URL ending in /mail/enviar/ is trimmed to /mail/enviar and becomes
        // /mail/supresion. With no '/' at all, LastIndexOf gives -1 and the result is just
        // "supresion".
        urlSupresion = urlSupresion[..(urlSupresion.LastIndexOf('/') + 1)] + "supresion";

        var http = _httpClientFactory.CreateClient();
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, urlSupresion);
        httpRequest.Headers.TryAddWithoutValidation(HeaderApiKey, _config.ApiKey);
        httpRequest.Content = JsonContent.Create(new FenriTecSupresionConsultaDTO { Mails = lista });

        using var response = await http.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
          var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
          return JsonSerializer.Deserialize<FenriTecSupresionRespuestaDTO>(body, JsonRelay)?.Suprimidos ?? [];
        }

        // A non-success status is logged through the throttle and still ends in an empty list, the
        // same as no suppressed addresses.
        AvisarConsultaFallida($"HTTP {(int)response.StatusCode}");
      }
      catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
      {
        // The filter lets an OperationCanceledException through only when the caller's token was
        // cancelled. Other cancellations, such as HttpClient timeouts, are logged here.
        AvisarConsultaFallida(exception.Message);
      }

      return [];
    }

    // Se avisa una sola vez por hora para no llenar los logs por cada envío.
    private static void AvisarConsultaFallida(string motivo)
    {
      // The field starts at DateTime.MinValue, so the first failure always logs. There is no lock,
      // so concurrent failures can each log once.
      if (DateTime.UtcNow - _ultimoAvisoConsulta < TimeSpan.FromHours(1))
        return;

      _ultimoAvisoConsulta = DateTime.UtcNow;
      logger.Warning("FenriTec: no se pudo consultar la lista de supresión del relay ({Motivo}); se manda igual y el relay los frena", motivo);
    }

    public bool ApiKeyValida(string provided)
    {
      // An empty configured key rejects every value, so an unset key never matches a blank header.
      var esperado = _config.ApiKey ?? "";
      if (string.IsNullOrWhiteSpace(esperado) || string.IsNullOrWhiteSpace(provided))
        return false;

      var bytesRecibidos = Encoding.UTF8.GetBytes(provided.Trim());
      var bytesEsperados = Encoding.UTF8.GetBytes(esperado.Trim());
      // Both sides are trimmed before comparing, and FixedTimeEquals takes the same time wherever
      // the bytes differ.
      return bytesRecibidos.Length == bytesEsperados.Length && CryptographicOperations.FixedTimeEquals(bytesRecibidos, bytesEsperados);
    }

    private async Task<FenriTecEnviarResponseDTO> EnviarSmtpSesAsync(
      FenriTecEnviarRequestDTO request,
      bool esAviso,
      CancellationToken cancellationToken)
    {
      try
      {
        using var correo = new MailMessage();
        var fromName = string.IsNullOrWhiteSpace(request.FromName)
          ? _config.FromNameDefault
          : request.FromName.Trim();
        correo.From = new MailAddress(_config.FromAddress.Trim(), fromName);

        // Entries without '@' are skipped. An entry with '@' that MailAddressCollection cannot
        // parse throws, which ends in the 500 below.
        AgregarDirecciones(correo.To, request.Para);
        if (!string.IsNullOrWhiteSpace(request.Cc))
          AgregarDirecciones(correo.CC, request.Cc);
        if (!string.IsNullOrWhiteSpace(request.Cco))
          AgregarDirecciones(correo.Bcc, request.Cco);

        // Reply-To may hold several addresses separated by commas or semicolons. Each is parsed on
        // its own, and one bad address fails the whole send.
        foreach (var replyTo in request.ReplyTo.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
          correo.ReplyToList.Add(new MailAddress(replyTo.Trim()));

        correo.Subject = request.Asunto ?? "";
        correo.Body = request.Cuerpo ?? "";
        correo.IsBodyHtml = request.EsHtml;

        if (!esAviso)
          Adjuntar(correo, request.Adjuntos);

        AgregarHeadersSes(correo, request, esAviso);

        // A new client is made for each send. Its timeout is 120000 ms, which is two minutes.
        using var smtp = new SmtpClient(_config.Host.Trim(), _config.Port)
        {
          EnableSsl = true,
          Credentials = new NetworkCredential(_config.User.Trim(), _config.Password),
          Timeout = 120000,
        };

        // The token is checked only once, here, because this SendMailAsync overload takes no token
        // and runs until it finishes or times out.
        cancellationToken.ThrowIfCancellationRequested();
        await smtp.SendMailAsync(correo).ConfigureAwait(false);

        return new FenriTecEnviarResponseDTO { Success = true, Mensaje = "OK" };
      }
      catch (Exception exception)
      {
        logger.Error(exception, "FenriTec SES SMTP falló para {Para} cuit={Cuit}", request.Para, request.Cuit);
        // The exception text is passed back to the caller inside the message.
        return Fallo(500, "No se pudo enviar el mail. " + exception.Message);
      }
    }

    private async Task<FenriTecEnviarResponseDTO> EnviarRelayAsync(FenriTecEnviarRequestDTO request, CancellationToken cancellationToken)
    {
      if (string.IsNullOrWhiteSpace(_config.RelayUrl))
        return Fallo(503, "Brimetro Mail no tiene SMTP SES ni URL de relay.");

      try
      {
        var http = _httpClientFactory.CreateClient();
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, _config.RelayUrl);
        httpRequest.Headers.TryAddWithoutValidation(HeaderApiKey, _config.ApiKey);
        // The whole request, including attachments, is sent as JSON, and the relay does its own
        // filtering and limits.
        httpRequest.Content = JsonContent.Create(request);

        var response = await http.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
          return JsonSerializer.Deserialize<FenriTecEnviarResponseDTO>(body, JsonRelay)
                 ?? new FenriTecEnviarResponseDTO { Success = true, Mensaje = "OK" };

        logger.Warning("FenriTec relay HTTP {Status} {Body}", (int)response.StatusCode, body);
        // A relay error body that parses as an unsuccessful response with a message is returned as
        // is. Otherwise a generic failure carries the relay's status code.
        var parsed = LeerRespuesta(body);
        if (parsed != null && !parsed.Success && !string.IsNullOrEmpty(parsed.Mensaje))
          return parsed;

        return Fallo((int)response.StatusCode, "No se pudo enviar el mail por el relay central.");
      }
      catch (Exception exception)
      {
        logger.Error(exception, "FenriTec relay HTTP falló");
        return Fallo(500, "No se pudo contactar el relay de mail.");
      }
    }

    private static FenriTecEnviarResponseDTO LeerRespuesta(string body)
    {
      try
      {
        return JsonSerializer.Deserialize<FenriTecEnviarResponseDTO>(body, JsonRelay);
      }
      catch (JsonException)
      {
        // A body that is not valid JSON counts as unreadable, and the caller falls back to the
        // generic failure.
        return null;
      }
    }

    private static void AgregarDirecciones(MailAddressCollection dest, string lista)
    {
      foreach (var raw in lista.Replace(';', ',').Split(',', StringSplitOptions.RemoveEmptyEntries))
      {
        var mail = raw.Trim();
        if (mail.Contains('@'))
          dest.Add(mail);
      }
    }

    private void AgregarHeadersSes(
      MailMessage correo,
      FenriTecEnviarRequestDTO request,
      bool esAviso)
    {
      // Without a configuration set, no SES headers are added at all, tags included.
      if (string.IsNullOrWhiteSpace(_config.ConfigurationSet))
        return;

      correo.Headers.Add("X-SES-CONFIGURATION-SET", _config.ConfigurationSet.Trim());

      var tags = new List<string> { "tipo=" + (esAviso ? "aviso" : "transralsarenl") };
      var replyTag = ValorTag(request.ReplyTo);
      if (!string.IsNullOrWhiteSpace(replyTag))
        tags.Add("replyTo=" + replyTag);

      var cuitTag = ValorTag(request.Cuit);
      if (!string.IsNullOrWhiteSpace(cuitTag))
        tags.Add("cuit=" + cuitTag);

      var empresaTag = ValorTag(request.Empresa);
      if (!string.IsNullOrWhiteSpace(empresaTag))
        tags.Add("empresa=" + empresaTag);

      // SES reads the tags as name=value pairs separated by commas, which is why ValorTag removes
      // commas from every value.
      correo.Headers.Add("X-SES-MESSAGE-TAGS", string.Join(", ", tags));
    }

    /// <summary>
    /// Deja el valor en las letras y los signos que SES admite en los tags: letras y números
    /// (las acentuadas quedan sin acento: "canción" queda "cancion"), @ . + - _ / = y nada más.
    /// Los espacios se vuelven guiones bajos y el resto se descarta. Se corta a 256 caracteres.
    /// </summary>
    private static string ValorTag(string raw)
    {
      if (string.IsNullOrWhiteSpace(raw)) return "";
      var salida = new StringBuilder(raw.Length);
      // FormD splits "é" into 'e' plus a combining accent, and the accent fails both tests below,
      // so "José Pérez SA" becomes "Jose_Perez_SA".
      var normalizado = raw.Trim().Normalize(NormalizationForm.FormD);
      for (int i = 0; i < normalizado.Length; i++)
      {
        char c = normalizado[i];
        if (char.IsAsciiLetterOrDigit(c) || c is '@' or '.' or '+' or '-' or '_' or '/' or '=')
          salida.Append(c);
        else if (char.IsWhiteSpace(c))
          salida.Append('_');
      }
      var limpio = salida.ToString();
      // The cut is applied after cleaning, so the length counts only the characters that are kept.
      return limpio.Length <= 256 ? limpio : limpio[..256];
    }

    private static void Adjuntar(MailMessage correo, List<FenriTecAdjuntoDTO> adjuntos)
    {
      if (adjuntos == null)
        return;

      foreach (var adjunto in adjuntos)
      {
        if (string.IsNullOrWhiteSpace(adjunto.ContenidoBase64))
          continue;

        // Invalid base64 throws FormatException, which fails the whole send with a 500 in
        // EnviarSmtpSesAsync.
        var bytes = Convert.FromBase64String(adjunto.ContenidoBase64);
        var nombre = string.IsNullOrWhiteSpace(adjunto.Nombre) ? "adjunto.bin" : adjunto.Nombre.Trim();
        var tipo = string.IsNullOrWhiteSpace(adjunto.ContentType) ? "application/octet-stream" : adjunto.ContentType;
        // The stream belongs to the attachment and is released when the MailMessage's using block
        // disposes it.
        correo.Attachments.Add(new Attachment(new MemoryStream(bytes), nombre, tipo));
      }
    }

    /// <summary>
    /// A sliding one-hour window of Unix-second timestamps per key. With a limit of 50 and 50
    /// stamps inside the last hour, the next send is refused until the oldest stamp falls out.
    /// </summary>
    private static bool RegistrarYPermitir(string clave, int maxPorHora)
    {
      // A limit of zero or less turns counting off, and nothing is recorded.
      if (maxPorHora <= 0)
        return true;

      var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      var corte = now - 3600;
      // Each key's list is its own lock, and keys are never removed from the dictionary.
      var envios = EnviosPorClave.GetOrAdd(clave, _ => []);
      lock (envios)
      {
        // Only stamps strictly older than the cut are dropped, so one exactly 3600 seconds old
        // still counts. Refused attempts are not recorded.
        envios.RemoveAll(t => t < corte);
        if (envios.Count >= maxPorHora)
          return false;

        envios.Add(now);
        return true;
      }
    }

    /// <summary>
    /// 401 can arrive only as a relay status code. All other codes, such as 400, 500 and 503, get
    /// the generic title.
    /// </summary>
    private static FenriTecEnviarResponseDTO Fallo(int status, string mensaje) =>
      new FenriTecEnviarResponseDTO
      {
        Success = false,
        Mensaje = mensaje,
        Error = new ErrorModelDTO
        {
          ErrorTitle = status switch
          {
            429 => "Too Many Requests",
            401 => "Unauthorized",
            _ => "Error"
          },
          StatusCode = status,
          Detail = mensaje
        }
      };
  }
}
