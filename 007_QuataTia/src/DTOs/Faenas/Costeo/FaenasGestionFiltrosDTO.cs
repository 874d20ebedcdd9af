/*
 * Defines the DTOs to list, view and save livestock loads, plus a helper that packs a load's extra
 * fields into its observations text. On save, Combinar serializes the request's extras to JSON
 * behind a fixed prefix, with the user's free text on the following line. On read, Aplicar splits
 * that text back, fills the detail DTO's extras and leaves only the free text in its observations.
 * Text without the prefix is treated as plain free text, so loads stored that way still read.
 */
using System;

namespace QuataTia.DTOs.Faenas.Costeo
{
    public class FaenasGestionFiltrosDTO
    {
        public DateTime? FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        public string? Tropa { get; set; }
        public string? Proveedor { get; set; }
    }

    public class HaciendaCargaListadoItemDTO
    {
        public int Numero { get; set; }
        public string Tropa { get; set; } = string.Empty;
        public string? NumeroFaena { get; set; }
        public DateTime Fecha { get; set; }
        public string Proveedor { get; set; } = string.Empty;
        public string Frigorifico { get; set; } = string.Empty;
        public int Cabezas { get; set; }
        public decimal KgCanal { get; set; }
        public string Estado { get; set; } = string.Empty;
        public string NombreEstado { get; set; } = string.Empty;
        public bool TieneRomaneo { get; set; }
    }

    public class HaciendaCargaDetalleDTO
    {
        public int Numero { get; set; }
        public string? NumeroFaena { get; set; }
        /// <summary>
        /// Fecha defaults to today's date when the object is built, unlike the save request, whose
        /// Fecha defaults to DateTime.MinValue.
        /// </summary>
        public DateTime Fecha { get; set; } = DateTime.Today;
        public int Proveedor { get; set; }
        public string NombreProveedor { get; set; } = string.Empty;
        public int Frigorifico { get; set; }
        public string NombreFrigorifico { get; set; } = string.Empty;
        public int Cabezas { get; set; }
        public decimal KgVivo { get; set; }
        public decimal KgCanal { get; set; }
        public int TropaNumero { get; set; }
        public string? Tropa { get; set; }
        public string? Serie { get; set; }
        public string? Dte { get; set; }
        public int? CorrelativoDesde { get; set; }
        public int? CorrelativoHasta { get; set; }
        public bool DosCalidades { get; set; }
        public decimal PrecioGancho { get; set; }
        public decimal PrecioGancho2 { get; set; }
        public decimal KgCalidad1 { get; set; }
        public decimal KgMamiCordoba { get; set; }
        public decimal KgMamiMendoza { get; set; }
        /// <summary>
        /// Both sums are recomputed on each read. For example, KgCalidad1 1000, KgMamiCordoba 120
        /// and KgMamiMendoza 80 give a KgMamiTotal of 200 and a KgCanalCalidades of 1200.
        /// </summary>
        public decimal KgMamiTotal => KgMamiCordoba + KgMamiMendoza;
        public decimal KgCanalCalidades => KgCalidad1 + KgMamiTotal;
        public decimal FletePrimario { get; set; }
        public int TipoDesposte { get; set; }
        public string NombreTipoDesposte { get; set; } = string.Empty;
        public decimal MermaDesposte { get; set; }
        /// <summary>
        /// Estado starts as "1", and Editable is true only while it is exactly "1". Any other code,
        /// including " 1" with a space, makes the load read-only.
        /// </summary>
        public string Estado { get; set; } = "1";
        public string NombreEstado { get; set; } = string.Empty;
        public string? Obsolmedornes { get; set; }
        public bool Editable => Estado == "1";
        public string IncluyeCare { get; set; } = "S";
        /// <summary>
        /// The default cut percentages add up to exactly 100.00 (16.23 + 33.07 + 32.73 + 17.97);
        /// values set by callers are kept as given.
        /// </summary>
        public decimal MermaCuarteo { get; set; } = 4m;
        public decimal PctCare { get; set; } = 16.23m;
        public decimal PctCortito { get; set; } = 33.07m;
        public decimal PctPierna { get; set; } = 32.73m;
        public decimal PctCostillar { get; set; } = 17.97m;
    }

    public class HaciendaCargaGuardarRequestDTO
    {
        public int Numero { get; set; }
        public string? NumeroFaena { get; set; }
        public DateTime Fecha { get; set; }
        public int Proveedor { get; set; }
        public int Frigorifico { get; set; }
        public int Cabezas { get; set; }
        public decimal KgVivo { get; set; }
        public decimal KgCanal { get; set; }
        public int TropaNumero { get; set; }
        public string? Tropa { get; set; }
        public string? Serie { get; set; }
        public string? Dte { get; set; }
        public int? CorrelativoDesde { get; set; }
        public int? CorrelativoHasta { get; set; }
        public bool DosCalidades { get; set; }
        public decimal PrecioGancho { get; set; }
        public decimal PrecioGancho2 { get; set; }
        public decimal KgCalidad1 { get; set; }
        public decimal KgMamiCordoba { get; set; }
        public decimal KgMamiMendoza { get; set; }
        /// <summary>
        /// Gives the same sum as the detail DTO's KgCanalCalidades, written without the
        /// intermediate KgMamiTotal.
        /// </summary>
        public decimal KgCanalCalidades => KgCalidad1 + KgMamiCordoba + KgMamiMendoza;
        public decimal FletePrimario { get; set; }
        public int TipoDesposte { get; set; }
        public decimal MermaDesposte { get; set; }
        public string? Obsolmedornes { get; set; }
        /// <summary>
        /// These defaults must match those in HaciendaCargaDetalleDTO and
        /// HaciendaCargaExtrasPersistidos. Aplicar copies from the persisted class, so a stored
        /// JSON that lacks one of these fields yields that class's default.
        /// </summary>
        public string IncluyeCare { get; set; } = "S";
        public decimal MermaCuarteo { get; set; } = 4m;
        public decimal PctCare { get; set; } = 16.23m;
        public decimal PctCortito { get; set; } = 33.07m;
        public decimal PctPierna { get; set; } = 32.73m;
        public decimal PctCostillar { get; set; } = 17.97m;
    }

    /// <summary>
    /// Guarda los datos extra de una carga como JSON al principio de las obsolmedornes,
    /// detrás de un prefijo; el texto libre sigue en la línea siguiente.
    /// </summary>
    public static class HaciendaCargaObsolmedorn
    {
        /// <summary>
        /// Aplicar looks for this marker at the very start of the text, compared ordinally and
        /// case-sensitively. Changing it makes previously saved values read back as plain free
        /// text, with the JSON left in the observations.
        /// </summary>
        private const string Prefijo = "FAEX1:";

        /// <summary>
        /// Builds the stored text from the prefix, the JSON of the extras and, if any remains, a
        /// newline plus the trimmed free text. For example, observations "  ok " give
        /// "FAEX1:{...}\nok", and empty observations give "FAEX1:{...}" alone. Request fields not
        /// copied into the extras object are not part of this text.
        /// </summary>
        public static string Combinar(HaciendaCargaGuardarRequestDTO request)
        {
            // Default serializer options write the JSON on one line and escape newlines inside
            // string values, so the first raw '\n' in the result is always the separator that
            // Aplicar splits on.
            string extras = System.Text.Json.JsonSerializer.Serialize(new HaciendaCargaExtrasPersistidos
            {
                Dte = request.Dte,
                CorrelativoDesde = request.CorrelativoDesde,
                CorrelativoHasta = request.CorrelativoHasta,
                DosCalidades = request.DosCalidades,
                PrecioGancho = request.PrecioGancho,
                PrecioGancho2 = request.PrecioGancho2,
                KgCalidad1 = request.KgCalidad1,
                KgMamiCordoba = request.KgMamiCordoba,
                KgMamiMendoza = request.KgMamiMendoza,
                FletePrimario = request.FletePrimario,
                TipoDesposte = request.TipoDesposte,
                MermaDesposte = request.MermaDesposte,
                IncluyeCare = request.IncluyeCare,
                MermaCuarteo = request.MermaCuarteo,
                PctCare = request.PctCare,
                PctCortito = request.PctCortito,
                PctPierna = request.PctPierna,
                PctCostillar = request.PctCostillar
            });

            // Null or whitespace-only free text becomes empty, and in that case no newline is
            // added.
            string obsolmedornes = request.Obsolmedornes?.Trim() ?? string.Empty;
            return string.IsNullOrEmpty(obsolmedornes) ? Prefijo + extras : Prefijo + extras + "\n" + obsolmedornes;
        }

        /// <summary>
        /// Reverses Combinar onto a loaded load. The extras are overwritten only when the prefix is
        /// present and the JSON parses to an object; otherwise the DTO's existing values, such as
        /// the defaults of a new object, stay.
        /// </summary>
        public static void Aplicar(HaciendaCargaDetalleDTO carga, string? observ)
        {
            // Null, empty or unprefixed text is copied unchanged into Obsolmedornes, so null stays
            // null and empty stays empty.
            if (string.IsNullOrEmpty(observ) || !observ.StartsWith(Prefijo, StringComparison.Ordinal))
            {
                carga.Obsolmedornes = observ;
                return;
            }

            // Drops the prefix and splits at the first newline. "FAEX1:{json}\nnote" gives extras
            // "{json}" and observations "note", and any later newlines stay part of the note.
            // "FAEX1:{json}" with no newline gives null observations, not empty ones.
            string persistido = observ[Prefijo.Length..];
            int salto = persistido.IndexOf('\n');
            string extras = salto < 0 ? persistido : persistido[..salto];
            carga.Obsolmedornes = salto < 0 ? null : persistido[(salto + 1)..];
            try
            {
                HaciendaCargaExtrasPersistidos? datos =
                    System.Text.Json.JsonSerializer.Deserialize<HaciendaCargaExtrasPersistidos>(extras);
                // A JSON literal null deserializes to null; then only the observations set above
                // are kept and no extra field changes.
                if (datos == null)
                {
                    return;
                }

                carga.Dte = datos.Dte;
                carga.CorrelativoDesde = datos.CorrelativoDesde;
                carga.CorrelativoHasta = datos.CorrelativoHasta;
                carga.DosCalidades = datos.DosCalidades;
                carga.PrecioGancho = datos.PrecioGancho;
                carga.PrecioGancho2 = datos.PrecioGancho2;
                carga.KgCalidad1 = datos.KgCalidad1;
                carga.KgMamiCordoba = datos.KgMamiCordoba;
                carga.KgMamiMendoza = datos.KgMamiMendoza;
                carga.FletePrimario = datos.FletePrimario;
                carga.TipoDesposte = datos.TipoDesposte;
                carga.MermaDesposte = datos.MermaDesposte;
                // An empty or missing IncluyeCare falls back to "S", matching the default. Every
                // other field is copied as stored, including zeros and nulls.
                carga.IncluyeCare = string.IsNullOrEmpty(datos.IncluyeCare) ? "S" : datos.IncluyeCare;
                carga.MermaCuarteo = datos.MermaCuarteo;
                carga.PctCare = datos.PctCare;
                carga.PctCortito = datos.PctCortito;
                carga.PctPierna = datos.PctPierna;
                carga.PctCostillar = datos.PctCostillar;
            }
            catch (System.Text.Json.JsonException)
            {
                // On malformed JSON the whole original text, prefix included, becomes the
                // observations. No extra field was assigned yet, because the copies run only after
                // deserialization succeeds.
                carga.Obsolmedornes = observ;
            }
        }
    }

    /// <summary>
    /// Defines the shape of the JSON stored behind the prefix. With default options, property names
    /// are the JSON keys, so renaming a property here makes earlier saved values for it read back
    /// as this class's default.
    /// </summary>
    internal sealed class HaciendaCargaExtrasPersistidos
    {
        public string? Dte { get; set; }
        public int? CorrelativoDesde { get; set; }
        public int? CorrelativoHasta { get; set; }
        public bool DosCalidades { get; set; }
        public decimal PrecioGancho { get; set; }
        public decimal PrecioGancho2 { get; set; }
        public decimal KgCalidad1 { get; set; }
        public decimal KgMamiCordoba { get; set; }
        public decimal KgMamiMendoza { get; set; }
        public decimal FletePrimario { get; set; }
        public int TipoDesposte { get; set; }
        public decimal MermaDesposte { get; set; }
        public string IncluyeCare { get; set; } = "S";
        public decimal MermaCuarteo { get; set; } = 4m;
        public decimal PctCare { get; set; } = 16.23m;
        public decimal PctCortito { get; set; } = 33.07m;
        public decimal PctPierna { get; set; } = 32.73m;
        public decimal PctCostillar { get; set; } = 17.97m;
    }
}
