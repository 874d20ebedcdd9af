using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Texto legible del resultado de un diagnóstico, para que el agente se lo cuente al usuario.
/// </summary>
public static class DiagnosticoTexto
{
    /// <summary>El aviso que se lleva a la respuesta del agente: resultado legible, sin tablas internas.</summary>
    public static string Armar(DiagnosticoResultadoDTO r)
    {
        var texto = new System.Text.StringBuilder();
        texto.Append("## ").Append(r.Titulo).Append(" (").Append(r.Alias).Append(")\n");

        // Only "falla" counts toward the verdict; "aviso" does not block.
        var fallas = r.Hallazgos.Count(h => h.Nivel == "falla");
        texto.Append(fallas == 0
            ? "Veredicto: nada de esto corta la operación.\n"
            : $"Veredicto: {fallas} cosa(s) cortan la operación.\n");

        foreach (var h in r.Hallazgos)
        {
            // Any level other than falla or aviso shows as "Bien", including unknown values.
            var marca = h.Nivel switch { "falla" => "FALLA", "aviso" => "Revisar", _ => "Bien" };
            texto.Append("- ").Append(marca).Append(" · ").Append(h.Tema).Append(": ").Append(h.Texto);
            // The fix owner is left out for level "ok", but it is still shown for unknown levels.
            if (!string.IsNullOrWhiteSpace(h.Arreglo) && h.Nivel != "ok")
                texto.Append(" Quién lo arregla: ").Append(h.Arreglo);
            texto.Append('\n');
        }

        if (r.Detalle.Count > 0)
        {
            texto.Append("\nDatos:\n");
            foreach (var d in r.Detalle) texto.Append("- ").Append(d).Append('\n');
        }

        texto.Append("\nAl usuario: la causa con estos valores y quién la arregla. No digas que una herramienta \"no está disponible\".");
        return texto.ToString();
    }
}
