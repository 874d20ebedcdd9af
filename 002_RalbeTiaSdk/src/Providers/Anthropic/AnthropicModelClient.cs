using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Providers.OpenAICompatible;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Providers.Anthropic;

/// <summary>
/// Cliente de la API de mensajes de Anthropic (streaming SSE). Traduce el <see cref="ModelRequest"/>
/// neutral a la forma de Anthropic —system, mensajes, tools, pensamiento extendido y caché— y arma
/// de vuelta el mensaje neutral. Los bloques que no tienen forma canónica (búsqueda web hospedada,
/// pensamiento redactado) viajan como <see cref="ModelContentBlock.ItemDelProveedor"/> y vuelven
/// tal cual en la llamada siguiente.
/// </summary>
public sealed class AnthropicModelClient : IModelClient
{
  private const string DataPrefix = "data: ";

  /// <summary>Etiqueta de los ítems crudos de este proveedor.</summary>
  private const string ProveedorItems = "anthropic";

  private readonly HttpClient _http;
  private readonly AnthropicOptions _options;

  public AnthropicModelClient(HttpClient http, IOptions<AnthropicOptions> options)
  {
    _options = options.Value;
    _http = http;
    // Same rule as the OpenAI-compatible client: a preconfigured address wins over BaseUrl, and
    // the trailing slash keeps "v1/messages" appended to the base path.
    _http.BaseAddress ??= new Uri(_options.BaseUrl.TrimEnd('/') + "/");
    _http.Timeout = TimeSpan.FromSeconds(Math.Max(30, _options.TimeoutSeconds));
  }

  public string ProviderName => ProveedorItems;

  public async IAsyncEnumerable<ModelStreamEvent> StreamAsync(
      ModelRequest request,
      [EnumeratorCancellation] CancellationToken cancellationToken)
  {
    var cuerpo = BuildPayload(request).ToJsonString();
    using var response = await ProviderHttp.SendAsync(_http, () =>
    {
      var message = new HttpRequestMessage(HttpMethod.Post, "v1/messages");
      message.Content = new StringContent(cuerpo, Encoding.UTF8);
      message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
      message.Headers.Add("x-api-key", _options.ApiKey);
      message.Headers.Add("anthropic-version", _options.ApiVersion);
      message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
      return message;
    }, cancellationToken).ConfigureAwait(false);

    if (!response.IsSuccessStatusCode)
    {
      var detalle = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
      throw new ModelProviderException(
          $"{ProveedorItems} devolvió {(int)response.StatusCode}: {Shorten(detalle, 1500)}");
    }

    var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    await using var _ = stream;
    using var reader = new StreamReader(stream, Encoding.UTF8);
    var acumulador = new MessageAccumulator();
    while (true)
    {
      cancellationToken.ThrowIfCancellationRequested();
      var linea = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
      if (linea is null) break;
      // Event-name lines ("event: ...") repeat the "type" of the data line, so only data is read.
      if (!linea.StartsWith(DataPrefix, StringComparison.Ordinal)) continue;
      var payload = linea[DataPrefix.Length..];
      if (payload.Length == 0) continue;

      JsonDocument documento;
      try { documento = JsonDocument.Parse(payload); }
      catch (JsonException) { continue; }

      using (documento)
      {
        foreach (var evento in acumulador.Apply(documento.RootElement))
          yield return evento;
        if (acumulador.Terminado) break;
      }
    }

    if (acumulador.Falla is not null)
      throw new ModelProviderException(ProveedorItems + " cortó la respuesta: " + Shorten(acumulador.Falla, 1500));

    // La negativa es del modelo, no del servicio: no se reintenta y abre la puerta del respaldo.
    if (acumulador.Negativa)
      throw new ModelRefusalException(ProveedorItems + " se negó a contestar este pedido.");

    if (!acumulador.Terminado && acumulador.Vacio)
      throw new ModelProviderException(ProveedorItems + " cortó la conexión antes de responder.");

    yield return acumulador.Complete();
  }

  private static JsonObject BuildPayload(ModelRequest request)
  {
    var cache = Cache(request);
    var system = new JsonObject { ["type"] = "text", ["text"] = request.System };
    if (cache is not null)
      system["cache_control"] = cache.DeepClone();

    var payload = new JsonObject
    {
      ["model"] = request.Model,
      ["max_tokens"] = request.MaxOutputTokens,
      ["system"] = new JsonArray(system),
      ["messages"] = SerializeMessages(request, cache),
      ["stream"] = true,
    };

    // The thinking budget must stay below max_tokens; "none" turns thinking off.
    var esfuerzo = request.ThinkingEffort?.Trim().ToLowerInvariant();
    if (request.ThinkingBudgetTokens > 0 && esfuerzo != "none")
    {
      var presupuesto = Math.Min(request.ThinkingBudgetTokens, request.MaxOutputTokens - 1);
      if (presupuesto >= 1024)
        payload["thinking"] = new JsonObject { ["type"] = "enabled", ["budget_tokens"] = presupuesto };
    }

    var tools = new JsonArray();
    foreach (ToolDescriptor tool in request.Tools)
    {
      tools.Add(new JsonObject
      {
        ["name"] = tool.Name,
        ["description"] = tool.Description,
        ["input_schema"] = tool.ParametersSchema.DeepClone(),
      });
    }
    if (request.BusquedaWebMaxUsos > 0)
    {
      tools.Add(new JsonObject
      {
        ["type"] = "web_search_20250305",
        ["name"] = "web_search",
        ["max_uses"] = request.BusquedaWebMaxUsos,
      });
    }
    if (tools.Count > 0)
    {
      // The last tool closes the cached prefix (tools + system).
      if (cache is not null)
        tools[^1]!["cache_control"] = cache.DeepClone();
      payload["tools"] = tools;
      // The tools stay declared so the history's tool blocks remain valid, but none may be called.
      if (request.SinLlamarTools)
        payload["tool_choice"] = new JsonObject { ["type"] = "none" };
    }

    if (request.EsquemaDeSalida is { } esquema)
    {
      payload["output_config"] = new JsonObject
      {
        ["format"] = new JsonObject
        {
          ["type"] = "json_schema",
          ["schema"] = JsonNode.Parse(esquema.GetRawText()),
        },
      };
    }

    return payload;
  }

  /// <summary>El marcador de caché del pedido; null si el pedido no usa caché.</summary>
  private static JsonObject? Cache(ModelRequest request)
  {
    if (request.SinCache)
      return null;
    var cache = new JsonObject { ["type"] = "ephemeral" };
    if (request.CacheDeUnaHora)
      cache["ttl"] = "1h";
    return cache;
  }

  /// <summary>
  /// Mensajes en la forma de Anthropic. Con caché se marcan dos puntos: el último mensaje de los
  /// turnos anteriores (prefijo estable entre turnos) y el último mensaje (prefijo de la vuelta
  /// siguiente).
  /// </summary>
  private static JsonArray SerializeMessages(ModelRequest request, JsonObject? cache)
  {
    var messages = new JsonArray();
    var marcas = new HashSet<int>();
    if (cache is not null)
    {
      if (request.MensajesDeTurnosAnteriores > 0 && request.MensajesDeTurnosAnteriores <= request.Messages.Count)
        marcas.Add(request.MensajesDeTurnosAnteriores - 1);
      marcas.Add(request.Messages.Count - 1);
    }

    for (var i = 0; i < request.Messages.Count; i++)
    {
      var message = request.Messages[i];
      var content = new JsonArray();
      foreach (var block in message.Blocks)
      {
        if (SerializeBlock(block) is { } nodo)
          content.Add(nodo);
      }
      // A message with nothing to send (only empty text, or another provider's items) is skipped.
      if (content.Count == 0)
        continue;
      if (marcas.Contains(i) && content[^1] is JsonObject ultimo
          && ultimo["type"]?.GetValue<string>() is not ("thinking" or "redacted_thinking"))
        ultimo["cache_control"] = cache!.DeepClone();

      messages.Add(new JsonObject
      {
        ["role"] = message.Role == ModelRole.Assistant ? "assistant" : "user",
        ["content"] = content,
      });
    }

    return messages;
  }

  private static JsonObject? SerializeBlock(ModelContentBlock block)
  {
    switch (block)
    {
      case ModelContentBlock.Text text:
        // The API rejects empty text blocks.
        return text.Value.Length == 0 ? null : new JsonObject { ["type"] = "text", ["text"] = text.Value };
      case ModelContentBlock.ToolUse call:
        return new JsonObject
        {
          ["type"] = "tool_use",
          ["id"] = call.Id,
          ["name"] = call.Name,
          ["input"] = call.Input.ValueKind == JsonValueKind.Object
              ? JsonNode.Parse(call.Input.GetRawText())
              : new JsonObject(),
        };
      case ModelContentBlock.ToolResultBlock result:
        return new JsonObject
        {
          ["type"] = "tool_result",
          ["tool_use_id"] = result.ToolUseId,
          ["content"] = result.Content,
          ["is_error"] = result.IsError,
        };
      case ModelContentBlock.Thinking thinking:
        // Only this provider's own thinking goes back, with its signature untouched.
        if (string.IsNullOrEmpty(thinking.Signature)
            || thinking.Signature.StartsWith(OpenAICompatibleModelClient.FirmaRazonamientoOpenAI, StringComparison.Ordinal))
          return null;
        return new JsonObject
        {
          ["type"] = "thinking",
          ["thinking"] = thinking.Value,
          ["signature"] = thinking.Signature,
        };
      case ModelContentBlock.ItemDelProveedor item:
        return item.Proveedor == ProveedorItems ? JsonNode.Parse(item.Json) as JsonObject : null;
      case ModelContentBlock.Archivo archivo:
        return new JsonObject
        {
          ["type"] = archivo.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "image" : "document",
          ["source"] = new JsonObject
          {
            ["type"] = "base64",
            ["media_type"] = archivo.MediaType,
            ["data"] = archivo.Base64,
          },
        };
      default:
        return null;
    }
  }

  private static string Shorten(string value, int max) =>
      value.Length <= max ? value : value[..max] + "…";

  /// <summary>
  /// Folds the Messages API stream into content blocks keyed by index, the stop reason and the
  /// usage (input and cache figures from message_start, output from message_delta).
  /// </summary>
  private sealed class MessageAccumulator
  {
    private readonly SortedDictionary<int, BlockBuilder> _blocks = new();
    private ModelStopReason _stopReason = ModelStopReason.Other;
    private int _inputTokens;
    private int _outputTokens;
    private int _cachedTokens;
    private int _cacheWriteTokens;
    private int _cacheWrite1hTokens;

    /// <summary>Llegó message_stop o un error.</summary>
    public bool Terminado { get; private set; }

    public string? Falla { get; private set; }

    /// <summary>El modelo cerró con stop_reason "refusal".</summary>
    public bool Negativa { get; private set; }

    public bool Vacio => _blocks.Count == 0;

    public IEnumerable<ModelStreamEvent> Apply(JsonElement root)
    {
      switch (Texto(root, "type"))
      {
        case "message_start":
          if (root.TryGetProperty("message", out var message)
              && message.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            LeerUso(usage);
          break;
        case "content_block_start":
          if (root.TryGetProperty("content_block", out var bloque))
            _blocks[Indice(root)] = new BlockBuilder(bloque);
          break;
        case "content_block_delta":
          if (root.TryGetProperty("delta", out var delta) && _blocks.TryGetValue(Indice(root), out var builder))
          {
            switch (Texto(delta, "type"))
            {
              case "text_delta":
                var piece = Texto(delta, "text");
                if (!string.IsNullOrEmpty(piece))
                {
                  builder.Texto.Append(piece);
                  return new[] { (ModelStreamEvent)new ModelStreamEvent.TextDelta(piece) };
                }
                break;
              case "thinking_delta":
                var pensado = Texto(delta, "thinking");
                if (!string.IsNullOrEmpty(pensado))
                {
                  builder.Texto.Append(pensado);
                  return new[] { (ModelStreamEvent)new ModelStreamEvent.ThinkingDelta(pensado) };
                }
                break;
              case "signature_delta":
                builder.Firma.Append(Texto(delta, "signature"));
                break;
              case "input_json_delta":
                builder.Json.Append(Texto(delta, "partial_json"));
                break;
            }
          }
          break;
        case "content_block_stop":
          if (_blocks.TryGetValue(Indice(root), out var cerrado) && cerrado.Tipo == "tool_use")
            return new[] { (ModelStreamEvent)new ModelStreamEvent.ToolCallReady((ModelContentBlock.ToolUse)cerrado.Build()) };
          break;
        case "message_delta":
          if (root.TryGetProperty("delta", out var final) && Texto(final, "stop_reason") is { } motivo)
          {
            _stopReason = motivo switch
            {
              "end_turn" or "stop_sequence" => ModelStopReason.EndTurn,
              "tool_use" => ModelStopReason.ToolUse,
              "max_tokens" => ModelStopReason.MaxTokens,
              _ => ModelStopReason.Other,
            };
            Negativa = motivo == "refusal";
          }
          // message_delta usage is cumulative, so it replaces the output count.
          if (root.TryGetProperty("usage", out var uso) && uso.ValueKind == JsonValueKind.Object)
            _outputTokens = Entero(uso, "output_tokens");
          break;
        case "message_stop":
          Terminado = true;
          break;
        case "error":
          Falla = root.TryGetProperty("error", out var err) ? err.GetRawText() : root.GetRawText();
          Terminado = true;
          break;
      }

      return Array.Empty<ModelStreamEvent>();
    }

    public ModelStreamEvent.MessageCompleted Complete()
    {
      var blocks = _blocks.Values.Select(b => b.Build()).Where(b => b is not null).Select(b => b!).ToList();
      // A stream cut before message_stop counts as cut for length unless there were calls.
      var stop = Terminado ? _stopReason
          : blocks.Any(b => b is ModelContentBlock.ToolUse) ? ModelStopReason.ToolUse : ModelStopReason.MaxTokens;
      return new ModelStreamEvent.MessageCompleted(
          new ModelMessage(ModelRole.Assistant, blocks),
          stop,
          new ModelUsage(_inputTokens, _outputTokens, _cachedTokens, _cacheWriteTokens, _cacheWrite1hTokens));
    }

    /// <summary>
    /// Anthropic's input_tokens leaves out the cache reads and writes; the neutral usage counts
    /// them inside the input, so they are added back.
    /// </summary>
    private void LeerUso(JsonElement usage)
    {
      _cachedTokens = Entero(usage, "cache_read_input_tokens");
      _cacheWriteTokens = Entero(usage, "cache_creation_input_tokens");
      _inputTokens = Entero(usage, "input_tokens") + _cachedTokens + _cacheWriteTokens;
      _outputTokens = Entero(usage, "output_tokens");
      if (usage.TryGetProperty("cache_creation", out var creacion) && creacion.ValueKind == JsonValueKind.Object)
        _cacheWrite1hTokens = Entero(creacion, "ephemeral_1h_input_tokens");
    }

    private static int Indice(JsonElement root) =>
        root.TryGetProperty("index", out var el) && el.TryGetInt32(out var n) ? n : 0;

    private static string? Texto(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() : null;

    private static int Entero(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out var el) && el.TryGetInt32(out var n) ? n : 0;

    /// <summary>Un bloque en armado: su inicio y lo que traen sus deltas.</summary>
    private sealed class BlockBuilder(JsonElement inicio)
    {
      private readonly JsonElement _inicio = inicio.Clone();
      public string Tipo { get; } = MessageAccumulator.Texto(inicio, "type") ?? string.Empty;
      public StringBuilder Texto { get; } = new();
      public StringBuilder Firma { get; } = new();
      public StringBuilder Json { get; } = new();

      public ModelContentBlock? Build()
      {
        switch (Tipo)
        {
          case "text":
            return Texto.Length == 0 ? null : new ModelContentBlock.Text(Texto.ToString());
          case "thinking":
            return new ModelContentBlock.Thinking(Texto.ToString(), Firma.ToString());
          case "tool_use":
            var invalidos = false;
            JsonElement input;
            try
            {
              input = JsonDocument.Parse(Json.Length == 0 ? "{}" : Json.ToString()).RootElement.Clone();
            }
            catch (JsonException)
            {
              input = JsonDocument.Parse("{}").RootElement.Clone();
              invalidos = true;
            }
            return new ModelContentBlock.ToolUse(
                MessageAccumulator.Texto(_inicio, "id") ?? string.Empty,
                MessageAccumulator.Texto(_inicio, "name") ?? string.Empty,
                input, null, invalidos);
          default:
            // Hosted-tool calls and results, redacted thinking: kept raw to replay them as they came.
            if (Json.Length == 0)
              return new ModelContentBlock.ItemDelProveedor(ProveedorItems, _inicio.GetRawText());
            var crudo = JsonNode.Parse(_inicio.GetRawText())!.AsObject();
            try { crudo["input"] = JsonNode.Parse(Json.ToString()); }
            catch (JsonException) { }
            return new ModelContentBlock.ItemDelProveedor(ProveedorItems, crudo.ToJsonString());
        }
      }
    }
  }
}
