using QuataTia.Piezas;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Conecta o desconecta UNA pieza del catálogo en la base de una demo: conectar aplica la
/// respuesta de su pregunta y pone a la vista sus pantallas; desconectar oculta las pantallas que
/// sólo ella trae. Lo que la pieza dejó en la base no se desarma: la pieza queda OCULTA.
/// </summary>
public sealed class PlaygroundPiezas(PlaygroundRelevamientoBase relevamiento, PlaygroundAjustes ajustes)
{
    public sealed class Resultado
    {
        public string? Estado { get; set; }
        public int Hechos { get; set; }
        public List<string> Fallas { get; } = [];
        public List<string> Pendientes { get; } = [];
        public List<string> Aplicadas { get; } = [];
    }

    /// <summary>Si la pieza tiene una conexión escrita: su pregunta es de las que el relevamiento aplica solo.</summary>
    public static bool SeConectaSola(string id) =>
        CatalogoPiezas.Todas().FirstOrDefault(p => string.Equals(p.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase))
            is { Pregunta: { } pregunta } && PlaygroundRelevamientoBase.SeAplicanSolas.Contains(pregunta);

    public async Task<Resultado> ConectarAsync(string enBase, Pieza def, IReadOnlyDictionary<string, string> respuestas, string operador, CancellationToken ct)
    {
        var res = new Resultado();
        var r = await relevamiento.AplicarAsync(enBase, respuestas, operador, null, ct, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { def.Pregunta });
        var mostradas = def.Pantallas.Length == 0 ? [] : await ajustes.PantallasAsync(enBase, def.Pantallas, false, ct);
        res.Hechos = r.Hechos.Count + mostradas.Count;
        res.Fallas.AddRange(r.Fallas);
        res.Pendientes.AddRange(r.Pendientes);
        res.Aplicadas.AddRange(r.Aplicadas);
        // Con alguna falla la pieza no queda con estado: se anota sólo lo aplicado.
        res.Estado = r.Fallas.Count == 0 ? "CONECTADA" : null;
        return res;
    }

    public async Task<Resultado> DesconectarAsync(string enBase, Pieza def, RubroPiezas? rubro, IReadOnlyCollection<string> desconectadas,
        IReadOnlyDictionary<string, string> respuestas, string operador, CancellationToken ct)
    {
        var res = new Resultado();
        // Sólo las pantallas que no trae la base del rubro ni otra pieza conectada.
        var ocultar = rubro is null ? def.Pantallas.ToList()
            : CatalogoPiezas.PantallasOcultas(rubro, desconectadas.Append(def.Id)).Where(c => def.Pantallas.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        var ocultas = ocultar.Count == 0 ? [] : await ajustes.PantallasAsync(enBase, ocultar.ToArray(), true, ct);
        res.Hechos = ocultas.Count;
        // Lo que la pieza aplicó en la base queda: sólo se ocultan sus pantallas.
        res.Estado = respuestas.ContainsKey(def.Pregunta ?? "") ? "OCULTA" : "DESCONECTADA";
        return res;
    }
}
