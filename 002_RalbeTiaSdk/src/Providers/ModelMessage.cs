namespace RalbeTia.Sdk.Providers;

/// <summary>
/// Un turno de conversación ya normalizado, listo para viajar hacia cualquier proveedor.
/// </summary>
public sealed record ModelMessage(ModelRole Role, IReadOnlyList<ModelContentBlock> Blocks)
{
    /// <summary>
    /// Prefijo de los turnos *internos* del sistema (los avisos que emite el sistema de
    /// agentes, p. ej. "Se terminó el tiempo"). Es un mensaje de rol
    /// <see cref="ModelRole.User"/> —los modelos no distinguen "aviso interno" de "pregunta"—,
    /// así que se marca con esta cabecera para que pueda reconocerse en el texto del mensaje.
    /// Ver <see cref="AvisoInterno"/>.</summary>
    public const string PrefijoAvisoInterno = "[Nota interna del sistema: no la escribió el usuario. Seguila sin mencionarla, sin disculparte y sin contestarla como un reclamo; tu respuesta sigue siendo para la pregunta del usuario.]\n";
    /// <summary>Mensaje de usuario de un solo bloque de texto; el caso mas frecuente.</summary>
    public static ModelMessage UserText(string text) =>
        new(ModelRole.User, [new ModelContentBlock.Text(text)]);

    /// <summary>
    /// Mensaje de usuario marcado como aviso interno del sistema (ver
    /// <see cref="PrefijoAvisoInterno"/>). Úsalo para los avisos de plazo: lo lee el modelo,
    /// pero no se confunde con lo que el usuario <em>pregunta</em>.</summary>
    public static ModelMessage AvisoInterno(string text) =>
        UserText(PrefijoAvisoInterno + text);

    /// <summary>Mensaje de asistente de un solo bloque de texto (p. ej. un turno sintético
    /// al hilo para colar la instrucción antes de un <see cref="ModelOneShot.CompleteAsync"/> ad hoc).</summary>
    public static ModelMessage AssistantText(string text) =>
        new(ModelRole.Assistant, [new ModelContentBlock.Text(text)]);

    /// <summary>
    /// Texto plano del mensaje: concatena los bloques de texto e IGNORA el resto. Es lo que un
    /// lector humano leería del turno (bitácoras, diagnósticos). No es lo que el modelo
    /// ve: para eso va el mensaje entero al proveedor (sus <see cref="ModelContentBlock.Thinking"/> y
    /// <see cref="ModelContentBlock.ItemDelProveedor"/> viajan a la API); asimilar esta función
    /// al “lo que el modelo ve” te lleva a descartar exactamente los turnos de razonamiento.</summary>
    public string PlainText() => string.Concat(Blocks.OfType<ModelContentBlock.Text>().Select(b => b.Value));
}
