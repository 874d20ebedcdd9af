// Stand-in for the WooCommerceNET client (not served): one resource of the store's API (products, customers, ...) with the calls BEIntegracionesWC makes.
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WooCommerceNET.Base;

/// <summary>Un recurso de la API (por ejemplo "products"): listar, leer, crear, modificar y los lotes.</summary>
public class WCItem<T>
{
    private readonly RestAPI api;
    private readonly string endpoint;

    public WCItem(RestAPI api, string endpoint)
    {
        this.api = api;
        this.endpoint = endpoint;
    }

    public Task<List<T>> GetAll(Dictionary<string, string> parms = null) => api.SendAsync<List<T>>(HttpMethod.Get, endpoint, parms);

    public Task<T> Get(ulong id, Dictionary<string, string> parms = null) => api.SendAsync<T>(HttpMethod.Get, endpoint + "/" + id, parms);

    public Task<T> Add(T item, Dictionary<string, string> parms = null) => api.SendAsync<T>(HttpMethod.Post, endpoint, parms, item);

    public Task<T> Update(ulong id, T item, Dictionary<string, string> parms = null) => api.SendAsync<T>(HttpMethod.Put, endpoint + "/" + id, parms, item);

    /// <summary>Lote de altas (create), cambios (update) y bajas (delete) en un solo pedido.</summary>
    public Task<BatchObject<T>> AddRange(BatchObject<T> lote, Dictionary<string, string> parms = null) => api.SendAsync<BatchObject<T>>(HttpMethod.Post, endpoint + "/batch", parms, lote);

    public Task<BatchObject<T>> UpdateRange(BatchObject<T> lote, Dictionary<string, string> parms = null) => AddRange(lote, parms);
}

/// <summary>Cuerpo y respuesta de un pedido en lote.</summary>
public class BatchObject<T>
{
    public List<T> create { get; set; }
    public List<T> update { get; set; }
    /// <summary>Ids a borrar en el pedido; la respuesta trae los borrados en DeletedItems.</summary>
    [JsonIgnore]
    public List<ulong> delete { get; set; }
    [JsonProperty("delete")]
    private object DeleteJson
    {
        get => delete;
        set => DeletedItems = (value as Newtonsoft.Json.Linq.JArray)?.ToObject<List<T>>();
    }
    [JsonIgnore]
    public List<T> DeletedItems { get; set; }
}
