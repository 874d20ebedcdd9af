/*
 * Settings for uploading meeting recordings: an on switch, a size cap per recording in megabytes,
 * the maximum frame height used when compressing, and the path to ffmpeg. The descriptions place
 * compression first in the uploader's browser, with ffmpeg on the API as the fallback that also
 * extracts the audio.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    /// <summary>
    /// Subir grabaciones de reuniones a las tareas del Planner, comprimidas y con su audio para transcribir.
    /// </summary>
    public class GrabacionesConfig
    {
        /// <summary>
        /// Defaults to on. Turning it off hides the feature but keeps recordings that were already
        /// uploaded.
        /// </summary>
        [DisplayAttribute(Name = "Habilitar las grabaciones")]
        [Description("Habilita subir grabaciones de reuniones a las tareas del Planner. Apagado no aparece en el portal. Apagarlo no borra las que ya se subieron.")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// In megabytes, so the default 4096 is 4 GiB per recording.
        /// </summary>
        [DisplayAttribute(Name = "Tope por grabación (MB)")]
        [Description("Lo más que puede pesar una grabación, en MB (default 4096: una reunión de varias horas en buena calidad).")]
        public int MaxMB { get; set; } = 4096;

        /// <summary>
        /// Pixel height. 0 turns compression off; 720 keeps files smaller, while 1080 keeps small
        /// text readable.
        /// </summary>
        [DisplayAttribute(Name = "Alto máximo al comprimir")]
        [Description("La compu de quien sube la grabación la comprime antes de subirla (H.264 hasta este alto, audio mono para voz); si el navegador no puede, la comprime la API. 720 alcanza para reuniones y pantallas compartidas; 1080 si hay que leer letra chica. 0 = no comprimir.")]
        public int AltoMaximo { get; set; } = 720;

        /// <summary>
        /// An empty string and the literal "ffmpeg" both mean the binary found on PATH.
        /// </summary>
        [DisplayAttribute(Name = "Ruta de ffmpeg")]
        [Description("Ruta de ffmpeg (vacío o \"ffmpeg\" = el del PATH). Es el plan B: las grabaciones las comprime el navegador antes de subirlas; ffmpeg comprime en la API las que el navegador no pudo (y saca su audio para transcribir). Sin ffmpeg, esas quedan como se subieron. En Windows: winget install Gyan.FFmpeg.")]
        public string Ffmpeg { get; set; } = "";
    }
}
