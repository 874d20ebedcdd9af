namespace SabioAPI.Services.Cubos
{
    /// <summary>
    /// La lista distinta de un eje: códigos, etiquetas, orden y, en los niveles de fecha, las claves reales.
    /// </summary>
    internal sealed class CuboNivel
    {
        private Dictionary<int, int>? _porClave;

        public int CodigoDeClave(int clave)
        {
            // Only levels with real keys can be looked up by key. All others return -1.
            if (Claves is null) return -1;
            if (_porClave is null)
            {
                var indice = new Dictionary<int, int>(Claves.Length);
                // The index is built lazily on first use. If a key repeats, the first position is
                // kept.
                for (int i = 0; i < Claves.Length; i++) indice.TryAdd(Claves[i], i);
                _porClave = indice;
            }
            return _porClave.TryGetValue(clave, out var codigo) ? codigo : -1;
        }

        /// <summary>
        /// Una copia con las claves que faltan agregadas al final, cada una con su etiqueta de fecha. Sólo
        /// aplica a niveles de fecha; la instancia original queda intacta.
        /// </summary>
        public CuboNivel ConClaves(IEnumerable<int> claves)
        {
            if (Claves is null || NivelFecha is null) return this;
            // Keys already present and repeated keys are dropped. If nothing is new, the same
            // instance is returned.
            var nuevas = claves.Where(k => CodigoDeClave(k) < 0).Distinct().ToList();
            if (nuevas.Count == 0) return this;
            var todas = Claves.Concat(nuevas).ToArray();
            var etiquetas = Etiquetas.Concat(nuevas.Select(k => CuboEsquema.EtiquetaFecha(NivelFecha, k))).ToArray();
            // Orden por clave.
            var hojas = Enumerable.Range(0, todas.Length).ToArray();
            // Example: keys [30, 10, 20] give hojas [1, 2, 0] and orden [2, 0, 1], so orden[i] is
            // the rank of entry i sorted by key.
            Array.Sort(hojas, (a, b) => todas[a].CompareTo(todas[b]));
            var orden = new int[hojas.Length];
            for (int i = 0; i < hojas.Length; i++) orden[hojas[i]] = i;
            // Codigos is shared with the original instance and not extended, so it is shorter than
            // the new Etiquetas and Claves arrays.
            return new CuboNivel { Id = Id, Codigos = Codigos, Etiquetas = etiquetas, Orden = orden, Claves = todas,
                ColumnaFecha = ColumnaFecha, NivelFecha = NivelFecha };
        }

        private Dictionary<string, int>? _porEtiqueta;

        /// <summary>
        /// El código de una etiqueta; -1 si no está. La búsqueda ignora mayúsculas y los espacios finales de
        /// la etiqueta buscada.
        /// </summary>
        public int CodigoDe(string etiqueta) => (_porEtiqueta ??= ArmarIndice(Etiquetas)).TryGetValue(etiqueta.TrimEnd(), out var codigo) ? codigo : -1;

        private static Dictionary<string, int> ArmarIndice(string[] etiquetas)
        {
            var indice = new Dictionary<string, int>(etiquetas.Length, StringComparer.OrdinalIgnoreCase);
            // Labels that differ only in case share the first code.
            for (int i = 0; i < etiquetas.Length; i++) indice.TryAdd(etiquetas[i], i);
            return indice;
        }

        public required string Id { get; init; }

        public required int[] Codigos { get; init; }

        public required string[] Etiquetas { get; init; }

        public required int[] Orden { get; init; }

        /// <summary>Las claves reales de cada entrada.</summary>
        public int[]? Claves { get; init; }

        /// <summary>La columna del hecho y el nivel de fecha; sólo los llevan los niveles de fecha.</summary>
        public string? ColumnaFecha { get; init; }

        public string? NivelFecha { get; init; }
    }
}
