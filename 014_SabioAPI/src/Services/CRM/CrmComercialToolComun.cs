using System.Globalization;
using System.Text;
using RalbeTia.Sdk.Multimodal;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Lo que comparten las herramientas del comercial y del Planner: llevar lo que escribió el
/// usuario a una de las opciones (por número o por nombre) y encontrar la cuenta del cliente.
/// </summary>
public static class CrmComercialToolComun
{
    /// <summary>Minúsculas, sin tildes y con un solo espacio entre palabras; null es "".</summary>
    public static string Normalizar(string? texto)
    {
        var descompuesto = (texto ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (char c in descompuesto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return string.Join(' ', sb.ToString().Normalize(NormalizationForm.FormC)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Las opciones para mostrarle al usuario: «Nombre (número)», separadas por coma.</summary>
    public static string Opciones(IEnumerable<(int Numero, string Nombre)> opciones)
        => string.Join(", ", opciones.Select(o => $"{o.Nombre} ({o.Numero})"));

    /// <summary>
    /// La opción que nombra <paramref name="texto"/>: vacío no elige nada (sin error); un número
    /// (con o sin #) que esté entre las opciones; el nombre igual; o el único que lo contiene.
    /// Si no hay ninguna o hay varias, el error dice cuáles hay.
    /// </summary>
    public static (int? Numero, string? Error) Resolver(string campo, string? texto, IEnumerable<(int Numero, string Nombre)> opciones)
    {
        var lista = opciones.ToList();
        if (string.IsNullOrWhiteSpace(texto))
            return (null, null);
        var pedido = texto.Trim();
        if (int.TryParse(pedido.TrimStart('#'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int numero)
            && lista.Any(o => o.Numero == numero))
            return (numero, null);

        var buscado = Normalizar(pedido);
        var iguales = lista.Where(o => Normalizar(o.Nombre) == buscado).ToList();
        if (iguales.Count == 1)
            return (iguales[0].Numero, null);
        var parecidos = iguales.Count > 1 ? iguales : lista.Where(o => Normalizar(o.Nombre).Contains(buscado)).ToList();
        if (parecidos.Count == 1)
            return (parecidos[0].Numero, null);
        if (parecidos.Count > 1)
            return (null, $"«{pedido}» puede ser más de un {campo}: {Opciones(parecidos)}. Preguntale cuál.");
        return (null, $"No hay {campo} «{pedido}». Opciones: {Opciones(lista)}.");
    }

    /// <summary>
    /// La cuenta del cliente que nombra <paramref name="cliente"/> (número, nombre o CUIT), buscada
    /// como en el buscador del comercial. Si no aparece o hay varias, el error lo dice.
    /// </summary>
    public static async Task<(int Cuenta, string Nombre, string? Error)> CuentaAsync(
        ICrmComercialService comercial, string alias, string cliente, CancellationToken ct = default)
    {
        var resuelta = await CuentaConCandidatasAsync(comercial, alias, cliente, ct);
        return (resuelta.Cuenta, resuelta.Nombre, resuelta.Error);
    }

    /// <summary>La cuenta elegida, o el error con las cuentas entre las que no se pudo elegir.</summary>
    public sealed record CuentaResuelta(int Cuenta, string Nombre, string? Error, List<CuentaAgendaItemDTO> Candidatas);

    /// <summary>
    /// Como <see cref="CuentaAsync"/>, pero cuando hay varias devuelve también cuáles son, para que quien llama
    /// pueda elegir entre ellas por otro dato.
    /// </summary>
    public static async Task<CuentaResuelta> CuentaConCandidatasAsync(
        ICrmComercialService comercial, string alias, string cliente, CancellationToken ct = default)
    {
        var pedido = (cliente ?? string.Empty).Trim();
        if (pedido.Length == 0)
            return new(0, string.Empty, "Falta el cliente. Preguntale de qué cliente es.", []);

        var cuentas = await comercial.BuscarCuentasAsync(alias, pedido, ct);
        if (int.TryParse(pedido.TrimStart('#'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int numero)
            && cuentas.FirstOrDefault(c => c.Numint == numero) is { } porNumero)
            return new(porNumero.Numint, porNumero.Nombre, null, [porNumero]);
        if (cuentas.Count == 0)
            return new(0, string.Empty, $"No encontré ningún cliente «{pedido}».", []);

        var buscado = Normalizar(pedido);
        var iguales = cuentas.Where(c => Normalizar(c.Nombre) == buscado).ToList();
        var elegidas = iguales.Count > 0 ? iguales : cuentas;
        if (elegidas.Count == 1)
            return new(elegidas[0].Numint, elegidas[0].Nombre, null, elegidas);
        return new(0, string.Empty, $"Hay varios clientes «{pedido}»: "
            + string.Join(", ", elegidas.Take(8).Select(c => $"{c.Nombre} ({c.Numint})")) + ". Preguntale cuál.", elegidas);
    }

    /// <summary>
    /// El detalle de una oportunidad, con los rótulos de su tipo para el problema y la solución; lo que cargaron
    /// los usuarios va envuelto como dato no confiable.
    /// </summary>
    public static string Detalle(CrmOportunidadDTO op, CrmComercialTipoDTO? rotulos)
    {
        var f = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append("## Oportunidad ").Append(op.Numero).Append(" «").Append(op.Titulo).Append("»\n");
        sb.Append("- Cliente: ").Append(op.CuentaNombre).Append(" (cuenta ").Append(op.Cuenta).Append(")\n");
        sb.Append("- Tipo: ").Append(op.TipoNombre).Append(" · etapa: ").Append(op.EstadoNombre)
            .Append(" · motivo: ").Append(op.MotivoNombre).Append('\n');
        sb.Append("- Responsable: ").Append(string.IsNullOrEmpty(op.ResponsableNombre) ? "sin responsable" : op.ResponsableNombre).Append('\n');
        if (op.FechaAlta is { } alta) sb.Append("- Alta: ").Append(alta.ToString("dd/MM/yyyy HH:mm", f)).Append('\n');
        if (op.Realizada is { } realizada)
            sb.Append("- ").Append(rotulos?.RotuloResultado ?? "Realizada").Append(": ").Append(realizada.ToString("dd/MM/yyyy HH:mm", f)).Append('\n');
        else if (op.Vencimiento is { } vence)
            sb.Append(op.Vencida ? "- VENCIDA el " : "- Vence: ").Append(vence.ToString("dd/MM/yyyy HH:mm", f)).Append('\n');
        if (op.Pago) sb.Append("- Pago: sí\n");
        sb.Append("\n### ").Append(rotulos?.RotuloProblema ?? "Problema").Append('\n')
            .Append(DatosNoConfiables.Envolver($"oportunidad {op.Numero}, problema", op.Problema ?? string.Empty)).Append('\n');
        if (!string.IsNullOrWhiteSpace(op.Solucion))
            sb.Append("\n### ").Append(rotulos?.RotuloSolucion ?? "Solución").Append('\n')
                .Append(DatosNoConfiables.Envolver($"oportunidad {op.Numero}, solución", op.Solucion)).Append('\n');
        return sb.ToString();
    }

    /// <summary>Lo que el equipo le cargó a la tarea en el Planner: prioridad, etiquetas, pasos, adjuntos y comentarios.</summary>
    public static string Planner(int numero, CrmPlannerExtraDTO? extra, CrmPlannerConfigDTO config)
    {
        if (extra is null) return "\n## Planner\n(no tiene nada cargado)\n";
        var sb = new StringBuilder("\n## Planner\n");
        sb.Append("- Prioridad: ").Append(CrmPlanner.NombrePrioridad(extra.Prioridad)).Append('\n');
        if (extra.Etiquetas.Count > 0)
            sb.Append("- Etiquetas: ").Append(string.Join(", ", extra.Etiquetas.Select(id =>
                config.Etiquetas.FirstOrDefault(e => e.Id == id)?.Nombre ?? id))).Append('\n');
        if (extra.Checklist.Count > 0)
            sb.Append("- Checklist (").Append(extra.Checklist.Count(p => p.Hecho)).Append(" de ").Append(extra.Checklist.Count).Append("):\n")
                .Append(DatosNoConfiables.Envolver($"tarea {numero}, pasos",
                    string.Join("\n", extra.Checklist.Select(p => (p.Hecho ? "[x] " : "[ ] ") + p.Texto)))).Append('\n');
        if (extra.Adjuntos.Count > 0)
            sb.Append("- Adjuntos: ").Append(string.Join(", ", extra.Adjuntos.Select(a => a.Nombre))).Append('\n');
        if (extra.Comentarios.Count > 0)
            sb.Append("- Comentarios:\n").Append(DatosNoConfiables.Envolver($"tarea {numero}, comentarios",
                string.Join("\n", extra.Comentarios.OrderBy(c => c.Fecha)
                    .Select(c => $"{c.Fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)} {c.Autor}: {c.Texto}")))).Append('\n');
        return sb.ToString();
    }
}
