using System.Collections.Generic;
using System.Threading;

namespace SabioAPI.SabioIA.Services
{
    /// <summary>
    /// Registro de una imagen de producto (url + descripción).
    /// </summary>
    public record ProductImageInfo(string ImageUrl, string Caption);

    /// <summary>
    /// Contextos async-local para el flujo de WhatsApp:
    /// - PendingImages: imagenes de productos pendientes de enviar.
    /// - CurrentWaId: identificador de WhatsApp de la conversación en curso.
    /// </summary>
    public static class WhatsAppContext
    {
        /// <summary>
        /// AsyncLocal keeps each conversation's list and id separate across concurrent requests;
        /// values set inside an awaited child do not flow back to the caller.
        /// </summary>
        public static readonly AsyncLocal<List<ProductImageInfo>?> PendingImages = new();
        public static readonly AsyncLocal<string?> CurrentWaId = new();
    }
}
