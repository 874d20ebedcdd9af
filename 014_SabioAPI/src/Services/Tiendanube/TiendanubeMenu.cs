namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Lo mínimo que las consultas sueltas necesitan saber. La forma real lo da el menú al dar
    /// de alta todo, esto es solo para las llamadas que pasan por fuera.
    /// </summary>
    public static class TiendanubeMenu
    {
        /// <summary>
        /// The use-case key seen by calls that bypass the menu; it has to match what the menu
        /// registers.
        /// </summary>
        public const string CasoUso = "TIENDANUBE";
        /// <summary>
        /// The form name for those same calls.
        /// </summary>
        public const string Formulario = "Tiendanube";
    }
}
