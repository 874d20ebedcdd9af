using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Lo que se pide al importar una lista de precios: la hoja, las columnas y el alcance.
    /// </summary>
    public sealed class ListaPreciosPedido
    {
        public string Rubro { get; init; }

        public string Hoja { get; init; }

        public string Modo { get; init; }

        public string ColumnaCodigo { get; init; }

        public string ColumnaPrecio { get; init; }

        public string CampoDestino { get; init; } = "";

        /// <summary>
        /// Defaults to "CODABR" when the caller does not set how rows are matched by code.
        /// </summary>
        public string CodigoPor { get; init; } = "CODABR";

        public ListaPreciosAlcanceDTO Alcance { get; init; } = new ListaPreciosAlcanceDTO();

        /// <summary>
        /// Defaults to 1, so an unset factor leaves the prices unchanged.
        /// </summary>
        public decimal Factor { get; init; } = 1m;
    }
}
