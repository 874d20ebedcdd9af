namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// Lo que se pide para arrancar una migración: de dónde sale, a qué base va y si la reemplaza.
    /// </summary>
    public class PlaygroundMigracionRequestDTO
    {
        /// <summary>
        /// All fields are optional here; nothing in this type forces Origen or Archivo.
        /// </summary>
        public string? Origen { get; set; }

        public string? Archivo { get; set; }

        public string? Destino { get; set; }

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool Reemplazar { get; set; }
    }
}
