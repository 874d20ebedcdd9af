using System.Text;
using RalbeTia.Sdk.Providers;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// La bitácora del flujo (ADR-0009): lo que el agente HACE por debajo de su respuesta —las llamadas a
/// herramientas, salvo a <c>tareas</c>— se pasa al siguiente turno como contexto etiquetado, separado
/// del mensaje del usuario. Así un "sigue" (o cualquier retomada) sabe qué dejó abierto.
/// </summary>
public static class BitacoraDeTurnos
{
    /// <summary>Qué parte de lo dicho a la herramienta va completa en la bitácora.</summary>
    private const int MaxArgumentos = 200;

    /// <summary>
    /// Cap on a plain tool result in the log; specialist results get the larger cap below.
    /// </summary>
    private const int MaxResultado = 300;

    /// <summary>
    /// Lo que CONTESTÓ el especialista va más largo: es lo que el usuario decide contra.
    /// </summary>
    private const int MaxResultadoEspecialista = 900;

    /// <summary>
    /// Arma la bitácora de los mensajes dados, en orden cronológico: una línea por llamada a
    /// herramienta, con sus argumentos y —si lo hay— su resultado. Vacío si no hubo llamadas que retomar.
    ///
    /// Recorte por VOLUMEN: si no entra entera, se quedan las llamadas más recientes.
    /// Nunca excede <paramref name="maxCaracteres"/>.
    /// </summary>
    public static string Resumir(IEnumerable<ModelMessage> mensajes, int maxCaracteres)
    {
        // 1) Juntar tool_use y tool_result por id (los resultados vienen en otro turno).
        var usos = new List<ModelContentBlock.ToolUse>();
        var resultados = new Dictionary<string, ModelContentBlock.ToolResultBlock>(StringComparer.Ordinal);
        foreach (var mensaje in mensajes)
        {
            foreach (var bloque in mensaje.Blocks)
            {
                switch (bloque)
                {
                    case ModelContentBlock.ToolUse uso when uso.Name != "tareas":
                        usos.Add(uso);                              // la llamada a tareas no entra acá
                        break;
                    case ModelContentBlock.ToolResultBlock res:
                        // A repeated result for the same id overwrites the earlier one, so the
                        // latest result is what gets logged.
                        resultados[res.ToolUseId] = res;            // el último manda
                        break;
                }
            }
        }

        if (usos.Count == 0)
        {
            return string.Empty;
        }

        // 2) Una línea por llamada, con su resultado si lo hay.
        var lineas = new List<string>();
        foreach (var uso in usos)
        {
            // An absent input is logged as empty parentheses instead of throwing from GetRawText.
            var input = uso.Input.ValueKind == System.Text.Json.JsonValueKind.Undefined ? "" : uso.Input.GetRawText();
            var linea = $"- {uso.Name}({Recortar(input, MaxArgumentos)})";
            if (resultados.TryGetValue(uso.Id, out var res))
            {
                // Only specialist calls get the 900-character cap, since their reply is what the
                // user decides on.
                var max = uso.Name == "llamar_specialist" ? MaxResultadoEspecialista : MaxResultado;
                linea += (res.IsError ? " → ERROR: " : " → ") + Recortar(res.Content, max);
            }
            lineas.Add(linea);
        }

        // 3) Armar desde el final (lo reciente), hasta agotar el presupuesto.
        var sb = new StringBuilder();
        // The walk runs newest-first and stops at the first line that doesn't fit, so an older
        // short line is never kept past a dropped newer one.
        for (var i = lineas.Count - 1; i >= 0; i--)
        {
            // The +1 counts the newline appended with each line; the trailing one is trimmed at
            // the end, so the result stays within maxCaracteres.
            if (sb.Length + lineas[i].Length + 1 > maxCaracteres)
            {
                break;
            }
            sb.Insert(0, lineas[i] + "\n");
        }
        return sb.ToString().TrimEnd();
    }

    private static string Recortar(string texto, int max)
    {
        // Newlines and tabs collapse to spaces so each call stays on one log line; null becomes
        // empty. For example, "a\n\nb" becomes "a b".
        var linea = string.Join(' ', (texto ?? string.Empty).Split(['\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        // The ellipsis is added after the cut, so a truncated piece is max + 1 characters long.
        return linea.Length <= max ? linea : linea[..max] + "…";
    }
}
