using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Services.Agenda;
using Comunes;

namespace SabioAPI.Services.MercadoLibre
{
    /// <summary>
    /// Lo que este servidor sabe de la aplicación de Mercado Libre: cómo la identifica,
    /// dónde están los caminos, cómo se piden tokens y cómo entra cada pedido
    /// autenticado.
    /// </summary>
    public sealed class MercadoLibreApp
    {
        public const string ClienteHttp = "mercadolibre";
        public const string Sitio = "MLA";

        ///<summary>La base de todos los caminos.</summary>
        public const string Base = "https://api.mercadolibre.com";

        ///<summary>
        /// La aplicación de Mercado Libre que se usa si en la configuración falta
        /// o viene vacía.
        /// </summary>
        private const string AppIdDeSabio = "YOUR_MERCADOLIBRE_APP_ID";
        private const string SecretoDeSabio = "YOUR_MERCADOLIBRE_CLIENT_SECRET";

        ///<summary>
        /// La central a la que vuelve cada comercio si la configuración no da otra.
        /// </summary>
        private const string CentralDeSabio = "https://erp-central.example";

        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly IHttpClientFactory _httpClients;
        private readonly AgendaOAuth _oauth;

        public MercadoLibreApp(Microsoft.Extensions.Configuration.IConfiguration configuration, IHttpClientFactory httpClients, AgendaOAuth oauth)
        {
            _configuration = configuration;
            _httpClients = httpClients;
            _oauth = oauth;
        }

        public string AppId
        {
            get
            {
                string valor = _configuration["Settings:MercadoLibre:AppId"]?.Trim();
                return string.IsNullOrEmpty(valor) ? AppIdDeSabio : valor;
            }
        }

        private string Secreto
        {
            get
            {
                string valor = _configuration["Settings:MercadoLibre:ClientSecret"]?.Trim();
                return string.IsNullOrEmpty(valor) ? SecretoDeSabio : valor;
            }
        }

        public bool Configurada => AppId.Length > 0 && Secreto.Length > 0;

        /// <summary>La central adonde vuelven los comercios; por defecto, la de Sabio.</summary>
        public string Central
        {
            get
            {
                string valor = _configuration["Settings:MercadoLibre:UrlCentral"]?.Trim();
                return (string.IsNullOrWhiteSpace(valor) ? CentralDeSabio : valor).TrimEnd('/');
            }
        }

        /// <summary>Lugar donde llega el permiso en la central.</summary>
        public string Vuelta => Central + "/mercadolibre/volver";

        /// <summary>Lugar al que Mercado Libre nos avisa de los cambios de cada cuenta.</summary>
        public string DireccionAvisos => Central + "/webhooks/mercadolibre";

        /// <summary>Si la dirección dada es la de la central.</summary>
        public bool EsCentral(string urlApi) => _oauth.EsEstaApi(Central, urlApi);

        /// <summary>
        /// Lo que se le da al comercio para que abra Mercado Libre en el navegador
        /// y diga que sí.
        /// </summary>
        public string UrlAutorizar(string state) =>
            $"https://auth.mercadolibre.com.ar/authorization?response_type=code&client_id={Uri.EscapeDataString(AppId)}" +
            $"&redirect_uri={Uri.EscapeDataString(Vuelta)}&state={Uri.EscapeDataString(state)}" +
            _oauth.Pkce(state);

        /// <summary>Al volver el comercio con el código, se cambia por la llave y la renovación.</summary>
        public Task<MercadoLibreCanje> CanjearAsync(string code, string state, CancellationToken ct = default) =>
            PedirTokensAsync(new Dictionary<string, string>
            {
                ["grant_type"]    = "authorization_code",
                ["code"]          = code,
                ["redirect_uri"]  = Vuelta,
                ["code_verifier"] = _oauth.Verificador(state),
            }, ct);

        /// <summary>Pide una llave nueva con la renovación.</summary>
        public Task<MercadoLibreCanje> RenovarAsync(string renovar, CancellationToken ct = default) =>
            PedirTokensAsync(new Dictionary<string, string>
            {
                ["grant_type"]    = "refresh_token",
                ["refresh_token"] = renovar,
            }, ct);

        // Sin esto, un Mercado Libre que no contesta deja el proceso esperando
        // para siempre.
        private static readonly TimeSpan EsperaCanje = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Exchanges a form for tokens. Success needs a 2xx status, a non-blank access token, a
        /// non-blank refresh token and a user_id that parses as a long. Anything else comes back as
        /// a message, never as an exception, except for network failures and cancellation.
        /// </summary>
        private async Task<MercadoLibreCanje> PedirTokensAsync(Dictionary<string, string> form, CancellationToken ct)
        {
            if (!Configurada)
                return new MercadoLibreCanje(null, "este servidor no tiene cargada la aplicación de Mercado Libre", false);

            // The client id and secret are added to the caller's dictionary, so the logged
            // grant_type below still comes from the same form.
            form["client_id"]     = AppId;
            form["client_secret"] = Secreto;

            HttpClient http = _httpClients.CreateClient(ClienteHttp);
            using CancellationTokenSource corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 15-second cut also covers reading the body, because the same token is passed to
            // ReadAsStringAsync.
            corte.CancelAfter(EsperaCanje);
            using HttpRequestMessage req = new(HttpMethod.Post, Base + "/oauth/token")
            {
                Content = new FormUrlEncodedContent(form),
            };
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using HttpResponseMessage res = await http.SendAsync(req, corte.Token);
            string texto = await res.Content.ReadAsStringAsync(corte.Token);

            JsonObject datos = null;
            // A body that is not JSON, or is a JSON array, leaves datos null, and every field read
            // below then gives null instead of throwing.
            try { datos = JsonNode.Parse(texto) as JsonObject; }
            catch (JsonException) { }

            string token      = Texto(datos?["access_token"]);
            string renovacion = Texto(datos?["refresh_token"]);

            if (res.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(renovacion)
                && long.TryParse(Texto(datos?["user_id"]), out long comercio))
            {
                // A missing, unreadable, zero or negative expires_in falls back to 10800 seconds
                // (3 hours). For example, "21600" gives an expiry of UtcNow plus 6 hours.
                long segundos = long.TryParse(Texto(datos?["expires_in"]), out long ee) && ee > 0 ? ee : 10800;
                return new MercadoLibreCanje(new MercadoLibreTokens(token, renovacion, DateTime.UtcNow.AddSeconds(segundos), comercio), null, false);
            }

            string tipo   = Texto(datos?["error"]);
            string sentir = Texto(datos?["error_description"]) ?? Texto(datos?["message"]);
            Comunes.MyLogger.logger.Error(
                $"Mercado Libre: no dio tokens ({(int)res.StatusCode} {tipo}, {form["grant_type"]}). {sentir} | app={AppId} servidor={Environment.MachineName}");

            // Only invalid_grant is marked as invalid, and that holds whether the form was a code
            // exchange or a renewal.
            bool invalido = tipo == "invalid_grant";
            string lo = tipo switch
            {
                "invalid_client"           => "Mercado Libre no reconoce la aplicación: revisá el id y el secreto en la configuración",
                "unauthorized_application" => "Mercado Libre bloqueó la aplicación de Sabio: avisá a soporte",
                "local_rate_limited"       => "Mercado Libre está frenando los pedidos: probá en un minuto",
                "invalid_grant" when form["grant_type"] != "refresh_token" =>
                    "el permiso venció o ya se usó: tocá Conectar de nuevo",
                "invalid_grant" =>
                    "Mercado Libre cortó el permiso (cambio de clave, revocación o meses sin uso): hay que volver a conectar la cuenta",
                _                          => sentir ?? "Mercado Libre no dio el motivo",
            };
            // The suffix is the error type when there is one, otherwise the numeric HTTP status,
            // e.g. "(400)".
            return new MercadoLibreCanje(null, $"{lo} ({tipo ?? ((int)res.StatusCode).ToString()})", invalido);
        }

        /// <summary>Un pedido autenticado con la llave del comercio.</summary>
        public MercadoLibreApi Api(string token) =>
            new(_httpClients.CreateClient(ClienteHttp), token);

        /// <summary>
        /// Returns null for anything that is not a JSON value (objects, arrays, null nodes).
        /// Non-string values come back as their JSON text, so 12345 gives "12345" and true gives
        /// "true".
        /// </summary>
        public static string Texto(JsonNode nodo)
        {
            if (nodo is not JsonValue valor)
                return null;
            // Trim('"') only matters for non-string values. Strings already come through
            // TryGetValue.
            return valor.TryGetValue<string>(out string t) ? t : valor.ToJsonString().Trim('"');
        }

        /// <summary>Un número, o null si no se puede leer.</summary>
        public static decimal? Numero(JsonNode nodo) =>
            decimal.TryParse(Texto(nodo), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal x) ? x : null;
    }

    /// <summary>
    /// Un error que Mercado Libre devolvió a propósito — y de ésos el código dice
    /// de qué se trata: que no deja elegir un tipo de publicación, que un precio
    /// no alcanza, que falta una foto, que la cuenta no está habilitada.
    /// </summary>
    public sealed partial class MercadoLibreApiException : Exception
    {
        public int Estado { get; }
        public string Mensaje { get; }
        public string Codigo { get; }
        public MercadoLibreApiException(int estado, string mensaje, string codigo) : base(mensaje)
        {
            Estado = estado;
            Mensaje = mensaje;
            Codigo = codigo;
        }
        public bool SinPermiso => Estado == 401;
        /// <summary>
        /// 429 and 409 are left out because EsperarSiCorrespondeAsync retries them. 5xx is never
        /// definitive.
        /// </summary>
        public bool Definitivo => Estado >= 400 && Estado < 500 && Estado != 429 && Estado != 409;

        /// <summary>
        /// Lo escrito para la persona que carga el artículo: qué falta o qué está
        /// mal, con las palabras del propio Mercado Libre para reconocerlo.
        /// </summary>
        public string ParaElUsuario
        {
            get
            {
                // The code is lowercased once so every Contains check below is case-insensitive
                // against it.
                string c = (Codigo ?? string.Empty).ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(Mensaje))
                    return $"Mercado Libre lo rechazó sin decir por qué (código {Estado}).";

                // This is checked before the code-based rules because it matches the message text
                // and must win over any code.
                if (Mensaje.Contains("has not mode", StringComparison.OrdinalIgnoreCase))
                    return "La cuenta de Mercado Libre todavía no tiene configurado cómo envía: "
                           + "activá Mercado Envíos en Mercado Libre (Mi cuenta › Preferencias de venta, con un domicilio de remitente) y volvé a intentar. "
                           + $"(Mercado Libre: {Mensaje})";

                if (c.Contains("pictures"))
                    return "Falta al menos una foto (el artículo no tiene fotos en el ERP, o no se pudieron subir).";
                if (c.Contains("attributes.missing") || c.Contains("missing_required") || c.Contains("missing_conditional"))
                    return $"Falta un dato obligatorio de la categoría ({Mensaje}).";
                if (c.Contains("attributes"))
                    return $"Un dato de la categoría no es válido ({Mensaje}).";
                // Family-name rejections are tested before the generic "title" code so they get
                // the specific explanation.
                if (Mensaje.Contains("family name is invalid", StringComparison.OrdinalIgnoreCase)
                    || Mensaje.Contains("title if the item has a family_name", StringComparison.OrdinalIgnoreCase))
                    return $"Mercado Libre no deja cambiar el nombre de esta publicación (es de User Products: el nombre es el de la familia y sólo se cambia si ninguna variante tiene ventas). Se pueden mejorar la descripción y los atributos. (Mercado Libre: {Mensaje})";
                if (c.Contains("title"))
                    return $"El título no es válido: largo, mayúsculas o palabras que Mercado Libre no deja. (Mercado Libre: {Mensaje})";
                if (c.Contains("price"))
                    return "El precio está fuera de lo que permite la categoría (muy bajo o muy alto).";
                if (c.Contains("category"))
                    return "La categoría no sirve para publicar: elegí otra más específica.";
                if (c.Contains("available_quantity") || c.Contains("quantity"))
                    return "La cantidad no es válida para este tipo de publicación.";
                if (c.Contains("listing_type"))
                    return "El tipo de publicación (Clásica o Premium) no está disponible para esta categoría o cuenta.";
                // StartsWith "seller" also matches codes like "seller.unable_to_list". The
                // ".seller." check catches the same word in the middle of a code.
                if (c.StartsWith("seller") || c.Contains(".seller.") || c.StartsWith("user."))
                    return $"La cuenta todavía no puede publicar ({Mensaje}).";

                return $"Mercado Libre dice: {Mensaje}";
            }
        }
    }

    /// <summary>
    /// Los pedidos autenticados a Mercado Libre: lo que falla por tiempo o por
    /// tráfico se vuelve a pedir, lo que falta como recurso no es un error, y lo
    /// que no deja publicar se cuenta como viene — por ahí sólo se sabe el motivo.
    /// </summary>
    public sealed class MercadoLibreApi
    {
        private static readonly JsonSerializerOptions Json =
            new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

        // Un pedido a Mercado Libre nunca debería tardar tanto: si pasa, se da por
        // perdido.
        private static readonly TimeSpan Espera = TimeSpan.FromSeconds(30);

        private readonly HttpClient _http;
        private readonly string _token;

        public MercadoLibreApi(HttpClient http, string token)
        {
            _http  = http;
            _token = token;
        }

        public async Task<JsonNode> LeerAsync(string ruta, CancellationToken ct = default, params (string Nombre, string Valor)[] encabezados)
        {
            // A 404 on a read means the resource does not exist, and the caller gets null instead
            // of an exception.
            try { return await EnviarAsync(HttpMethod.Get, ruta, null, ct, encabezados); }
            catch (MercadoLibreApiException ex) when (ex.Estado == 404) { return null; }
        }

        public Task<JsonNode> CrearAsync(string ruta, object cuerpo, CancellationToken ct = default)
            => EnviarAsync(HttpMethod.Post, ruta, cuerpo, ct);

        public Task<JsonNode> CambiarAsync(string ruta, object cuerpo, CancellationToken ct = default, params (string Nombre, string Valor)[] encabezados)
            => EnviarAsync(HttpMethod.Put, ruta, cuerpo, ct, encabezados);

        public async Task BorrarAsync(string ruta, CancellationToken ct = default)
        {
            // Deleting something that is already gone counts as done.
            try { await EnviarAsync(HttpMethod.Delete, ruta, null, ct); }
            catch (MercadoLibreApiException ex) when (ex.Estado == 404) { }
        }

        public async Task<(byte[] Bytes, string Tipo)> ArchivoAsync(string ruta, CancellationToken ct = default)
        {
            int intento = 1;
            while (true)
            {
                // The request is rebuilt on every attempt because an HttpRequestMessage cannot be
                // sent twice.
                using var req = Pedido(HttpMethod.Get, ruta, null);
                using CancellationTokenSource corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
                corte.CancelAfter(Espera);
                using var res = await _http.SendAsync(req, corte.Token);
                if (res.IsSuccessStatusCode)
                {
                    byte[] bytes = await res.Content.ReadAsByteArrayAsync(corte.Token);
                    return (bytes, res.Content.Headers.ContentType?.MediaType ?? "application/octet-stream");
                }
                // Retry waits use the caller's token, not corte, so the 30-second limit applies to
                // each attempt separately.
                if (await EsperarSiCorrespondeAsync(res, intento, ct)) { intento++; continue; }
                throw await ErrorAsync(res, corte.Token);
            }
        }

        public async Task<JsonNode> SubirAsync(string ruta, string campo, byte[] bytes, string nombre, string tipo, CancellationToken ct = default)
        {
            int intento = 1;
            while (true)
            {
                // The multipart content is recreated per attempt as well, since a sent content
                // cannot be reused.
                using var form = new MultipartFormDataContent();
                var parte = new ByteArrayContent(bytes);
                parte.Headers.ContentType = new MediaTypeHeaderValue(tipo);
                form.Add(parte, campo, nombre);

                using var req = Pedido(HttpMethod.Post, ruta, form);
                using CancellationTokenSource corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
                corte.CancelAfter(Espera);
                using var res = await _http.SendAsync(req, corte.Token);
                string texto = await res.Content.ReadAsStringAsync(corte.Token);
                if (res.IsSuccessStatusCode)
                    return string.IsNullOrWhiteSpace(texto) ? null : JsonNode.Parse(texto);

                if (await EsperarSiCorrespondeAsync(res, intento, ct)) { intento++; continue; }
                throw Error((int)res.StatusCode, texto);
            }
        }

        private async Task<JsonNode> EnviarAsync(HttpMethod metodo, string ruta, object cuerpo, CancellationToken ct,
                                                 (string Nombre, string Valor)[] encabezados = null)
        {
            int intento = 1;
            while (true)
            {
                // The JSON body is serialized again on each retry from the same object.
                using var req = Pedido(metodo, ruta, cuerpo == null ? null : JsonContent.Create(cuerpo, options: Json), encabezados);
                // Un Mercado Libre que no contesta no puede dejar al proceso esperando.
                using CancellationTokenSource corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
                corte.CancelAfter(Espera);
                using var res = await _http.SendAsync(req, corte.Token);
                string texto = await res.Content.ReadAsStringAsync(corte.Token);
                if (res.IsSuccessStatusCode)
                    return string.IsNullOrWhiteSpace(texto) ? null : JsonNode.Parse(texto);

                if (await EsperarSiCorrespondeAsync(res, intento, ct)) { intento++; continue; }
                throw Error((int)res.StatusCode, texto);
            }
        }

        private HttpRequestMessage Pedido(HttpMethod metodo, string ruta, HttpContent contenido,
                                          (string Nombre, string Valor)[] encabezados = null)
        {
            // Absolute https URLs, such as upload or file links, are used as they are. Relative
            // paths get exactly one slash after Base: "/items" and "items" both give Base +
            // "/items".
            string url = ruta.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? ruta
                : MercadoLibreApp.Base + "/" + ruta.TrimStart('/');
            var req = new HttpRequestMessage(metodo, url) { Content = contenido };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            if (encabezados != null)
                foreach (var (nombre, valor) in encabezados)
                    req.Headers.TryAddWithoutValidation(nombre, valor);
            return req;
        }

        /// <summary>
        /// El tráfico (429) se vuelve a intentar hasta cuatro veces, esperando lo
        /// que pide Mercado Libre (hasta 20 segundos); un corte del servicio (5xx)
        /// o un conflicto (409), hasta dos.
        /// </summary>
        private static async Task<bool> EsperarSiCorrespondeAsync(HttpResponseMessage res, int intento, CancellationToken ct)
        {
            if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests && intento <= 4)
            {
                // With no Retry-After delta the wait doubles: 2, 4, 8, 16 seconds for attempts 1
                // to 4. Whatever wait is used is capped at 20 seconds.
                TimeSpan demora = res.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(Math.Pow(2, intento));
                await Task.Delay(demora > TimeSpan.FromSeconds(20) ? TimeSpan.FromSeconds(20) : demora, ct);
                return true;
            }
            // 5xx and 409 wait 2 seconds, then 4 seconds, so there are at most 3 sends in total.
            // 429 allows up to 5 sends.
            if (((int)res.StatusCode >= 500 || res.StatusCode == System.Net.HttpStatusCode.Conflict) && intento <= 2)
            {
                await Task.Delay(TimeSpan.FromSeconds(intento * 2), ct);
                return true;
            }
            return false;
        }

        private static async Task<MercadoLibreApiException> ErrorAsync(HttpResponseMessage res, CancellationToken ct)
            => Error((int)res.StatusCode, await res.Content.ReadAsStringAsync(ct));

        /// <summary>
        /// De cada respuesta se queda el código específico y el mensaje completo:
        /// las faltas que importan están en "cause" una por una.
        /// </summary>
        private static MercadoLibreApiException Error(int estado, string texto)
        {
            string codigo = null;
            string mensaje = texto;
            try
            {
                // A body that is not JSON keeps the raw text as the message and a null code.
                if (JsonNode.Parse(texto) is JsonObject d)
                {
                    JsonObject[] faltas = (d["cause"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? Array.Empty<JsonObject>();
                    // A cause entry with type "error" is preferred over warnings. Otherwise the
                    // first object cause is used.
                    JsonObject causa = faltas.FirstOrDefault(c => MercadoLibreApp.Texto(c["type"]) == "error")
                                      ?? faltas.FirstOrDefault();
                    string de     = MercadoLibreApp.Texto(d["message"]);
                    string error  = MercadoLibreApp.Texto(d["error"]);
                    // A single-word error or message is treated as a code. Multi-word text is left
                    // for the message.
                    codigo  = MercadoLibreApp.Texto(causa?["code"]) ?? (EsPalabra(error) ? error : EsPalabra(de) ? de : error);
                    mensaje = MercadoLibreApp.Texto(causa?["message"])
                              ?? (de is null || EsPalabra(de) ? error ?? de : de) ?? texto;
                    // Some responses put plain strings in "cause" instead of objects. Those are
                    // appended only when no object cause was found.
                    string[] varias = (d["cause"] as JsonArray)?.OfType<JsonValue>()
                                      .Select(MercadoLibreApp.Texto).OfType<string>().ToArray() ?? Array.Empty<string>();
                    if (causa == null && varias.Length > 0)
                        mensaje = mensaje + ": " + string.Join("; ", varias);
                }
            }
            catch (JsonException) { }

            // The message is cut to 400 characters.
            return new MercadoLibreApiException(estado,
                mensaje.Length > 400 ? mensaje[..400] : mensaje,
                codigo);
        }

        /// <summary>Sí, si el texto viene en una sola pieza (sin espacios).</summary>
        internal static bool EsPalabra(string x) => x is not null && !x.Contains(' ');
    }
}
