namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Trabajo en curso con la tienda: cuánto va hecho y si terminó.
    /// </summary>
    public class TiendanubeTrabajoDTO
    {
        /// <summary>
        /// With Total 0 there is no percentage to show; divide only when Total is above zero.
        /// </summary>
        public string Que { get; set; } = string.Empty;
        /// <summary>
        /// Hechos goes up toward Total; Terminado and ConFallas are only meaningful together at the
        /// end.
        /// </summary>
        public int Hechos { get; set; }
        public int Total { get; set; }
        public bool Terminado { get; set; }
        /// <summary>Frase para mostrar: cómo viene o cuánto hay que esperar.</summary>
        public string? Mensaje { get; set; }
        /// <summary>Terminó pero algo quedó afuera: hay que mirarlo antes de cerrar el aviso.</summary>
        public bool ConFallas { get; set; }
    }
}
