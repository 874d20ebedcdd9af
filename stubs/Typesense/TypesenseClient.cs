// Stand-in for the Typesense client (the Typesense package is not served): the calls the code makes,
// over the Typesense HTTP API of the node given in the configuration (Settings:SabioIA:Typesense:Url).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Typesense.Setup;

namespace Typesense;

/// <summary>
/// Only seven of the Typesense client's calls are given; the client's interface also retrieves,
/// updates and exports documents and handles aliases, synonyms and API keys.
/// </summary>
public interface ITypesenseClient
{
    Task<List<CollectionResponse>> RetrieveCollections(CancellationToken ctk = default);
    Task<CollectionResponse> RetrieveCollection(string name, CancellationToken ctk = default);
    Task<CollectionResponse> CreateCollection(Schema schema);
    Task<CollectionResponse> DeleteCollection(string name, bool compactResponse = false);
    Task<List<ImportResponse>> ImportDocuments<T>(string collection, IEnumerable<T> documents, int batchSize = 40,
        ImportType importType = ImportType.Create);
    Task<SearchResult<T>> Search<T>(string collection, SearchParameters searchParameters, CancellationToken ctk = default);
    Task<T> DeleteDocument<T>(string collection, string documentId) where T : class;
}

public class TypesenseClient : ITypesenseClient
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;

    public TypesenseClient(IOptions<Config> config, HttpClient httpClient)
    {
        Config c = config.Value;
        Node node = c.Nodes.FirstOrDefault() ?? throw new ArgumentException("Typesense: no node configured.");
        _http = httpClient;
        _http.BaseAddress = new Uri($"{node.Protocol}://{node.Host}:{node.Port}/");
        _http.DefaultRequestHeaders.Remove("X-TYPESENSE-API-KEY");
        _http.DefaultRequestHeaders.Add("X-TYPESENSE-API-KEY", c.ApiKey ?? string.Empty);
    }

    public async Task<List<CollectionResponse>> RetrieveCollections(CancellationToken ctk = default)
        => Leer<List<CollectionResponse>>(await Enviar(HttpMethod.Get, "collections", null, ctk));

    public async Task<CollectionResponse> RetrieveCollection(string name, CancellationToken ctk = default)
        => Leer<CollectionResponse>(await Enviar(HttpMethod.Get, $"collections/{Uri.EscapeDataString(name)}", null, ctk));

    public async Task<CollectionResponse> CreateCollection(Schema schema)
        => Leer<CollectionResponse>(await Enviar(HttpMethod.Post, "collections",
            new StringContent(JsonSerializer.Serialize(schema), Encoding.UTF8, "application/json"), default));

    public async Task<CollectionResponse> DeleteCollection(string name, bool compactResponse = false)
        => Leer<CollectionResponse>(await Enviar(HttpMethod.Delete,
            $"collections/{Uri.EscapeDataString(name)}?compact_response={(compactResponse ? "true" : "false")}", null, default));

    public async Task<List<ImportResponse>> ImportDocuments<T>(string collection, IEnumerable<T> documents, int batchSize = 40,
        ImportType importType = ImportType.Create)
    {
        // The import endpoint takes one JSON document a line and answers one result a line.
        string cuerpo = string.Join("\n", documents.Select(d => JsonSerializer.Serialize(d)));
        string ruta = $"collections/{Uri.EscapeDataString(collection)}/documents/import?action={importType.ToString().ToLowerInvariant()}&batch_size={batchSize}";
        string respuesta = await Enviar(HttpMethod.Post, ruta, new StringContent(cuerpo, Encoding.UTF8, "text/plain"), default);
        return respuesta.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Leer<ImportResponse>)
            .ToList();
    }

    public async Task<SearchResult<T>> Search<T>(string collection, SearchParameters searchParameters, CancellationToken ctk = default)
    {
        string query = string.Join("&", searchParameters.Pares()
            .Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
        return Leer<SearchResult<T>>(await Enviar(HttpMethod.Get,
            $"collections/{Uri.EscapeDataString(collection)}/documents/search?{query}", null, ctk));
    }

    public async Task<T> DeleteDocument<T>(string collection, string documentId) where T : class
        => Leer<T>(await Enviar(HttpMethod.Delete,
            $"collections/{Uri.EscapeDataString(collection)}/documents/{Uri.EscapeDataString(documentId)}", null, default));

    private async Task<string> Enviar(HttpMethod metodo, string ruta, HttpContent? cuerpo, CancellationToken ctk)
    {
        using var pedido = new HttpRequestMessage(metodo, ruta) { Content = cuerpo };
        using HttpResponseMessage respuesta = await _http.SendAsync(pedido, ctk);
        string texto = await respuesta.Content.ReadAsStringAsync(ctk);
        if (respuesta.IsSuccessStatusCode)
            return texto;
        // Only 404 and 409 get their own exception types; any other failure is a plain
        // TypesenseApiException with its status code, while the client has further subclasses such
        // as bad request and service unavailable.
        throw respuesta.StatusCode switch
        {
            HttpStatusCode.NotFound => new TypesenseApiNotFoundException(texto),
            HttpStatusCode.Conflict => new TypesenseApiConflictException(texto),
            _ => new TypesenseApiException((int)respuesta.StatusCode, texto)
        };
    }

    private static T Leer<T>(string texto) => JsonSerializer.Deserialize<T>(texto, Json)!;
}
