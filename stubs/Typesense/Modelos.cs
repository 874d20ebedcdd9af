// Stand-in for the Typesense client (the Typesense package is not served): the shapes of the Typesense
// HTTP API that the code reads and writes (collections, fields, search parameters, results, import).
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Typesense;

/// <summary>
/// Only seven types are mapped, while the Typesense client also has array, object and geopoint
/// types; a reply with any other type fails to deserialize, because the converter throws on an
/// unknown name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<FieldType>))]
public enum FieldType
{
    [JsonStringEnumMemberName("string")] String,
    [JsonStringEnumMemberName("int32")] Int32,
    [JsonStringEnumMemberName("int64")] Int64,
    [JsonStringEnumMemberName("float")] Float,
    [JsonStringEnumMemberName("bool")] Bool,
    [JsonStringEnumMemberName("string[]")] StringArray,
    [JsonStringEnumMemberName("auto")] Auto
}

public enum ImportType
{
    Create,
    Upsert,
    Update,
    Emplace
}

public class Field
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("type")] public FieldType Type { get; set; }
    [JsonPropertyName("facet")] public bool? Facet { get; set; }
    [JsonPropertyName("optional")] public bool? Optional { get; set; }
    [JsonPropertyName("index")] public bool? Index { get; set; }
    [JsonPropertyName("sort")] public bool? Sort { get; set; }
    [JsonPropertyName("store")] public bool? Store { get; set; }
    [JsonPropertyName("infix")] public bool? Infix { get; set; }

    public Field() { }

    // The sixth value is "sort", as TypesenseCoreService passes it by position; "store" is only named.
    public Field(string name, FieldType type, bool? facet = null, bool? optional = null, bool? index = null,
        bool? sort = null, bool? infix = null, bool? store = null)
    {
        Name = name;
        Type = type;
        Facet = facet;
        Optional = optional;
        Index = index;
        Sort = sort;
        Infix = infix;
        Store = store;
    }
}

public class Schema
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("fields")] public List<Field> Fields { get; set; } = new();

    public Schema() { }

    public Schema(string name, IEnumerable<Field> fields)
    {
        Name = name;
        Fields = new List<Field>(fields);
    }
}

public class CollectionResponse
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("num_documents")] public long NumberOfDocuments { get; set; }
    [JsonPropertyName("fields")] public List<Field> Fields { get; set; } = new();
}

/// <summary>
/// Only these twelve options exist; the client's SearchParameters also has sorting, faceting,
/// grouping, highlighting and field-selection options.
/// </summary>
public class SearchParameters
{
    public SearchParameters(string text, string queryBy)
    {
        Text = text;
        QueryBy = queryBy;
    }

    public string Text { get; set; }
    public string QueryBy { get; set; }
    public string? QueryByWeights { get; set; }
    public string? Infix { get; set; }
    public string? FilterBy { get; set; }
    public int? PerPage { get; set; }
    public int? Page { get; set; }
    public string? NumberOfTypos { get; set; }
    public bool? EnableTyposForNumericalTokens { get; set; }
    public bool? EnableTyposForAlphaNumericalTokens { get; set; }
    public int? MinLen1Typo { get; set; }
    public int? MinLen2Typo { get; set; }

    /// <summary>The query-string pairs of the search endpoint, in API names; unset values are left out.</summary>
    internal IEnumerable<KeyValuePair<string, string>> Pares()
    {
        yield return new("q", Text);
        yield return new("query_by", QueryBy);
        if (QueryByWeights != null) yield return new("query_by_weights", QueryByWeights);
        if (Infix != null) yield return new("infix", Infix);
        if (FilterBy != null) yield return new("filter_by", FilterBy);
        if (PerPage != null) yield return new("per_page", PerPage.Value.ToString());
        if (Page != null) yield return new("page", Page.Value.ToString());
        if (NumberOfTypos != null) yield return new("num_typos", NumberOfTypos);
        if (EnableTyposForNumericalTokens != null) yield return new("enable_typos_for_numerical_tokens", EnableTyposForNumericalTokens.Value ? "true" : "false");
        if (EnableTyposForAlphaNumericalTokens != null) yield return new("enable_typos_for_alpha_numerical_tokens", EnableTyposForAlphaNumericalTokens.Value ? "true" : "false");
        if (MinLen1Typo != null) yield return new("min_len_1typo", MinLen1Typo.Value.ToString());
        if (MinLen2Typo != null) yield return new("min_len_2typo", MinLen2Typo.Value.ToString());
    }
}

public class Hit<T>
{
    [JsonPropertyName("document")] public T Document { get; set; } = default!;
}

/// <summary>
/// Only found, page and hits are read, and a hit gives only its document; the client also returns
/// highlights, text-match scores and facet counts.
/// </summary>
public class SearchResult<T>
{
    [JsonPropertyName("found")] public int Found { get; set; }
    [JsonPropertyName("page")] public int Page { get; set; }
    [JsonPropertyName("hits")] public IReadOnlyList<Hit<T>>? Hits { get; set; }
}

public class ImportResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("document")] public string? Document { get; set; }
}
