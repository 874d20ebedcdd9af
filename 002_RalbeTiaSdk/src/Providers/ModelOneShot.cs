namespace RalbeTia.Sdk.Providers;

/// <summary>
/// Resultado de una composición ad hoc <see cref="ModelOneShot.CompleteAsync"/>.
/// <paramref name="Text"/> es el texto del mensaje ensamblado del stream (vacío si el intento se agotó en
/// el razonamiento). <paramref name="StopReason"/> permite a quien llama distinguir esos
/// casos, p. ej. para no cachear una respuesta truncada por la cuota de salida.</summary>
public sealed record ModelOneShotResult(string Text, ModelUsage Usage, ModelStopReason StopReason);

/// <summary>
/// Composición ad hoc sobre el streaming canónico: consume TODO el stream y devuelve el
/// texto del único mensaje completo que entrega <see cref="ModelStreamEvent.MessageCompleted"/>,
/// junto con su consumo y su motivo de cierre.
///
/// Existe para los llamadores de UN SOLO intento que no tienen nada que decidir a medio
/// camino. NO sustituye al streaming: quien necesite reaccionar a los eventos del turno
/// usa el stream directamente.
/// </summary>
public static class ModelOneShot
{
    public static async Task<ModelOneShotResult> CompleteAsync(
        this IModelClient client, ModelRequest request, CancellationToken cancellationToken)
    {
        ModelStreamEvent.MessageCompleted? completado = null;
        // The whole stream is drained even after a completed message arrives; if several arrive,
        // the last one wins.
        await foreach (ModelStreamEvent ev in client.StreamAsync(request, cancellationToken).ConfigureAwait(false))
        {
            if (ev is ModelStreamEvent.MessageCompleted c)
            {
                completado = c;
            }
        }

        // A stream that ends without MessageCompleted has no usage or stop reason to report, so it
        // becomes an error instead of an empty result.
        if (completado is null)
        {
            throw new ModelProviderException("El proveedor cerró el stream sin entregar un mensaje completo.");
        }

        // PlainText keeps only Text blocks, so a reply that spent its output on reasoning or tool
        // calls yields an empty string; StopReason is what tells those cases apart.
        return new ModelOneShotResult(completado.Message.PlainText(), completado.Usage, completado.StopReason);
    }
}
