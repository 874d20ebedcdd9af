/*
 * Master-data shapes: products, locations and barcode definitions, plus MaestroSerializadoBuho,
 * which holds an already serialized payload. Products keep up to three pack definitions as fixed
 * numbered pairs instead of the list that ArticuloBuhoDTO uses.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2
{
    public class ProductoBuhoDTO
    {
        public string Codigo { get; set; } = string.Empty;          // artinum
        public string Descri { get; set; } = string.Empty;          // artdes
        public string? Codbar { get; set; }                          // artcod
        public string? Codabr { get; set; }                          // artcod2
        public string? Unidad { get; set; }
        public bool Conser { get; set; }
        /// <summary>
        /// Each slot pairs a nullable pack code with an int quantity that defaults to 0, so an
        /// empty slot reads as null code and quantity 0.
        /// </summary>
        public string? Nropack1 { get; set; }
        public int Cantxpack1 { get; set; }
        public string? Nropack2 { get; set; }
        public int Cantxpack2 { get; set; }
        public string? Nropack3 { get; set; }
        public int Cantxpack3 { get; set; }
        /// <summary>
        /// Nullable int, so a product without a photo number stays null rather than 0.
        /// </summary>
        public int? Foto { get; set; }
    }

    public class UbicacionBuhoDTO
    {
        /// <summary>
        /// Numero is the int key, while Codigo is an optional string, so a location can lack a
        /// code.
        /// </summary>
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Codigo { get; set; }
        public short Deposito { get; set; }
        public short Orden { get; set; }
        /// <summary>
        /// Decimal, and non-nullable here, while ReposicionSugeridaBuhoDTO.Capacidad is nullable.
        /// </summary>
        public decimal Capacidad { get; set; }
        public bool Picking { get; set; }
        public string? Fila { get; set; }
        public string? Columna { get; set; }
        public string? Altura { get; set; }
        public int Hilo { get; set; }
    }

    public class CodigoBarraBuhoDTO
    {
        public int Numero { get; set; }
        public string? Nombre { get; set; }
        public string? Descri { get; set; }
        /// <summary>
        /// Every numeric setting in this type is a non-nullable int and defaults to 0.
        /// </summary>
        public int Lartot { get; set; }
        public int Pesable { get; set; }
        public int Repite { get; set; }
        public int Ubicod { get; set; }
        public int Larcod { get; set; }
        public int Ubipes { get; set; }
        public int Larpes { get; set; }
        public int Empcon { get; set; }
        public int Decimals { get; set; }
        public int Espack { get; set; }
    }

    public class MaestroSerializadoBuho
    {
        /// <summary>
        /// Json is bytes that are already serialized, paired with an ETag string; the defaults are
        /// an empty array and an empty string, and Error stays null unless set.
        /// </summary>
        public byte[] Json { get; set; } = Array.Empty<byte>();
        public string ETag { get; set; } = string.Empty;
        public ErrorModelDTO? Error { get; set; }
    }
}
