using System.Text.Json.Serialization;

namespace SabioAPI.SabioIA.DTOs;

public class OpenAIChatRequestDTO
{
    public string Model { get; set; } = "selrovik-alpha-1.0";
    /// <summary>
    /// Content on each message is an object, so it can carry either a plain string or a list of
    /// content parts.
    /// </summary>
    public List<OpenAIMessageDTO> Messages { get; set; } = new();
    public double Temperature { get; set; } = 0.7;
    public int? MaxTokens { get; set; }
    public bool Stream { get; set; } = false;

    /// <summary>
    /// Caso de uso sobre el cual el usuario abrió el chat flotante
    /// (p.ej. "FAC", "REM", "COMPRA").
    /// </summary>
    public string? UseCaseCode { get; set; }

    /// <summary>
    /// Etiqueta humana del caso de uso actual ("Facturación", "Compras", "Remitos entre depósitos", etc.).
    /// </summary>
    public string? UseCaseMenuLabel { get; set; }

    /// <summary>
    /// Indica si el cliente pide el modo autónomo (action plans ejecutables con un click).
    /// </summary>
    public bool AutoApply { get; set; }

    /// <summary>
    /// Id del action plan que el cliente está reintentando, si corresponde.
    /// </summary>
    public string? ExecutingPlanId { get; set; }

    /// <summary>
    /// JSON crudo del action plan que el cliente está reintentando.
    /// </summary>
    public string? PlanJson { get; set; }

    /// <summary>
    /// Nombre técnico de la entidad ABM cuyo editor modal está actualmente abierto
    /// (ej: productosabm, categoriasabm).
    /// </summary>
    public string? EntityName { get; set; }

    /// <summary>
    /// Columnas del modal abierto, formateadas como una línea por columna.
    /// </summary>
    public string? ColumnsJson { get; set; }
}

public class OpenAIMessageDTO
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "";

    /// <summary>
    /// Declared as object so the JSON may be a plain string or an array of ContentPartDTO items;
    /// callers must handle both shapes.
    /// </summary>
    [JsonPropertyName("content")]
    public object Content { get; set; } = "";
}

public class ContentPartDTO
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";
    [JsonPropertyName("text")]
    public string? Text { get; set; }
    /// <summary>
    /// Only one of text, image_url or file is expected to be set, matching the part's type.
    /// </summary>
    [JsonPropertyName("image_url")]
    public ImageUrlDTO? ImageUrl { get; set; }
    [JsonPropertyName("file")]
    public FileDataDTO? File { get; set; }
}

/// <summary>Archivo genérico (no imagen) que el cliente manda al chat (docx, pdf, etc.).</summary>
public class FileDataDTO
{
    /// <summary>Nombre del archivo (incluye extensión).</summary>
    [JsonPropertyName("filename")]
    public string Filename { get; set; } = "";
    /// <summary>Los bytes del archivo codificados en base64.</summary>
    [JsonPropertyName("content")]
    public string Content { get; set; } = "";
    /// <summary>MIME type del archivo.</summary>
    [JsonPropertyName("mime_type")]
    public string MimeType { get; set; } = "";
}

public class ImageUrlDTO
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
    [JsonPropertyName("detail")]
    public string Detail { get; set; } = "auto";
}

public class OpenAIChatResponseDTO
{
    public string Id { get; set; } = "";
    public string Object { get; set; } = "chat.completion";
    public long Created { get; set; }
    public string Model { get; set; } = "";
    public List<OpenAIChoiceDTO> Choices { get; set; } = new();
    /// <summary>
    /// Usage is never null on a fresh response; token counts default to zero until filled in.
    /// </summary>
    public OpenAIUsageDTO Usage { get; set; } = new();

    /// <summary>Acciones sugeridas que acompañan la respuesta.</summary>
    [JsonPropertyName("suggested_actions")]
    public List<SuggestedActionDTO> SuggestedActions { get; set; } = new();
}

public class SuggestedActionDTO
{
    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "info";

    [JsonPropertyName("target")]
    public string? Target { get; set; }

    [JsonPropertyName("payload")]
    public Dictionary<string, object?>? Payload { get; set; }
}

public class OpenAIChoiceDTO
{
    public int Index { get; set; }
    public OpenAIMessageDTO Message { get; set; } = new();
    public string FinishReason { get; set; } = "stop";
}

public class OpenAIUsageDTO
{
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
}

// Listado de modelos (compatible con OpenAI)
public class OpenAIModelsResponseDTO
{
    public string Object { get; set; } = "list";
    public List<OpenAIModelDTO> Data { get; set; } = new();
}

// Información de un modelo individual
public class OpenAIModelDTO
{
    public string Id { get; set; } = "";
    public string Object { get; set; } = "model";
    public long Created { get; set; }
    public string OwnedBy { get; set; } = "sabio-organization";
}

// Modelo para streaming chunks (SSE) - formato OpenAI
public class OpenAIStreamChunkDTO
{
    public string Id { get; set; } = "";
    public string Object { get; set; } = "chat.completion.chunk";
    public long Created { get; set; }
    public string Model { get; set; } = "";
    public List<OpenAIStreamChoiceDTO> Choices { get; set; } = new();
}

public class OpenAIStreamChoiceDTO
{
    public int Index { get; set; }
    /// <summary>
    /// Delta holds only the newly streamed fragment, not the whole message so far.
    /// </summary>
    public OpenAIMessageDTO Delta { get; set; } = new();
    /// <summary>
    /// Null while a stream is still sending chunks; set only on the closing chunk, unlike
    /// OpenAIChoiceDTO where it defaults to "stop".
    /// </summary>
    public string? FinishReason { get; set; }
}
