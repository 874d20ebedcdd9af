using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.Search;

/// <summary>
/// Documento Typesense para el catálogo de artículos.
/// Incluye campos de texto para búsqueda semántica/fuzzy y campos enteros para filtrado exacto.
/// </summary>
public class ArticuloTypesenseDoc
{
    /// <summary>
    /// Filled through SanitizarId, unlike Codart, which keeps the raw value.
    /// </summary>
    [JsonPropertyName("id")]     public string Id       { get; set; } = string.Empty;
    [JsonPropertyName("codart")] public string Codart    { get; set; } = string.Empty;

    // Campos de texto — embeddings de lenguaje natural + búsqueda textual fuzzy.
    // No debe incluir imgrow ni campos binarios pesados.
    [JsonPropertyName("descri")]   public string? Descri    { get; set; }
    [JsonPropertyName("codbar")]   public string? Codbar    { get; set; }
    [JsonPropertyName("codabr")]   public string? Codabr    { get; set; }
    [JsonPropertyName("nommar")]   public string? Nommar    { get; set; }
    [JsonPropertyName("nomrub")]   public string? Nomrub    { get; set; }
    [JsonPropertyName("nomsub")]   public string? Nomsub    { get; set; }
    [JsonPropertyName("nommod")]   public string? Nommod    { get; set; }
    [JsonPropertyName("nomtip")]   public string? Nomtip    { get; set; }
    [JsonPropertyName("observ")]   public string? Observ    { get; set; }
    /// <summary>
    /// Naming the JSON fields explicitly keeps the Typesense schema names fixed even if the C#
    /// properties are renamed.
    /// </summary>
    [JsonPropertyName("atributos")] public string? Atributos { get; set; }
    [JsonPropertyName("familias")] public string? Familias  { get; set; }

    // Campos enteros — filtrado exacto y facetas.
    [JsonPropertyName("rubro")]    public int Rubro    { get; set; }
    [JsonPropertyName("subrub")]   public int Subrub   { get; set; }
    [JsonPropertyName("marca")]    public int Marca    { get; set; }
    [JsonPropertyName("modelo")]   public int Modelo   { get; set; }
    [JsonPropertyName("tippro")]   public int Tippro   { get; set; }
    [JsonPropertyName("esliqui")]  public int Esliqui  { get; set; }

    /// <summary>Typesense IDs only accept alphanumerics plus '-' and '_'. CODART may contain other chars.</summary>
    public static string SanitizarId(string codart)
        => Regex.Replace(codart, @"[^a-zA-Z0-9_\-]", "_");
}

/// <summary>
/// Same fields and JSON names as ArticuloTypesenseDoc, kept separate for the text-only collection;
/// both classes must change together so the schemas match.
/// </summary>
public sealed class ArticuloTypesenseLexicalDoc
{
    [JsonPropertyName("id")]     public string Id       { get; set; } = string.Empty;
    [JsonPropertyName("codart")] public string Codart    { get; set; } = string.Empty;

    // Campos de texto — búsqueda textual fuzzy.
    [JsonPropertyName("descri")]   public string? Descri    { get; set; }
    [JsonPropertyName("codbar")]   public string? Codbar    { get; set; }
    [JsonPropertyName("codabr")]   public string? Codabr    { get; set; }
    [JsonPropertyName("nommar")]   public string? Nommar    { get; set; }
    [JsonPropertyName("nomrub")]   public string? Nomrub    { get; set; }
    [JsonPropertyName("nomsub")]   public string? Nomsub    { get; set; }
    [JsonPropertyName("nommod")]   public string? Nommod    { get; set; }
    [JsonPropertyName("nomtip")]   public string? Nomtip    { get; set; }
    [JsonPropertyName("observ")]   public string? Observ    { get; set; }
    [JsonPropertyName("atributos")] public string? Atributos { get; set; }
    [JsonPropertyName("familias")] public string? Familias  { get; set; }

    // Campos enteros — filtrado exacto y facetas.
    [JsonPropertyName("rubro")]    public int Rubro    { get; set; }
    [JsonPropertyName("subrub")]   public int Subrub   { get; set; }
    [JsonPropertyName("marca")]    public int Marca    { get; set; }
    [JsonPropertyName("modelo")]   public int Modelo   { get; set; }
    [JsonPropertyName("tippro")]   public int Tippro   { get; set; }
    [JsonPropertyName("esliqui")]  public int Esliqui  { get; set; }
}

public class TypesenseSearchFieldConfig
{
    public string Name    { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1, so a field with no weight configured counts the same as any other.
    /// </summary>
    public int    Weight  { get; set; } = 1;
    /// <summary>
    /// Infix matching matches anywhere inside a token rather than only at its start, at an extra
    /// indexing cost.
    /// </summary>
    public bool   Infix   { get; set; }    // true → infix (x*) para autocomplete/typeahead
}
