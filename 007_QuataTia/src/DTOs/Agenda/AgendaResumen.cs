namespace QuataTia.DTOs.Agenda;


public sealed record AgendaChoque(AgendaOcurrencia A, AgendaOcurrencia B);


public sealed record AgendaEsperando(AgendaItemDTO Item, IReadOnlyList<string> Faltan);


public sealed record AgendaResumenDTO(
    IReadOnlyList<AgendaOcurrencia> Eventos,
    IReadOnlyList<AgendaChoque> Choques,
    IReadOnlyList<AgendaItemDTO> Vencidos,
    IReadOnlyList<AgendaEsperando> Esperando,
    AgendaOcurrencia? Proximo
);


public static class AgendaResumen
{
    /// <summary>
    /// Mío = lo que tengo que hacer yo: me lo asignaron a mí o me lo encomendaron, lo haya
    /// creado yo o no (la vista por persona ya trae a ayudas y delegadas).
    /// </summary>
    public static bool EsMio(AgendaItemDTO i, int yo) =>
        i.Origen != AgendaOrigen.Recordatorio || i.Para == yo;

    /// <summary>
    /// Lo que le encargué a alguien: es mío pero adelegado.
    /// Sólo vale como AGENDA PERSONAL: una carga recurrente de un sistema tiene su propio CreadoPor
    /// (el padre), que no soy yo — esas son "mías" igual, y mi hilo delegado es la columna Lo mío.
    /// </summary>
    public static bool LoMandeAOtros(AgendaItemDTO i, int yo) =>
        i.Origen == AgendaOrigen.Recordatorio && i.CreadoPor == yo &&
        (i.Para != yo || i.Equipo.Any(d => d.Usuario != yo));

    /// <param name="items">Items ya ACOTADOS a [desde, hasta] — la pasada de recurrencias depende de la ventana.</param>
    /// <param name="ahora">Instante actual, para lo vencido y lo próximo. Viaja en el llamado: nada lee reloj propio.</param>
    public static AgendaResumenDTO Calcular(
        IEnumerable<AgendaItemDTO> items, int yo, DateTime desde, DateTime hasta, DateTime ahora)
    {
        // Materialized once because items is enumerated three times below.
        var itemsList = items.ToList();

        var eventos = itemsList
            .Where(i => EsMio(i, yo))
            .SelectMany(i => AgendaReglas.Ocurrencias(i, desde, hasta).Select(c =>
                new AgendaOcurrencia(i, c, c.AddMinutes(Math.Max(i.Duracion, 1)))))
            .OrderBy(o => o.Desde).ThenBy(o => o.Item.Titulo, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Los hechos no cuentan.
        var vivos = eventos.Where(o => !o.Item.Hecho).ToList();
        var choques = new List<AgendaChoque>();
        for (var i = 0; i < vivos.Count; i++)
        {
            // Needs vivos sorted by Desde: once an occurrence starts at or after vivos[i] ends, no
            // later one can overlap it, so the inner loop stops. Touching ends do not clash.
            for (var j = i + 1; j < vivos.Count && vivos[j].Desde < vivos[i].Hasta; j++)
            {
                choques.Add(new AgendaChoque(vivos[i], vivos[j]));
            }
        }

        // Works on items, not occurrences, so a recurring item shows at most once.
        var vencidos = itemsList
            .Where(i => EsMio(i, yo) && AgendaReglas.Vencido(i, ahora))
            .OrderBy(i => i.FechaHora)
            .ToList();

        var esperando = new List<AgendaEsperando>();
        // Only past-due items count as waiting; future ones are not yet late.
        foreach (var i in itemsList.Where(i => LoMandeAOtros(i, yo) && i.FechaHora < ahora))
        {
            // With a team, only members other than me who are not done are pending. Without one,
            // the assignee is pending until the item is done.
            var faltan = i.Equipo.Count > 0
                ? i.Equipo.Where(d => d.Usuario != yo && !d.Hecho).Select(d => d.Nombre).ToList()
                : i.Hecho ? [] : [i.ParaNombre ?? "otra persona"];
            if (faltan.Count > 0)
            {
                esperando.Add(new AgendaEsperando(i, faltan));
            }
        }

        // Earliest unfinished occurrence starting at or after ahora; null when none is left in the
        // window.
        var proximo = vivos.FirstOrDefault(o => o.Desde >= ahora);

        return new AgendaResumenDTO(eventos, choques, vencidos, esperando.OrderBy(e => e.Item.FechaHora).ToList(), proximo);
    }
}
