// Stand-in for the WooCommerceNET client (not served): the HTTP side of a WooCommerce store's REST API (JSON over HTTPS, keys as Basic authentication), written from BEIntegracionesWC's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WooCommerceNET;

/// <summary>Conexión con la API REST de una tienda: dirección base (…/wp-json/wc/v3) y claves del cliente.</summary>
public class RestAPI
{
    private static readonly HttpClient Http = new HttpClient();
    private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

    private readonly string url;
    private readonly string key;
    private readonly string secret;
    private readonly bool authorizedHeader;
    private readonly Func<string, string> jsonSerializeFilter;
    private readonly Func<string, string> jsonDeserializeFilter;

    public RestAPI(string url, string key, string secret, bool authorizedHeader = true, Func<string, string> jsonSerializeFilter = null, Func<string, string> jsonDeserializeFilter = null)
    {
        this.url = (url ?? "").TrimEnd('/') + "/";
        this.key = key;
        this.secret = secret;
        this.authorizedHeader = authorizedHeader;
        this.jsonSerializeFilter = jsonSerializeFilter;
        this.jsonDeserializeFilter = jsonDeserializeFilter;
    }

    /// <summary>Envía el pedido y devuelve la respuesta leída como T. Una respuesta de error se lanza con su cuerpo.</summary>
    public async Task<T> SendAsync<T>(HttpMethod metodo, string endpoint, Dictionary<string, string> parms = null, object cuerpo = null)
    {
        var query = new Dictionary<string, string>(parms ?? new Dictionary<string, string>());
        if (!authorizedHeader)
        {
            query["consumer_key"] = key;
            query["consumer_secret"] = secret;
        }
        string direccion = url + endpoint + (query.Count == 0 ? "" : "?" + string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? ""))));
        using var pedido = new HttpRequestMessage(metodo, direccion);
        if (authorizedHeader)
            pedido.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(key + ":" + secret)));
        if (cuerpo != null)
        {
            string json = JsonConvert.SerializeObject(cuerpo, Json);
            if (jsonSerializeFilter != null)
                json = jsonSerializeFilter(json);
            pedido.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        using var respuesta = await Http.SendAsync(pedido).ConfigureAwait(false);
        string texto = await respuesta.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!respuesta.IsSuccessStatusCode)
            throw new Exception($"WooCommerce {metodo} {endpoint}: {(int)respuesta.StatusCode} {texto}");
        if (jsonDeserializeFilter != null)
            texto = jsonDeserializeFilter(texto);
        return JsonConvert.DeserializeObject<T>(texto, Json);
    }
}
