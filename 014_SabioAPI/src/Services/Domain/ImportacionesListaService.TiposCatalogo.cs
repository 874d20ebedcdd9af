/*
 * Holds the private nested types that the rest of ImportacionesListaService works with. Small
 * immutable records carry resolved rubros, approved crosses, curated entries and per-provider
 * memory. Mutable classes collect reading, cross-choice, creation and join results. Catalogo
 * narrows articles to an optional scope and keeps three case-insensitive lookup dictionaries.
 * Until Acotar sets a scope, EnAlcance and Entra let every article through.
 */
using System.Collections.Generic;
using System.Linq;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain;

public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    private readonly record struct RubroResuelto(short? Numero, string Texto, string Error);

    private sealed record CruceAprobado(short Rubro, string Clave, decimal Factor);

    private sealed record Curada(int Numero, string Proveedor, string Campo, CruceAprobado Cruce);

    private sealed record MemoriaProveedor(string Proveedor, int? Definicion, CruceAprobado Cruce)
    {
        /// <summary>
        /// True only when a cross is attached; Definicion may still be null either way.
        /// </summary>
        public bool TieneCruce => Cruce != null;
    }

    private sealed class Lectura
    {
        /// <summary>
        /// Keyed by the pair of a key string and a rubro, so the same key under two rubros takes
        /// two entries.
        /// </summary>
        public Dictionary<(string Clave, short Rubro), int> Tabla { get; set; } = new();

        public Lectura(string hoja, Deteccion det)
        {
            Hoja = hoja;
            Det = det;
        }

        public string Hoja { get; }

        public Deteccion Det { get; }
    }

    private sealed class CruceElegido
    {
        public string Error { get; set; }
        public RubroResuelto Rubro { get; set; }
        public bool Pares { get; set; }
        public string Inferencia { get; set; }
        public string NotaClave { get; set; }
        /// <summary>
        /// Starts as "CODABR". Catalogo.Indice also falls back to Codabr for any value it does not
        /// recognise.
        /// </summary>
        public string Clave { get; set; } = "CODABR";
        public List<FilaOrigen> Filas { get; set; } = new();
        public string TituloCodigo { get; set; } = "";
        public string TituloPrecio { get; set; } = "";
        public string DetalleHojas { get; set; } = "";
    }

    private sealed class Catalogo
    {
        private HashSet<short> _rubros;
        private HashSet<short> _subrubros;
        private HashSet<int> _marcas;
        private HashSet<int> _modelos;

        /// <summary>
        /// True before any Acotar call, and also after Acotar with a scope whose four lists are all
        /// empty.
        /// </summary>
        public bool SinAlcance =>
            _rubros == null && _subrubros == null && _marcas == null && _modelos == null;

        public void Acotar(ListaPreciosAlcanceDTO alcance)
        {
            // An empty list becomes null, meaning no limit on that dimension. Each call replaces
            // all four sets, and duplicates collapse.
            _rubros = alcance.Rubros.Count > 0 ? alcance.Rubros.ToHashSet() : null;
            _subrubros = alcance.Subrubros.Count > 0 ? alcance.Subrubros.ToHashSet() : null;
            _marcas = alcance.Marcas.Count > 0 ? alcance.Marcas.ToHashSet() : null;
            _modelos = alcance.Modelos.Count > 0 ? alcance.Modelos.ToHashSet() : null;
        }

        /// <summary>
        /// A null set passes its check. With rubros {3}, an article whose Rubro is null fails,
        /// because the pattern match needs a value.
        /// </summary>
        public bool EnAlcance(ArticuloLite a) =>
            (_rubros == null || (a.Rubro is short rubro && _rubros.Contains(rubro)))
            && (_subrubros == null || _subrubros.Contains(a.Subrub))
            && (_marcas == null || _marcas.Contains(a.Marca))
            && (_modelos == null || _modelos.Contains(a.Modelo));

        /// <summary>
        /// A given rubro must equal the article's exactly, while null skips that test. For example,
        /// rubro 5 and article Rubro 5 inside the scope gives true.
        /// </summary>
        public bool Entra(ArticuloLite a, short? rubro) =>
            (!rubro.HasValue || a.Rubro == rubro.Value) && EnAlcance(a);

        /// <summary>
        /// Only "CODIGO" and "CODBAR" choose their own dictionaries. Any other string, null
        /// included, gives Codabr.
        /// </summary>
        public Dictionary<string, List<ArticuloLite>> Indice(string clave) => clave switch
        {
            "CODIGO" => Codigo,
            "CODBAR" => Codbar,
            _ => Codabr,
        };

        public List<(short Rubro, string Nombre)> Rubros { get; set; } = new();

        /// <summary>
        /// Keys compare ordinally ignoring case, so "ab1" and "AB1" share one list.
        /// </summary>
        public Dictionary<string, List<ArticuloLite>> Codabr { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, List<ArticuloLite>> Codigo { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, List<ArticuloLite>> Codbar { get; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class CreacionNuevos
    {
        public int Creados { get; set; }
        public int Tablas { get; set; }
        public int? Version { get; set; }
        public string Error { get; set; }
        public List<string> Fallas { get; } = new();
    }

    private sealed record ColumnasAparte(int? Anterior, int? Linea, List<int> Textos);

    private sealed record Union(List<ArticuloLite> Articulos, string Via);

    private sealed class Uniones
    {
        /// <summary>
        /// Code lookups here also ignore case.
        /// </summary>
        public Dictionary<string, Union> PorCodigo { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Equivalencias { get; } = new();
    }
}
