/*
 * Streams a reply through the Responses endpoint instead of chat-completions. StreamResponsesAsync
 * posts the BuildResponsesPayload body and feeds each server-sent event to a ResponsesAccumulator.
 * The accumulator yields text and reasoning-summary deltas at once and stores each finished output
 * item by output index until a terminal event. Earlier turns go back through
 * SerializeResponsesInput: reasoning rides inside Thinking blocks whose signature LeerFirma
 * unpacks, and tool-search items travel as raw ItemDelProveedor JSON. Tools are sent flat, or as
 * deferred namespaces plus a tool_search entry when Diferir allows. Failures are thrown after
 * reading stops; otherwise Complete yields one MessageCompleted.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Providers.OpenAICompatible;

/// <summary>
/// Rama Responses API del mismo cliente compartido. Cierre de razonamiento sin estado: se pide
/// include ["reasoning.encrypted_content"] con store false y los items de razonamiento completos
/// —con su firma cifrada— viajan de vuelta intactos en la siguiente llamada, en su sitio.
/// </summary>
public sealed partial class OpenAICompatibleModelClient
{
  /// <summary>
  /// Prefijo de la firma de los bloques de razonamiento de la Responses API: tras él van el id
  /// del item y su contenido cifrado, separados por un salto de línea.
  /// </summary>
  public const string FirmaRazonamientoOpenAI = "openai-reasoning:";
  /// <summary>
  /// Provider name that gets the Responses-only extras in the chat branch and tags ItemDelProveedor
  /// blocks; only items carrying this tag are replayed.
  /// </summary>
  private const string ProveedorItems = "openai";

  private async IAsyncEnumerable<ModelStreamEvent> StreamResponsesAsync(
      ModelRequest request,
      [EnumeratorCancellation] CancellationToken cancellationToken)
  {
    var cuerpo = BuildResponsesPayload(request).ToJsonString();
    using var response = await ProviderHttp.SendAsync(_http, () =>
    {
      var message = new HttpRequestMessage(HttpMethod.Post, "responses");
      message.Content = new StringContent(cuerpo, Encoding.UTF8);
      message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
      message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ApiKey);
      message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
      return message;
    }, cancellationToken).ConfigureAwait(false);

    if (!response.IsSuccessStatusCode)
    {
      var detalle = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
      throw new ModelProviderException(
          $"{_options.ProviderName} devolvió {(int)response.StatusCode}: {Shorten(detalle, 1500)}");
    }

    var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    await using var _ = stream;
    using var reader = new StreamReader(stream, Encoding.UTF8);
    var acumulador = new ResponsesAccumulator();
    while (true)
    {
      cancellationToken.ThrowIfCancellationRequested();
      var linea = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
      if (linea is null) break;
      if (!linea.StartsWith(DataPrefix, StringComparison.Ordinal)) continue;
      var payload = linea[DataPrefix.Length..];
      // Unlike the chat branch, [DONE] is skipped rather than ending the loop; reading stops at a
      // terminal event or at end of body.
      if (payload.Length == 0 || string.Equals(payload, DonePayload, StringComparison.Ordinal)) continue;

      JsonDocument documento;
      try { documento = JsonDocument.Parse(payload); }
      catch (JsonException) { continue; }

      using (documento)
      {
        foreach (var evento in acumulador.Apply(documento.RootElement))
          yield return evento;
        // Reading stops right after a terminal event; leaving the using block this way still
        // disposes the document.
        if (acumulador.Terminado) break;
      }
    }

    // A failure is thrown only after the loop, so text and thinking deltas already yielded stay
    // with the caller.
    if (acumulador.Falla is not null)
      throw new ModelProviderException(
          _options.ProviderName + " cortó la respuesta: " + Shorten(acumulador.Falla, 1500));

    // No terminal event and no stored item means nothing usable arrived. With items but no
    // terminal event, Complete still runs and reports MaxTokens unless calls were seen.
    if (!acumulador.Terminado && acumulador.Vacio)
      throw new ModelProviderException(_options.ProviderName + " cortó la conexión antes de responder.");

    yield return acumulador.Complete();
  }

  /// <summary>
  /// With store set to false and reasoning.encrypted_content included, the server keeps no state
  /// and the reasoning items arrive in the stream for SerializeResponsesInput to replay. Unlike the
  /// chat branch, prompt_cache_key is sent for every provider here.
  /// </summary>
  private JsonObject BuildResponsesPayload(ModelRequest request)
  {
    var payload = new JsonObject
    {
      ["model"] = request.Model,
      ["instructions"] = request.System,
      ["input"] = SerializeResponsesInput(request.Messages),
      ["stream"] = true,
      ["store"] = false,
      ["include"] = new JsonArray("reasoning.encrypted_content"),
      ["max_output_tokens"] = request.MaxOutputTokens,
      ["prompt_cache_key"] = ClaveDeCache(request),
    };

    if (_options.SupportsReasoningEffort)
    {
      // NormalizarEsfuerzo, unlike ResolveEffort, keeps minimal and never forces none when tools
      // are present.
      payload["reasoning"] = new JsonObject { ["effort"] = NormalizarEsfuerzo(request.ThinkingEffort) };
    }

    if (ConTools(request))
    {
      // Grouped tools with deferred loading when Diferir holds; otherwise every tool goes out as a
      // flat function.
      payload["tools"] = Diferir(request)
          ? ToolsConBusqueda(request.Tools)
          : new JsonArray(request.Tools.Select(t => (JsonNode)Funcion(t, false)).ToArray());
      payload["tool_choice"] = "auto";
      payload["parallel_tool_calls"] = true;
    }

    return payload;
  }

  /// <summary>
  /// Carga diferida sólo si el request la pide, hay tools agrupadas y el modelo admite la
  /// búsqueda de herramientas.
  /// </summary>
  private static bool Diferir(ModelRequest request) =>
      request.CargaDiferida
      && request.Tools.Any(t => t.Grupo != null)
      && SoportaBusquedaDeHerramientas(request.Model);

  /// <summary>
  /// Reads the leading gpt-N or gpt-N.M of the model name, ignoring case, and requires at least
  /// 5.4. So gpt-5.4 and gpt-6 pass, while gpt-5 (minor taken as 0), gpt-4o and any name not
  /// starting with gpt- fail.
  /// </summary>
  internal static bool SoportaBusquedaDeHerramientas(string model)
  {
    var match = Regex.Match(model ?? string.Empty, @"^gpt-(\d+)(?:\.(\d+))?", RegexOptions.IgnoreCase);
    if (!match.Success)
      return false;

    var mayor = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
    var menor = match.Groups[2].Success
        ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)
        : 0;
    return mayor > 5 || (mayor == 5 && menor >= 4);
  }

  /// <summary>
  /// Las tools sin grupo van en línea; cada grupo va como una namespace con sus tools diferidas,
  /// y al final del arreglo se declara la búsqueda de herramientas.
  /// </summary>
  private static JsonArray ToolsConBusqueda(IReadOnlyList<ToolDescriptor> tools)
  {
    // Ungrouped tools come first, then one namespace per group name in order of first appearance
    // (GroupBy keeps that order), and tool_search last. Each namespace takes its description from
    // its first tool's group.
    var resultado = new JsonArray();
    foreach (var tool in tools.Where(t => t.Grupo == null))
      resultado.Add(Funcion(tool, false));

    foreach (var grupo in tools.Where(t => t.Grupo != null)
                 .GroupBy(t => t.Grupo!.Nombre, StringComparer.Ordinal))
    {
      resultado.Add(new JsonObject
      {
        ["type"] = "namespace",
        ["name"] = Namespace(grupo.Key),
        ["description"] = grupo.First().Grupo!.Descripcion,
        ["tools"] = new JsonArray(grupo.Select(t => (JsonNode)Funcion(t, true)).ToArray()),
      });
    }

    resultado.Add(new JsonObject { ["type"] = "tool_search" });
    return resultado;
  }

  /// <summary>
  /// strict is always false; defer_loading is added only for tools inside a namespace.
  /// </summary>
  private static JsonObject Funcion(ToolDescriptor tool, bool diferida)
  {
    var funcion = new JsonObject
    {
      ["type"] = "function",
      ["name"] = tool.Name,
      ["description"] = tool.Description,
      ["parameters"] = tool.ParametersSchema.DeepClone(),
      ["strict"] = false,
    };
    if (diferida)
      funcion["defer_loading"] = true;
    return funcion;
  }

  /// <summary>
  /// Trims and lower-cases the effort: the six listed levels pass as they are, max becomes xhigh,
  /// and anything else, including null, becomes low.
  /// </summary>
  private static string NormalizarEsfuerzo(string? effort)
  {
    var nivel = effort?.Trim().ToLowerInvariant();
    return nivel switch
    {
      "none" or "minimal" or "low" or "medium" or "high" or "xhigh" => nivel,
      "max" => "xhigh",
      _ => "low",
    };
  }

  /// <summary>
  /// Assistant blocks keep their order and map to reasoning, message, function_call or raw provider
  /// items. Other messages give one function_call_output per tool result, then a user message for
  /// any plain text; two results plus text give three items in that order.
  /// </summary>
  private static JsonArray SerializeResponsesInput(IReadOnlyList<ModelMessage> messages)
  {
    var input = new JsonArray();
    foreach (var message in messages)
    {
      if (message.Role == ModelRole.Assistant)
      {
        var blocks = message.Blocks;
        for (var i = 0; i < blocks.Count; i++)
        {
          switch (blocks[i])
          {
            case ModelContentBlock.Thinking thinking:
              {
                // Sólo vuelve el razonamiento propio que precede a una llamada o a texto del turno.
                if (!thinking.Signature.StartsWith(FirmaRazonamientoOpenAI, StringComparison.Ordinal))
                  break;
                // A thinking block is replayed only if a later block in the same turn is a call or
                // non-empty text; one at the end of the turn is dropped.
                if (!blocks.Skip(i + 1).Any(b => b is ModelContentBlock.ToolUse
                        || b is ModelContentBlock.Text { Value.Length: > 0 }))
                  break;
                if (LeerFirma(thinking) is { } razonamiento)
                  input.Add(razonamiento);
                break;
              }
            case ModelContentBlock.Text text:
              {
                if (text.Value.Length <= 0)
                  break;
                input.Add(new JsonObject
                {
                  ["type"] = "message",
                  ["role"] = "assistant",
                  ["content"] = new JsonArray(new JsonObject
                  {
                    ["type"] = "output_text",
                    ["text"] = text.Value,
                  }),
                });
                break;
              }
            case ModelContentBlock.ToolUse call:
              {
                var llamada = new JsonObject
                {
                  ["type"] = "function_call",
                  ["call_id"] = call.Id,
                  ["name"] = call.Name,
                  ["arguments"] = call.Input.GetRawText(),
                };
                // The group goes through Namespace so the call names the same namespace that
                // ToolsConBusqueda declared.
                if (!string.IsNullOrEmpty(call.Grupo))
                  llamada["namespace"] = Namespace(call.Grupo);
                input.Add(llamada);
                break;
              }
            case ModelContentBlock.ItemDelProveedor item:
              {
                // Raw items from other providers, or whose JSON is not an object, are left out.
                if (item.Proveedor == ProveedorItems && JsonNode.Parse(item.Json) is JsonObject crudo)
                  input.Add(crudo);
                break;
              }
          }
        }
      }
      else
      {
        foreach (var result in message.Blocks.OfType<ModelContentBlock.ToolResultBlock>())
        {
          input.Add(new JsonObject
          {
            ["type"] = "function_call_output",
            ["call_id"] = result.ToolUseId,
            ["output"] = result.Content,
          });
        }

        var text = message.PlainText();
        if (text.Length > 0)
          input.Add(new JsonObject { ["role"] = "user", ["content"] = text });
      }
    }

    return input;
  }

  /// <summary>
  /// Rearma el item de razonamiento a partir de la firma guardada; <c>null</c> si la firma no
  /// trae id y contenido cifrado.
  /// </summary>
  private static JsonObject? LeerFirma(ModelContentBlock.Thinking thinking)
  {
    // Splits the text after the prefix at its first newline: the id comes before it and the
    // encrypted content after. A newline at position 0, none at all, or only at the end leaves one
    // half empty, so null is returned. The summary holds the thinking text as one summary_text
    // entry, or stays empty.
    var firma = thinking.Signature[FirmaRazonamientoOpenAI.Length..];
    var corte = firma.IndexOf('\n');
    if (corte <= 0 || corte == firma.Length - 1)
      return null;

    var resumen = new JsonArray();
    if (thinking.Value.Length > 0)
      resumen.Add(new JsonObject { ["type"] = "summary_text", ["text"] = thinking.Value });

    return new JsonObject
    {
      ["type"] = "reasoning",
      ["id"] = firma[..corte],
      ["encrypted_content"] = firma[(corte + 1)..],
      ["summary"] = resumen,
    };
  }

  /// <summary>
  /// Collects one Responses stream. Output items sit in a SortedDictionary keyed by output_index,
  /// so Complete emits them in output order whatever order they finished in; a second item at the
  /// same index replaces the first.
  /// </summary>
  private sealed class ResponsesAccumulator
  {
    private readonly SortedDictionary<int, ModelContentBlock> _items = new();
    /// <summary>
    /// Set only by response.incomplete; other terminal events leave it at its initial value.
    /// </summary>
    private ModelStopReason _stopReason;
    private bool _hayLlamadas;
    private int _inputTokens;
    private int _outputTokens;
    private int _cachedTokens;

    /// <summary>
    /// Se recibió el evento terminal del stream (completado, incompleto o con falla).
    /// </summary>
    public bool Terminado { get; private set; }

    /// <summary>
    /// Raw JSON of the error from response.failed or from an error event; StreamResponsesAsync
    /// throws with it.
    /// </summary>
    public string? Falla { get; private set; }

    public bool Vacio => _items.Count == 0;

    /// <summary>
    /// Deltas are yielded at once but never stored; the final message is built only from
    /// response.output_item.done items. Unknown event types yield nothing.
    /// </summary>
    public IEnumerable<ModelStreamEvent> Apply(JsonElement root)
    {
      var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
      switch (type)
      {
        case "response.output_text.delta":
          {
            var piece = Texto(root, "delta");
            if (!string.IsNullOrEmpty(piece))
              return new[] { (ModelStreamEvent)new ModelStreamEvent.TextDelta(piece) };
            break;
          }
        case "response.reasoning_summary_text.delta":
          {
            var piece = Texto(root, "delta");
            if (!string.IsNullOrEmpty(piece))
              return new[] { (ModelStreamEvent)new ModelStreamEvent.ThinkingDelta(piece) };
            break;
          }
        case "response.output_item.done":
          if (root.TryGetProperty("item", out var item))
            Guardar(Indice(root), item);
          break;
        case "response.completed":
          LeerUso(root);
          Terminado = true;
          break;
        case "response.incomplete":
          LeerUso(root);
          // Only an incomplete reason of max_output_tokens maps to MaxTokens; any other reason, or
          // none, gives Other.
          if (root.TryGetProperty("response", out var inc)
              && inc.TryGetProperty("incomplete_details", out var detalle)
              && detalle.ValueKind == JsonValueKind.Object
              && Texto(detalle, "reason") == "max_output_tokens")
            _stopReason = ModelStopReason.MaxTokens;
          else
            _stopReason = ModelStopReason.Other;
          Terminado = true;
          break;
        case "response.failed":
          // Keeps the error object's raw JSON when present, otherwise the whole event.
          Falla = root.TryGetProperty("response", out var resp)
              && resp.TryGetProperty("error", out var err)
              ? err.GetRawText() : root.GetRawText();
          Terminado = true;
          break;
        case "error":
          Falla = root.GetRawText();
          Terminado = true;
          break;
      }

      return Array.Empty<ModelStreamEvent>();
    }

    public ModelStreamEvent.MessageCompleted Complete()
    {
      // Any function call wins and gives ToolUse; otherwise a terminal event's reason is used, and
      // a stream that ended without one reports MaxTokens.
      var stop = _hayLlamadas ? ModelStopReason.ToolUse
          : Terminado ? _stopReason : ModelStopReason.MaxTokens;

      return new ModelStreamEvent.MessageCompleted(
          new ModelMessage(
              ModelRole.Assistant,
              _items.Values.ToList()),
          stop,
          new ModelUsage(_inputTokens, _outputTokens, _cachedTokens, 0, 0));
    }

    /// <summary>
    /// Message items join their output_text parts and store nothing if that is empty. Function_call
    /// items store a ToolUse, with a missing id or name as empty strings and the namespace as the
    /// group. Tool-search items are kept raw for replay. Reasoning items lacking an id or encrypted
    /// content are dropped, and other item types are ignored.
    /// </summary>
    private void Guardar(int indice, JsonElement item)
    {
      switch (Texto(item, "type"))
      {
        case "message":
          {
            var textoLargo = new StringBuilder();
            if (item.TryGetProperty("content", out var contenido)
                && contenido.ValueKind == JsonValueKind.Array)
            {
              foreach (var parte in contenido.EnumerateArray())
              {
                if (Texto(parte, "type") == "output_text")
                  textoLargo.Append(Texto(parte, "text"));
              }
            }
            if (textoLargo.Length > 0)
              _items[indice] = new ModelContentBlock.Text(textoLargo.ToString());
            break;
          }
        case "function_call":
          _hayLlamadas = true;
          // The namespace comes back already renamed, for example web_brimetro, and Namespace
          // leaves that unchanged on replay.
          _items[indice] = new ModelContentBlock.ToolUse(
              Texto(item, "call_id") ?? string.Empty,
              Texto(item, "name") ?? string.Empty,
              Argumentos(Texto(item, "arguments")),
              Texto(item, "namespace"),
              false);
          break;
        case "tool_search_call":
        case "tool_search_output":
          _items[indice] = new ModelContentBlock.ItemDelProveedor(
              ProveedorItems, item.GetRawText());
          break;
        case "reasoning":
          var id = Texto(item, "id");
          var cifrado = Texto(item, "encrypted_content");
          if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(cifrado))
          {
            var pensado = new StringBuilder();
            if (item.TryGetProperty("summary", out var resumen)
                && resumen.ValueKind == JsonValueKind.Array)
            {
              foreach (var parte in resumen.EnumerateArray())
                pensado.Append(Texto(parte, "text"));
            }
            // Summary parts are joined without a separator; the signature packs prefix, id, a
            // newline and the encrypted content in the layout that LeerFirma splits.
            _items[indice] = new ModelContentBlock.Thinking(
                pensado.ToString(), FirmaRazonamientoOpenAI + id + "\n" + cifrado);
          }
          break;
      }
    }

    /// <summary>
    /// Without a response.usage object the previous counts stay; with one, missing fields become 0.
    /// </summary>
    private void LeerUso(JsonElement root)
    {
      if (!root.TryGetProperty("response", out var resp)
          || !resp.TryGetProperty("usage", out var usage)
          || usage.ValueKind != JsonValueKind.Object)
        return;
      _inputTokens = Entero(usage, "input_tokens");
      _outputTokens = Entero(usage, "output_tokens");
      if (usage.TryGetProperty("input_tokens_details", out var detalles)
          && detalles.ValueKind == JsonValueKind.Object)
      {
        _cachedTokens = Entero(detalles, "cached_tokens");
      }
    }

    private static int Indice(JsonElement root) =>
        root.TryGetProperty("output_index", out var el) && el.TryGetInt32(out var n) ? n : 0;

    private static string? Texto(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() : null;

    private static int Entero(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out var el) && el.TryGetInt32(out var n) ? n : 0;

    /// <summary>
    /// Same rule as the chat branch: empty or invalid arguments become an empty object, cloned free
    /// of its document.
    /// </summary>
    private static JsonElement Argumentos(string? raw)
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
  }
}
