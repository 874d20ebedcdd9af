using System.Text.Json;

namespace RalbeTia.Sdk.Providers;

/// <summary>
/// Un bloque de contenido dentro de un <see cref="ModelMessage"/>. Es el equivalente
/// neutral a los bloques que conocen todos los proveedores: texto, herramienta, resultado
/// de herramienta y archivo. No tiene un wire format asociado: el *Codec* de cada
/// proveedor decide cómo se ve cada bloque en el JSON real de ese proveedor.
/// </summary>
public abstract record ModelContentBlock
{
    /// <summary>Texto plano (turno del usuario, o una respuesta parcial del modelo).</summary>
    public sealed record Text(string Value) : ModelContentBlock;

    /// <summary>
    /// El modelo pidió ejecutar una herramienta.</summary>
    /// <param name="Id">Identificador único del pedido dentro del mensaje; lo devolverá el
    /// <see cref="ToolResultBlock.ToolUseId"/> correspondiente.</param>
    /// <param name="Input">Los argumentos, como documento JSON crudo: validarlo contra la cáscara de la
    /// herramienta y operarlo pasan del lado de <c>Brimetro.Aries</c>.</param>
    public sealed record ToolUse(string Id, string Name, JsonElement Input, string? Grupo = null, bool ArgumentosInvalidos = false) : ModelContentBlock;

    /// <summary>
    /// El razonamiento interno del modelo (extended thinking). El modelo lo emite entre sus
    /// pedidos de herramientas; su <paramref name="Signature"/> debe volver <em>inalterado</em>
    /// junto al mensaje del asistente.</summary>
    public sealed record Thinking(string Value, string? Signature) : ModelContentBlock;
    /// <summary>Un ítem que el proveedor emite en la representación RAW de su Responses API
    /// pero NO tiene expresión canónica aquí (p.ej. los <c>*_call</c> de herramientas
    /// hospedadas por OpenAI). Viaja tal cual, como el JSON del ítem, y se lo serializa de
    /// vuelta al mismo proveedor (su campo cifrado `encrypted_content` queda cubierto por el
    /// mismo principio que la firma de pensamiento). <paramref name="Proveedor"/> separa
    /// las formas crudas de cada proveedor para no mezclar ítems que no se entenderían al
    /// reproducirse.</summary>
    public sealed record ItemDelProveedor(string Proveedor, string Json) : ModelContentBlock;


    /// <summary>
    /// El resultado devuelto por una herramienta al modelo. Siempre va en un mensaje del rol
    /// <see cref="ModelRole.User"/>.
    /// </summary>
    /// <param name="Referencias">Identificadores (p. ej. <c>claim-123</c>) que el resultado
    /// confirma.</param>
    public sealed record ToolResultBlock(string ToolUseId, string Content, bool IsError, IReadOnlyList<string>? Referencias = null) : ModelContentBlock;

    /// <summary>Un archivo o imagen adjunto a un mensaje.</summary>
    public sealed record Archivo(string MediaType, string Base64) : ModelContentBlock;
}
