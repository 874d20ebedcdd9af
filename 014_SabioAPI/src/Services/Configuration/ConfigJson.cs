/*
 * Loads JSON configuration files, reads and edits them by colon-separated paths, fills in missing
 * members from a default instance of the configuration class, and writes the tree back as indented
 * JSON with `//` comment lines taken from property attributes. A typical round trip is
 * LeerSiParsea, then Completar, then GetByPath or SetByPath, then Reescribir. Reescribir builds a
 * root type map, walks the tree with the Write* methods, and passes the encoded bytes to
 * AtomicConfigWriter. Two static concurrent caches are shared across all calls: default templates
 * per type and property lookups per type and name.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using JsonException = Newtonsoft.Json.JsonException;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using Newtonsoft.Json.Linq;

namespace SabioAPI.Services.Configuration;

public static class ConfigJson
{
    /// <summary>
    /// UTF-8 without a byte order mark, used to encode the rewritten file.
    /// </summary>
    public static readonly Encoding Utf8SinBom = new UTF8Encoding(false);

    /// <summary>
    /// An array in the file replaces the template array whole rather than merging element by
    /// element, and a null in the file is ignored so the template default stays. For example, a
    /// template ["a","b"] with a file ["c"] gives ["c"], while a file "Puerto": null keeps the
    /// default port.
    /// </summary>
    private static readonly JsonMergeSettings Fusion = new()
    {
        MergeArrayHandling = MergeArrayHandling.Replace,
        MergeNullValueHandling = MergeNullValueHandling.Ignore
    };

    /// <summary>
    /// One default JObject per configuration type, built on first use; callers only ever receive
    /// deep clones of it.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, JObject> Fabrica = new();
    /// <summary>
    /// The key holds the upper-cased JSON name, so lookups that differ only in case share an entry;
    /// a null result is cached too, so an unknown name is searched only once.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type Type, string Name), PropertyInfo?> Propiedades = new();

    /// <summary>
    /// Two spaces per nesting level.
    /// </summary>
    private const string IndentUnit = "  ";

    /// <summary>
    /// Returns null for a missing file, an unreadable file or bad JSON, so callers cannot tell
    /// these cases apart; any other exception propagates.
    /// </summary>
    internal static JObject? LeerSiParsea(string filePath)
    {
        try
        {
            // If the file disappears between the existence check and the read, the resulting
            // FileNotFoundException is an IOException and also yields null.
            return File.Exists(filePath) ? ParseLenient(File.ReadAllText(filePath)) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Un JSON con un error de sintaxis no debe paralizar el servidor.
            // UnauthorizedAccessException cubre un archivo del que el proceso no es dueño.
            return null;
        }
    }

    /// <summary>
    /// Empty segments are dropped, so "a::b" equals "a:b" and an empty path returns the root.
    /// Object keys are matched case-sensitively, and a numeric segment indexes an array only within
    /// bounds; any miss returns null. For example, "Servidores:1:Puerto" on
    /// {"Servidores":[{},{"Puerto":80}]} yields 80.
    /// </summary>
    internal static JToken? GetByPath(JObject root, string path)
    {
        JToken? actual = root;
        foreach (var tramo in path.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            if (actual is JObject obj && obj.TryGetValue(tramo, out var hijo))
            {
                actual = hijo;
            }
            else if (actual is JArray arr
                && int.TryParse(tramo, out var indice) && indice >= 0 && indice < arr.Count)
            {
                actual = arr[indice];
            }
            else
            {
                return null;
            }
        }

        return actual;
    }

    /// <summary>
    /// The path needs at least one non-empty segment, because the last segment is read with
    /// tramos[^1].
    /// </summary>
    internal static void SetByPath(JObject root, string path, JToken value)
    {
        var tramos = path.Split(':', StringSplitOptions.RemoveEmptyEntries);
        JContainer actual = root;
        for (var i = 0; i < tramos.Length - 1; i++)
        {
            // Any step that is neither an object nor an array, such as a scalar, is replaced by a
            // new empty object, and what was there is lost.
            object clave = actual is JArray && int.TryParse(tramos[i], out var indice) ? indice : tramos[i];
            // A missing key reads as null, so an object is created even when the next segment is
            // numeric: setting "a:0" when "a" is absent produces {"a":{"0":value}}, not an array.
            if (actual[clave] is JContainer hijo)
            {
                actual = hijo;
            }
            else
            {
                var nuevo = new JObject();
                actual[clave] = nuevo;
                actual = nuevo;
            }
        }

        // A numeric last segment is an index only when the container is an array; under an object,
        // "0" is just a property name.
        object ultima = actual is JArray && int.TryParse(tramos[^1], out var ultimoIndice) ? ultimoIndice : tramos[^1];
        actual[ultima] = value;
    }
    /// <summary>
    /// The single entry uses dots, matching the child paths built in WriteObject. With a non-empty
    /// rootPath such as "Logging:Activo", the key is "Logging.Activo": the root is written without
    /// a type, and T applies only once the walk reaches that child path.
    /// </summary>
    private static Dictionary<string, Type> BuildRootTypeMap(string rootPath, Type type)
    {
        Dictionary<string, Type> map = new();
        var raizNormalizada = string.IsNullOrEmpty(rootPath) ? "" : rootPath.Replace(':', '.');
        map[raizNormalizada] = type;
        return map;
    }

    /// <summary>
    /// DateParseHandling.None keeps date-like strings as plain strings so they are written back
    /// unchanged. Input that deserializes to null, such as the literal null, becomes an empty
    /// object.
    /// </summary>
    private static JObject ParseLenient(string raw)
    {
        using var reader = new StringReader(raw);
        using var jsonReader = new JsonTextReader(reader);
        var serializer = new JsonSerializer { DateParseHandling = DateParseHandling.None };
        return serializer.Deserialize<JObject>(jsonReader) ?? new JObject();
    }

    // --- Estructura y comentarios desde la clase ---

    internal static JObject DeFabrica(Type tipo)
    {
        // Se devuelve una copia de la plantilla: quien la modifica (Completar) no
        // altera la fábrica.
        return (JObject)Fabrica.GetOrAdd(tipo, t =>
            JObject.Parse(JsonConvert.SerializeObject(Activator.CreateInstance(t),
                Formatting.None,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Include,
                    DefaultValueHandling = DefaultValueHandling.Include
                }))).DeepClone();
    }

    /// <summary>
    /// The template comes first and the file is merged over it, so file values win, keys unknown to
    /// the class are kept, and absent members take their defaults. For example, defaults
    /// {"Puerto":80,"Host":"x"} merged with a file {"Puerto":90,"Extra":1} give
    /// {"Puerto":90,"Host":"x","Extra":1}.
    /// </summary>
    internal static JObject Completar(JObject existente, Type tipo)
    {
        var resultado = DeFabrica(tipo);
        resultado.Merge(existente, Fusion);
        // The merge cannot supply defaults inside dictionary entries, because the template does
        // not know the file's keys, so those entries are completed separately.
        CompletarDiccionarios(resultado, tipo);
        return resultado;
    }

    /// <summary>
    /// Properties that do not match a class member, or whose value is not an object, are skipped.
    /// Each object entry of a dictionary whose value type is a configuration class is fully
    /// completed against that type; nested sections are recursed into.
    /// </summary>
    private static void CompletarDiccionarios(JObject obj, Type tipo)
    {
        foreach (var prop in obj.Properties().ToList())
        {
            var prop0 = FindPropertyByJsonName(tipo, prop.Name);
            if (prop0 is null || prop.Value is not JObject sub)
            {
                continue;
            }

            if (IsDictionary(prop0.PropertyType, out var valueType))
            {
                if (valueType is not null && EsClaseDeConfiguracion(valueType))
                {
                    foreach (var child in sub.Properties().ToList())
                    {
                        if (child.Value is JObject hijo)
                        {
                            child.Value = Completar(hijo, valueType);
                        }
                    }
                }
            }
            else if (EsClaseDeConfiguracion(prop0.PropertyType))
            {
                // Una sección anidada se recorre para completar los diccionarios que contenga.
                CompletarDiccionarios(sub, prop0.PropertyType);
            }
        }
    }

    /// <summary>
    /// Requires a public parameterless constructor, since GetConstructor(Type.EmptyTypes) finds
    /// only public ones. Strings and collections are excluded.
    /// </summary>
    private static bool EsClaseDeConfiguracion(Type tipo)
    {
        return tipo.IsClass
            && tipo != typeof(string)
            && !typeof(IEnumerable).IsAssignableFrom(tipo)
            && tipo.GetConstructor(Type.EmptyTypes) is not null;
    }

    // ------------------------------------------------- SERIALIZACIÓN CON COMENTARIOS

    internal static string JoinRuta(string ruta, string nombre)
    {
        // Builds the colon form used by GetByPath and SetByPath; an empty route yields the bare
        // name.
        return string.IsNullOrEmpty(ruta) ? nombre : ruta + ":" + nombre;
    }

    private static string SerializeWithComments(JObject root, Dictionary<string, Type> rootTypeMap)
    {
        var sb = new StringBuilder();
        using var w = new StringWriter(sb);
        // The root gets a type only when the map has the "" key, that is, when rootPath was empty.
        Type? rootType = rootTypeMap.TryGetValue("", out var t) ? t : null;
        WriteObject(w, root, rootType, rootTypeMap, "", 0);
        return sb.ToString();
    }

    /// <summary>
    /// Writes "{}" for an empty object. Otherwise it writes one property per line, with an optional
    /// comment line above it and commas after every property except the last.
    /// </summary>
    private static void WriteObject(TextWriter w, JObject obj, Type? type, Dictionary<string, Type> rootTypeMap, string currentPath, int indent)
    {
        w.Write("{");
        var props = obj.Properties().ToList();
        if (props.Count == 0)
        {
            w.Write("}");
            return;
        }

        w.WriteLine();

        for (var i = 0; i < props.Count; i++)
        {
            var prop = props[i];
            var childPath = string.IsNullOrEmpty(currentPath) ? prop.Name : currentPath + "." + prop.Name;
            Type? expectedType = rootTypeMap.TryGetValue(childPath, out var et) ? et : null;

            var (description, propType) = ResolveDescription(type, prop.Name);

            // El tipo esperado por la clase del propertyName del JSON actual es prioritario
            if (expectedType is not null)
            {
                // A type registered in the root map for this exact dotted path overrides the type
                // found by reflection on the parent.
                propType = expectedType;
            }

            // Autoescribe comentarios segun Description default
            if (!string.IsNullOrWhiteSpace(description))
            {
                WriteIndent(w, indent + 1);
                w.Write("// ");
                w.WriteLine(description);
            }

            WriteIndent(w, indent + 1);
            // JsonConvert.ToString quotes and escapes the name.
            w.Write(JsonConvert.ToString(prop.Name));
            w.Write(": ");

            WriteValue(w, prop.Value, propType, rootTypeMap, childPath, indent + 1);

            if (i < props.Count - 1)
            {
                w.Write(",");
            }

            w.WriteLine();
        }

        WriteIndent(w, indent);
        w.Write("}");
    }

    /// <summary>
    /// Objects typed as dictionaries go to WriteDictionary, other objects go to WriteObject, arrays
    /// get an item type only when the expected type is a list or array, and scalars are written as
    /// compact JSON.
    /// </summary>
    private static void WriteValue(TextWriter w, JToken value, Type? expectedType, Dictionary<string, Type> rootTypeMap, string currentPath, int indent)
    {
        if (value is JObject jo)
        {
            if (expectedType is not null && IsDictionary(expectedType, out Type? valueType))
            {
                WriteDictionary(w, jo, valueType!, rootTypeMap, currentPath, indent);
            }
            else
            {
                WriteObject(w, jo, expectedType, rootTypeMap, currentPath, indent);
            }
        }
        else if (value is JArray ja)
        {
            Type? itemType = null;
            if (expectedType is not null)
            {
                if (IsEnumerable(expectedType, out Type? listItemType))
                {
                    itemType = listItemType;
                }
            }

            WriteArray(w, ja, itemType, rootTypeMap, currentPath, indent);
        }
        else
        {
            w.Write(value.ToString(Formatting.None));
        }
    }

    /// <summary>
    /// Dictionary keys are data rather than class members, so no description is looked up for them.
    /// Each value is still written with the value type, so nested objects keep the comments from
    /// the value class.
    /// </summary>
    private static void WriteDictionary(TextWriter w, JObject jo, Type valueType, Dictionary<string, Type> rootTypeMap, string currentPath, int indent)
    {
        w.Write("{");
        var props = jo.Properties().ToList();
        if (props.Count == 0)
        {
            w.Write("}");
            return;
        }

        w.WriteLine();

        for (var i = 0; i < props.Count; i++)
        {
            var prop = props[i];
            WriteIndent(w, indent + 1);
            w.Write(JsonConvert.ToString(prop.Name));
            w.Write(": ");

            // Dictionary of objects: no generamos comentarios por cada key dinamico de los valores, 
            // o comentarios comunes repitiendo. 
            WriteValue(w, prop.Value, valueType, rootTypeMap, currentPath + "." + prop.Name, indent + 1);

            if (i < props.Count - 1)
            {
                w.Write(",");
            }

            w.WriteLine();
        }

        WriteIndent(w, indent);
        w.Write("}");
    }

    /// <summary>
    /// For example, [1,"a",true] is written on one line as [1, "a", true]. An array containing any
    /// object or array gets one element per line.
    /// </summary>
    private static void WriteArray(TextWriter w, JArray arr, Type? itemType, Dictionary<string, Type> rootTypeMap, string currentPath, int indent)
    {
        if (arr.Count == 0)
        {
            w.Write("[]");
            return;
        }

        // Arrays de valores primitivos o strings en una sola línea para mayor legibilidad
        var isPrimitiveList = arr.All(x => x.Type != JTokenType.Object && x.Type != JTokenType.Array);

        if (isPrimitiveList)
        {
            w.Write("[");
            for (var i = 0; i < arr.Count; i++)
            {
                w.Write(arr[i].ToString(Formatting.None));
                if (i < arr.Count - 1)
                {
                    w.Write(", ");
                }
            }

            w.Write("]");
        }
        else
        {
            w.Write("[");
            w.WriteLine();

            for (var i = 0; i < arr.Count; i++)
            {
                WriteIndent(w, indent + 1);

                // Objects inside arrays are always written on one line without comments, even when
                // the item type is known; nested arrays go back through WriteValue.
                if (arr[i] is JObject jo)
                {
                    WriteObjectInline(w, jo, itemType, indent + 1);
                }
                else
                {
                    WriteValue(w, arr[i], itemType, rootTypeMap, currentPath, indent + 1);
                }

                if (i < arr.Count - 1)
                {
                    w.Write(",");
                }

                w.WriteLine();
            }

            WriteIndent(w, indent);
            w.Write("]");
        }
    }

    /// <summary>
    /// For example, {"Nivel":"Info"} is written as { "Nivel": "Info" }; nested values are written
    /// compactly, with no indentation.
    /// </summary>
    private static void WriteObjectInline(TextWriter w, JObject obj, Type? type, int indent)
    {
        var props = obj.Properties().ToList();
        if (props.Count == 0)
        {
            w.Write("{}");
            return;
        }

        w.Write("{ ");
        for (var i = 0; i < props.Count; i++)
        {
            var prop = props[i];
            w.Write(JsonConvert.ToString(prop.Name));
            w.Write(": ");
            w.Write(prop.Value.ToString(Formatting.None));
            if (i < props.Count - 1)
            {
                w.Write(", ");
            }
        }

        w.Write(" }");
    }

    private static void WriteIndent(TextWriter w, int level)
    {
        for (var i = 0; i < level; i++)
        {
            w.Write(IndentUnit);
        }
    }

    // Resuelve la Description y el tipo interno de la propiedad en el tipo padre
    private static (string? description, Type? propType) ResolveDescription(Type? parentType, string jsonPropertyName)
    {
        if (parentType is null)
        {
            return (null, null);
        }

        var p = FindPropertyByJsonName(parentType, jsonPropertyName);
        if (p is null)
        {
            return (null, null);
        }

        // The Description attribute wins; when it is blank, the Display attribute's Description is
        // used, then its Name.
        var desc = p.GetCustomAttribute<DescriptionAttribute>()?.Description;
        if (string.IsNullOrWhiteSpace(desc))
        {
            var display = p.GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>();
            desc = display?.Description ?? display?.Name;
        }

        return (desc, p.PropertyType);
    }

    private static PropertyInfo? FindPropertyByJsonName(Type type, string jsonName)
    {
        // Compares the effective JSON name without regard to case and returns the first public
        // instance property that matches, in reflection order.
        return Propiedades.GetOrAdd((type, jsonName.ToUpperInvariant()), k =>
        {
            foreach (var p in k.Type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (string.Equals(NombreJson(p), jsonName, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }

            return null;
        });
    }

    internal static string NombreJson(PropertyInfo propiedad)
    {
        // The System.Text.Json name attribute takes priority over Newtonsoft's JsonProperty, which
        // takes priority over the CLR name.
        return propiedad.GetCustomAttribute<System.Text.Json.Serialization.JsonPropertyNameAttribute>()?.Name
            ?? propiedad.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName
            ?? propiedad.Name;
    }

    /// <summary>
    /// A dictionary consumes a segment as a key and moves to its value type, and a list with a
    /// numeric segment moves to its item type; any other segment must name a property. If the path
    /// ends on a key or index, Property is the last property passed and Type is the element type.
    /// An empty path returns (null, raiz).
    /// </summary>
    public static (PropertyInfo? Property, Type? Type) Resolver(Type raiz, IReadOnlyList<string> tramos)
    {
        Type? actual = raiz;
        PropertyInfo? prop = null;

        foreach (var tramo in tramos)
        {
            if (actual is null)
            {
                return (null, null);
            }

            if (IsDictionary(actual, out Type? dictValueType))
            {
                actual = dictValueType;
            }
            else if (IsEnumerable(actual, out Type? listItemType) && int.TryParse(tramo, out _))
            {
                // List index (e.g., LoggingActivo:0:Agregadores:0:Nivel)
                actual = listItemType;
            }
            else
            {
                prop = FindPropertyByJsonName(actual, tramo);
                if (prop is null)
                {
                    return (null, null);
                }

                actual = prop.PropertyType;
            }
        }

        return (prop, actual);
    }

    // El tipo T es la clase raíz de la que se toman las descripciones de los comentarios.
    public static void Reescribir<T>(string filePath, JObject raiz, string rootPath = "")
    {
        // The permission step runs on the path after the rewrite, so the file exists by then.
        AtomicConfigWriter.Reescribir(filePath, Utf8SinBom.GetBytes(SerializeWithComments(raiz, BuildRootTypeMap(rootPath, typeof(T)))));
        AtomicConfigWriter.DejarConPermisosDelDueno(filePath);
    }

    /// <summary>
    /// Arrays count as lists; the three recognized dictionary shapes do not.
    /// </summary>
    internal static bool EsLista(Type tipo)
    {
        return !IsDictionary(tipo, out _) && IsEnumerable(tipo, out _);
    }

    /// <summary>
    /// Only these three generic definitions are recognized. SortedDictionary, ConcurrentDictionary
    /// or a non-generic subclass of Dictionary are treated as ordinary classes.
    /// </summary>
    private static bool IsDictionary(Type type, out Type? valueType)
    {
        valueType = null;
        if (!type.IsGenericType)
        {
            return false;
        }

        var genDef = type.GetGenericTypeDefinition();
        if (genDef == typeof(Dictionary<,>) || genDef == typeof(IDictionary<,>) || genDef == typeof(IReadOnlyDictionary<,>))
        {
            valueType = type.GetGenericArguments()[1];
            return true;
        }

        return false;
    }

    /// <summary>
    /// Strings are excluded even though they are enumerable. Arrays report their element type, and
    /// a generic type with one type argument that implements IEnumerable reports that argument.
    /// Dictionary, which has two type arguments, never matches.
    /// </summary>
    private static bool IsEnumerable(Type type, out Type? itemType)
    {
        itemType = null;
        if (type == typeof(string))
        {
            return false;
        }

        if (type.IsArray)
        {
            itemType = type.GetElementType();
            return true;
        }

        if (type.IsGenericType)
        {
            var args = type.GetGenericArguments();
            if (args.Length == 1 && typeof(IEnumerable).IsAssignableFrom(type))
            {
                itemType = args[0];
                return true;
            }
        }

        return false;
    }
}
