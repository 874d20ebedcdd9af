namespace SabioAPI.SabioIA.Services {
    /// <summary>
    /// Dispara el bootstrap del catálogo de comprobantes en background al loguear,
    /// solo si la empresa tiene IA (feature provisioning) y el catálogo está
    /// vacío. Ver ComprobantesCatalogoBootstrapService para la lógica completa.
    /// </summary>
    public interface ICatalogoBootstrapOnLoginService {
        /// <summary>
        /// Fire-and-forget with no return value. The caller does not wait for the background
        /// bootstrap to finish.
        /// </summary>
        void TriggerForAlias(string alias);
    }
}
