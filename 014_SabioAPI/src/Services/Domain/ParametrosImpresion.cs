using System;
using System.Collections.Generic;
using System.Linq;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Fluent builder of named values; every method returns the same instance so calls can be
    /// chained.
    /// </summary>
    internal sealed class ParametrosImpresion
    {
        /// <summary>
        /// Keys ignore case, so "Fecha" and "FECHA" share one entry and the later call overwrites
        /// it.
        /// </summary>
        private readonly Dictionary<string, object?> valores = new(StringComparer.OrdinalIgnoreCase);
        public IReadOnlyDictionary<string, object?> Valores => valores;

        public ParametrosImpresion Valor(string nombre, object? valor)
        {
            valores[nombre] = valor;
            return this;
        }

        /// <summary>
        /// Drops the time of day; a null date is stored as null.
        /// </summary>
        public ParametrosImpresion Fecha(string nombre, DateTime? fecha) =>
            Valor(nombre, fecha?.Date);

        public ParametrosImpresion Marca(string nombre, bool marcado) =>
            Valor(nombre, marcado);

        public ParametrosImpresion Codigo(string nombre, object? codigo, string? texto)
        {
            // Null, blank strings and zero short or int count as unselected; any other type,
            // including a zero long, counts as selected.
            bool seleccionado = codigo switch
            {
                null => false,
                string s => !string.IsNullOrWhiteSpace(s),
                short i16 => i16 != default(short),
                int i32 => i32 != default(int),
                _ => true
            };

            Valor(nombre, seleccionado ? codigo : null);
            // For example, "CLIENTE" also sets "CLIENTE_TEXTO" to the trimmed text, or to null
            // when unselected.
            Valor($"{nombre}_TEXTO", seleccionado ? texto?.Trim() : null);
            return this;
        }

        /// <summary>
        /// For example, [("Zona","Norte"),("Activos",null)] gives "Zona: Norte | Activos"; a null
        /// list gives an empty string.
        /// </summary>
        public ParametrosImpresion Filtros(IReadOnlyList<KeyValuePair<string, string?>> filtros) =>
            Valor("FILTROS", string.Join(" | ", (filtros ?? Array.Empty<KeyValuePair<string, string?>>())
                .Select(f => string.IsNullOrEmpty(f.Value) ? f.Key : $"{f.Key}: {f.Value}")));
    }
}
