using System.Collections.Generic;

namespace QuataTia.Calculators.Faenas
{
    // ============================================================
    // DTOs del motor de pedidos (dominio puro, sin acceso a BD).
    // ============================================================

    /// <summary>
    /// Regla de una forma de pedido.
    /// </summary>
    public sealed class PedidoFormaRegla
    {
        public int Id { get; set; }
        public string Nombre { get; set; } = "";

        /// <summary>Familia de complementarios; vacío si la forma no tiene.</summary>
        public string Familia { get; set; } = "";

        /// <summary>
        /// Kept as an "S"/"N" string flag, not a bool; the default "N" means not exempt.
        /// </summary>
        public string ExentoMultiplo { get; set; } = "N";

        public bool UsaMultiplo { get; set; }
        public int Multiplo { get; set; }
        public int Minimo { get; set; }

        /// <summary>
        /// Kept separate from UsaMultiplo, so a multiple can apply without being enforced.
        /// </summary>
        public bool MultiploObligatorio { get; set; }

        public int PartMedia { get; set; }
    }

    /// <summary>
    /// Un complementario entre dos formas.
    /// </summary>
    public sealed class PedidoComplementoRegla
    {
        public int FormaOrigen { get; set; }

        public int FormaAlternativa { get; set; }

        public string Grupo { get; set; } = "";
    }

    /// <summary>
    /// Una cantidad pedida por día.
    /// </summary>
    public sealed class PedidoCantidadDia
    {
        /// <summary>
        /// Defaults to the first quality, so rows without a quality set count as quality 1.
        /// </summary>
        public int Calidad { get; set; } = 1;

        public short DiaSemana { get; set; }
        public int Forma { get; set; }
        public int Cantidad { get; set; }

        /// <summary>Día de faena que recibe esta cantidad.</summary>
        public short DiaFaena { get; set; }
    }

    /// <summary>Cantidad de faena de un día.</summary>
    public sealed class PedidoFaenaMedias
    {
        public int Calidad { get; set; }

        public short DiaFaena { get; set; }
        /// <summary>Cantidad de medias de la faena.</summary>
        public decimal Medias { get; set; }

        /// <summary>Cantidad de medias para el cuarteo.</summary>
        public decimal MediasCuarteo { get; set; }
    }

    /// <summary>Resultado del cálculo de medias.</summary>
    public sealed class PedidoMediasResultado
    {
        public decimal TotalMedias { get; set; }

        /// <summary>
        /// Errors and warnings start as empty lists and are never null, so callers can add to them
        /// without checking.
        /// </summary>
        public List<string> Errores { get; set; } = new();
        public List<string> Advertencias { get; set; } = new();

        /// <summary>Formas que violan una regla.</summary>
        public List<int> FormasError { get; set; } = new();

        /// <summary>Medias ajustadas por día de faena.</summary>
        public Dictionary<short, decimal> MediasPorDia { get; set; } = new();
    }
}
