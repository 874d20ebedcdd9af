/*
 * Streams one assistant reply from an OpenAI-style chat-completions endpoint and turns it into
 * ModelStreamEvent values. StreamAsync refuses file blocks and hands the call to the Responses
 * branch when UsaResponses allows it. Otherwise it serializes the BuildPayload result once, posts
 * it, and reads the server-sent-event body line by line. Each data chunk goes to one
 * MessageAccumulator, which yields text and thinking deltas at once but holds tool-call fragments,
 * the stop reason and usage until the stream ends; Complete then yields one MessageCompleted. The
 * constructor configures the HttpClient it is given, and every call reuses that client.
 */
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Providers.OpenAICompatible;

/// <summary>
/// Motor compartido entre xAI y Azure AI Foundry: ambos hablan la misma API de chat-completions
/// compatible con OpenAI (mensajes, tools, streaming SSE). Sólo cambian la URL base, la clave, el
/// modelo y cuánto razonamiento mandan.
/// </summary>
public sealed partial class OpenAICompatibleModelClient : IModelClient
{
  /// <summary>
  /// Only server-sent-event lines with this prefix carry a payload; DonePayload is the sentinel
  /// that the chat branch treats as end of stream.
  /// </summary>
  private const string DataPrefix = "data: ";
  private const string DonePayload = "[DONE]";
  private readonly HttpClient _http;
  private readonly OpenAICompatibleOptions _options;

  public OpenAICompatibleModelClient(HttpClient http, IOptions<OpenAICompatibleOptions> options)
      : this(http, options.Value)
  {
  }

  public OpenAICompatibleModelClient(HttpClient http, OpenAICompatibleOptions options)
  {
    _options = options;
    _http = http;
    // A BaseAddress already set on the injected client is kept. Otherwise trailing slashes are
    // trimmed and exactly one is added, so a relative path like chat/completions appends to the
    // base path instead of replacing its last segment (a base ending in /v1 would lose v1).
    _http.BaseAddress ??= new Uri(_options.BaseUrl.TrimEnd('/') + "/");
    // The client timeout never drops below 30 seconds: TimeoutSeconds 10 gives 30, and 120 gives
    // 120.
    _http.Timeout = TimeSpan.FromSeconds(Math.Max(30, _options.TimeoutSeconds));
  }

  public string ProviderName => _options.ProviderName;

  public async IAsyncEnumerable<ModelStreamEvent> StreamAsync(
      ModelRequest request,
      [EnumeratorCancellation] CancellationToken cancellationToken)
  {
    // Because this is an async iterator, the exception surfaces on the first MoveNextAsync, before
    // any HTTP request is made.
    if (request.Messages.Any(m => m.Blocks.Any(b => b is ModelContentBlock.Archivo)))
      throw new ModelProviderException(_options.ProviderName
          + " no recibe archivos por este cliente (sólo Anthropic): las imágenes y los PDF para"
          + " OpenAI van por el servicio de visión del host.");

    // The Responses branch produces the whole reply, so yield break keeps the chat-completions
    // path from also running.
    if (UsaResponses(request))
    {
      await foreach (var evento in StreamResponsesAsync(request, cancellationToken).ConfigureAwait(false))
        yield return evento;
      yield break;
    }

    // The body is serialized once; the lambda below builds a fresh HttpRequestMessage around that
    // same string each time ProviderHttp.SendAsync invokes it.
    var cuerpo = BuildPayload(request).ToJsonString();
    using var response = await ProviderHttp.SendAsync(_http, () =>
    {
      var message = new HttpRequestMessage(HttpMethod.Post, "chat/completions");
      message.Content = new StringContent(cuerpo, Encoding.UTF8);
      message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
      message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ApiKey);
      message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
      return message;
    }, cancellationToken).ConfigureAwait(false);

    // On a non-success status the error body is read and cut to 1500 characters before being
    // thrown, so no events are yielded.
    if (!response.IsSuccessStatusCode)
    {
      var detalle = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
      throw new ModelProviderException(
          $"{_options.ProviderName} devolvió {(int)response.StatusCode}: {Shorten(detalle, 1500)}");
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
      if (!linea.StartsWith(DataPrefix, StringComparison.Ordinal)) continue;
      var payload = linea[DataPrefix.Length..];
      if (payload.Length == 0) continue;
      // Both [DONE] and end of body leave the loop, and either way Complete runs, so a cut-off
      // stream still yields a MessageCompleted with whatever was gathered.
      if (string.Equals(payload, DonePayload, StringComparison.Ordinal)) break;

      JsonDocument chunk;
      // A chunk that isn't valid JSON is dropped and reading continues.
      try { chunk = JsonDocument.Parse(payload); }
      catch (JsonException) { continue; }

      // ApplyChunk builds its event list eagerly and copies the strings it keeps, so nothing
      // yielded or stored refers to the document after it is disposed.
      using (chunk)
      {
        foreach (var evento in acumulador.ApplyChunk(chunk.RootElement))
          yield return evento;
      }
    }

    yield return acumulador.Complete();
  }

  /// <summary>
  /// Builds the chat-completions body; provider-specific fields are added only when ProviderName or
  /// the options call for them.
  /// </summary>
  private JsonObject BuildPayload(ModelRequest request)
  {
    var payload = new JsonObject
    {
      ["model"] = request.Model,
      ["messages"] = SerializeMessages(request),
      ["stream"] = true,
      ["max_completion_tokens"] = request.MaxOutputTokens,
    };

    // OpenAI directo está detrás de caché AUTOMÁTICA: desde ~1024 tokens de prefijo estable
    // (tools incluidas) lo sirve sola, y con prompt_cache_key los agentes que comparten prefijo
    // además comparten caché — sólo envía prompt_cache_key a OpenAI, ni xAI ni Azure lo conocen.
    if (string.Equals(_options.ProviderName, ProveedorItems, StringComparison.OrdinalIgnoreCase))
    {
      // include_usage asks for a final chunk carrying token usage; for other providers usage stays
      // at zero unless they send it unasked.
      payload["stream_options"] = new JsonObject { ["include_usage"] = true };
      payload["prompt_cache_key"] = ClaveDeCache(request);
    }

    if (_options.SupportsReasoningEffort)
    {
      payload["reasoning_effort"] = ResolveEffort(request);
    }

    if (request.Seed.HasValue)
      payload["seed"] = request.Seed.Value;

    // Tools are declared only when ConTools holds, so SinLlamarTools sends the history without a
    // tool list even if descriptors exist.
    if (ConTools(request))
    {
      var tools = new JsonArray();
      foreach (ToolDescriptor tool in request.Tools)
      {
        tools.Add(new JsonObject
        {
          ["type"] = "function",
          ["function"] = new JsonObject
          {
            ["name"] = tool.Name,
            ["description"] = tool.Description,
            ["parameters"] = tool.ParametersSchema.DeepClone(),
          },
        });
      }
      payload["tools"] = tools;
      payload["tool_choice"] = "auto";
    }

    return payload;
  }

  /// <summary>
  /// The system entry always comes first, even when System is null. Each tool result becomes its
  /// own tool message, followed by any plain text as one user message. For example, two results
  /// plus the text ok give tool, tool, user.
  /// </summary>
  private static JsonArray SerializeMessages(ModelRequest request)
  {
    var messages = new JsonArray
    {
      new JsonObject
      {
        ["role"] = "system",
        ["content"] = request.System,
      },
    };

    foreach (var message in request.Messages)
    {
      if (message.Role == ModelRole.Assistant)
      {
        messages.Add(SerializeAssistant(message));
        continue;
      }

      var text = message.PlainText();
      foreach (var result in message.Blocks.OfType<ModelContentBlock.ToolResultBlock>().ToList())
      {
        messages.Add(new JsonObject
        {
          ["role"] = "tool",
          ["tool_call_id"] = result.ToolUseId,
          ["content"] = result.Content,
        });
      }

      if (text.Length > 0)
        messages.Add(new JsonObject { ["role"] = "user", ["content"] = text });
    }

    return messages;
  }

  /// <summary>
  /// Only plain text and ToolUse blocks are written; other block kinds are not sent. Content is
  /// explicit JSON null when there is no text, and each call's input goes back as raw JSON text.
  /// </summary>
  private static JsonObject SerializeAssistant(ModelMessage message)
  {
    var text = message.PlainText();
    var toolCalls = message.Blocks.OfType<ModelContentBlock.ToolUse>().ToList();

    var entrada = new JsonObject
    {
      ["role"] = "assistant",
    };
    if (text.Length > 0)
    {
      entrada["content"] = text;
    }
    else
    {
      entrada["content"] = null;
    }

    if (toolCalls.Count > 0)
    {
      var calls = new JsonArray();
      foreach (var call in toolCalls)
      {
        calls.Add(new JsonObject
        {
          ["id"] = call.Id,
          ["type"] = "function",
          ["function"] = new JsonObject
          {
            ["name"] = call.Name,
            ["arguments"] = call.Input.GetRawText(),
          },
        });
      }
      entrada["tool_calls"] = calls;
    }

    return entrada;
  }

  /// <summary>
  /// Trims and lower-cases ThinkingEffort; anything outside the accepted set, including null or
  /// minimal, becomes low, and max becomes xhigh. For example, ' High ' gives high, null gives low,
  /// and on xai none gives low.
  /// </summary>
  private string ResolveEffort(ModelRequest request)
  {
    if (string.Equals(_options.ProviderName, ProveedorItems, StringComparison.OrdinalIgnoreCase)
        && ConTools(request))
    {
      // Tools + razonamiento en Chat Completions tiraba "Function tools with reasoning_effort
      // are not supported with gpt-5.x in /v1/chat/completions. Please use /v1/responses
      // instead." — OpenAI separa los dos endpoints y este protocolo sólo cubre el primero.
      // Sin tools el nivel queda.
      return "none";
    }

    var effort = request.ThinkingEffort?.Trim().ToLowerInvariant();
    var normalized = effort is "none" or "low" or "medium" or "high" or "xhigh" or "max"
        ? effort
        : "low";

    // xAI documenta ya low/medium/high, pero sólo model-wide — no por modelo: grok-code-fast-1
    // ("Not Supported use low instead") y grok-4-1-fast-reasoning ("xhigh is not supported by
    // grok-4-1-fast-reasoning; only ["low","high"]") lo rechazaron con 400. El razonamiento de
    // esas variantes es fijo y none/max quedaron fuera de su paleta.
    if (string.Equals(_options.ProviderName, "xai", StringComparison.OrdinalIgnoreCase)
        && normalized is "none" or "max")
    {
      return normalized == "max" ? "xhigh" : "low";
    }

    return normalized == "max" ? "xhigh" : normalized;
  }

  /// <summary>
  /// Clave estable para la caché: modelo + el prefijo inmutable de la system prompt (la porción
  /// previa al marcador "# Este turno" o, si no está, a la línea de fecha y hora actual).
  /// </summary>
  private static string ClaveDeCache(ModelRequest request)
  {
    // The stable prefix ends at the last '# Este turno' marker, or else at the last date line;
    // with no marker, or a cut at index 0, the whole prompt is kept. SHA-256 of model plus prefix
    // keeps 12 bytes, so 24 lowercase hex characters follow the fixed prefix.
    var sistema = request.System ?? string.Empty;
    var corte = sistema.LastIndexOf("\n# Este turno", StringComparison.Ordinal);
    if (corte < 0)
      corte = sistema.LastIndexOf("- Fecha y hora actual", StringComparison.Ordinal);
    var estable = corte > 0 ? sistema[..corte] : sistema;
    var hash = System.Security.Cryptography.SHA256.HashData(
        Encoding.UTF8.GetBytes(request.Model + "\n" + estable));
    return "brimetro-" + Convert.ToHexString(hash, 0, 12).ToLowerInvariant();
  }

  private static string Shorten(string value, int max) =>
      value.Length <= max ? value : value[..max] + "…";

  /// <summary>
  /// True only when there are tool descriptors and the request does not ask to skip tool calls.
  /// </summary>
  private static bool ConTools(ModelRequest request) =>
      request.Tools.Count > 0 && !request.SinLlamarTools;

  /// <summary>
  /// Holds the state of one chat-completions reply; StreamAsync makes a new instance per call and
  /// calls Complete once after the last chunk.
  /// </summary>
  private sealed class MessageAccumulator
  {
    private readonly StringBuilder _text = new();
    private readonly Dictionary<int, ToolCallBuilder> _tools = new();
    private ModelStopReason _stopReason = ModelStopReason.Other;
    private int _inputTokens;
    private int _outputTokens;
    private int _cachedTokens;

    public IEnumerable<ModelStreamEvent> ApplyChunk(JsonElement root)
    {
      // Usage is read before choices, so a chunk with usage but no choices array still records it;
      // each usage object overwrites the counts, and missing fields count as 0.
      if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
      {
        _inputTokens = ReadInt(usage, "prompt_tokens");
        _outputTokens = ReadInt(usage, "completion_tokens");
        if (usage.TryGetProperty("prompt_tokens_details", out var detalles)
            && detalles.ValueKind == JsonValueKind.Object)
        {
          _cachedTokens = ReadInt(detalles, "cached_tokens");
        }
      }

      if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array)
        return Array.Empty<ModelStreamEvent>();

      var events = new List<ModelStreamEvent>();
      foreach (var choice in choices.EnumerateArray())
      {
        if (choice.TryGetProperty("finish_reason", out var finish) && finish.ValueKind == JsonValueKind.String)
        {
          // Unrecognized finish reasons keep the current value, so a later chunk never resets a
          // known reason back to Other.
          _stopReason = finish.GetString() switch
          {
            "stop" => ModelStopReason.EndTurn,
            "tool_calls" => ModelStopReason.ToolUse,
            "length" => ModelStopReason.MaxTokens,
            _ => _stopReason,
          };
        }

        if (!choice.TryGetProperty("delta", out var delta)) continue;

        if (delta.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
        {
          var piece = content.GetString();
          if (!string.IsNullOrEmpty(piece))
          {
            _text.Append(piece);
            events.Add(new ModelStreamEvent.TextDelta(piece));
          }
        }

        // Reasoning text is only streamed as ThinkingDelta and is not kept, so the final message
        // has no thinking block.
        if (delta.TryGetProperty("reasoning", out var reasoning)
            && reasoning.ValueKind == JsonValueKind.String
            && reasoning.GetString() is { Length: > 0 } piezaPensada)
        {
          events.Add(new ModelStreamEvent.ThinkingDelta(piezaPensada));
        }

        if (delta.TryGetProperty("tool_calls", out var toolCalls)
            && toolCalls.ValueKind == JsonValueKind.Array)
        {
          foreach (var call in toolCalls.EnumerateArray())
            ApplyToolDelta(call);
        }
      }

      return events;
    }

    private void ApplyToolDelta(JsonElement call)
    {
      // Fragments of one call share an index; a fragment without a usable index opens a new slot
      // at the current count. Id and name are overwritten when present, while argument pieces are
      // concatenated: {"a": then 1} gives {"a":1}.
      var index = call.TryGetProperty("index", out var indexEl) && indexEl.TryGetInt32(out var parsed)
          ? parsed
          : _tools.Count;

      if (!_tools.TryGetValue(index, out var builder))
      {
        builder = new ToolCallBuilder();
        _tools[index] = builder;
      }

      if (call.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
        builder.Id = id.GetString() ?? builder.Id;

      if (!call.TryGetProperty("function", out var function)) return;

      if (function.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
        builder.Name = name.GetString() ?? builder.Name;

      if (function.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.String)
        builder.Arguments.Append(args.GetString());
    }

    /// <summary>
    /// Text comes first, then tool calls in index order; calls missing an id or a name are dropped.
    /// With no recognized finish reason, any tool fragment makes the stop reason ToolUse, even if
    /// every call was dropped.
    /// </summary>
    public ModelStreamEvent.MessageCompleted Complete()
    {
      var blocks = new List<ModelContentBlock>();
      if (_text.Length > 0)
        blocks.Add(new ModelContentBlock.Text(_text.ToString()));

      foreach (var call in _tools.OrderBy(t => t.Key).Select(t => t.Value))
      {
        if (string.IsNullOrEmpty(call.Id) || string.IsNullOrEmpty(call.Name))
          continue;

        blocks.Add(new ModelContentBlock.ToolUse(
            call.Id, call.Name, ParseArguments(call.Arguments.ToString()), null, false));
      }

      if (_stopReason == ModelStopReason.Other && _tools.Count > 0)
        _stopReason = ModelStopReason.ToolUse;

      return new ModelStreamEvent.MessageCompleted(
          new ModelMessage(ModelRole.Assistant, blocks),
          _stopReason,
          new ModelUsage(_inputTokens, _outputTokens, _cachedTokens, 0, 0));
    }

    /// <summary>
    /// Empty or invalid argument text becomes an empty object; Clone detaches the element from its
    /// JsonDocument so it stands on its own.
    /// </summary>
    private static JsonElement ParseArguments(string raw)
    {
      if (string.IsNullOrWhiteSpace(raw))
        return JsonDocument.Parse("{}").RootElement.Clone();

      try
      {
        return JsonDocument.Parse(raw).RootElement.Clone();
      }
      catch (JsonException)
      {
        return JsonDocument.Parse("{}").RootElement.Clone();
      }
    }

    private static int ReadInt(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : 0;

    private sealed class ToolCallBuilder
    {
      public string Id { get; set; } = string.Empty;
      public string Name { get; set; } = string.Empty;
      public StringBuilder Arguments { get; } = new();
    }
  }

  /// <summary>
  /// Nombres de namespace reservados por la API: a un grupo de tools que se llame así se le
  /// añade el sufijo "_brimetro".
  /// </summary>
  private static readonly HashSet<string> NamespacesReservados = new(StringComparer.OrdinalIgnoreCase)
  {
    "web",
  };

  /// <summary>
  /// Reserved names are matched case-insensitively: web or Web gets _brimetro appended, and
  /// anything else passes unchanged. This is used both for declared namespaces and for replayed
  /// calls.
  /// </summary>
  private static string Namespace(string grupo) =>
      NamespacesReservados.Contains(grupo) ? grupo + "_brimetro" : grupo;

  /// <summary>
  /// Responses API sólo cuando las opciones la piden y el request no necesita seed: ese campo
  /// no existe en Responses, así que esos requests se quedan en chat-completions.
  /// </summary>
  private bool UsaResponses(ModelRequest request) =>
      _options.UsarResponsesApi && !request.Seed.HasValue;
}
