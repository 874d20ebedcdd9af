/*
 * Renames and edits a proposed comprobante type and its talonarios inside a list of preview items,
 * and holds the tables that drive those edits. Each item carries a serialized payload: an edit
 * unpacks it into a DTO, changes the DTO, then repacks it with Reempaquetar and refreshes the
 * item's Titulo. CamposEditables maps each case-insensitive field key to a label, a reader that
 * turns the DTO value into text, and a writer that checks text and returns an error message, or
 * null once the value is stored. Bandera and Signo are the shared parsers for those writers, and
 * camposSql reads every field at once into a dictionary.
 */
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.Domain
{
    /// <summary>La corrección y armado de una propuesta de comprobantes.</summary>
    public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
    {
        /// <summary>Cambia la descripción del tipo dado de alta en la propuesta y renombra, como
        /// descripción más letra, los talonarios de ese tipo.</summary>
        private static string DescribirItems(List<ComprobantesIAPreviaStore.Item> items, string codigo, string descripcion)
        {
            // The match is the "alta" item of the type row whose Destino equals the code, ignoring
            // case; only the first such item is edited.
            ComprobantesIAPreviaStore.Item alta = items.FirstOrDefault(i => i.Tipo == RenglonTipo && i.Accion == "alta" && string.Equals(i.Destino, codigo, StringComparison.OrdinalIgnoreCase));
            if (alta == null)
            {
                // Null means nothing was changed, and no talonario is renamed.
                return null;
            }

            ComprobanteTipoDTO dto = ComprobantesIAPreviaStore.Desempaquetar<ComprobanteTipoDTO>(alta.PayloadJson);
            if (dto == null)
            {
                return null;
            }

            // The new description is stored without passing through Recortar, unlike the talonario
            // names below.
            dto.Descri = descripcion;
            Reempaquetar(alta, dto);
            // The title keeps the code first, e.g. code FAC and description Factura give "FAC —
            // Factura".
            alta.Titulo = codigo + " — " + descripcion;

            int renombrados = 0;
            foreach (ComprobantesIAPreviaStore.Item talonario in items.Where(i => i.Tipo == "talonario"))
            {
                // Talonario payloads that do not unpack are skipped silently and are not counted.
                TalonarioSaveDTO t = ComprobantesIAPreviaStore.Desempaquetar<TalonarioSaveDTO>(talonario.PayloadJson);
                if (t == null)
                {
                    continue;
                }

                // Solo los talonarios de este tipo de comprobante.
                if (!string.Equals((t.Compro ?? string.Empty).Trim(), codigo, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // El nombre del talonario es la descripción y la letra.
                string letra = (t.Letra ?? string.Empty).Trim();
                // Name is the description plus the trimmed letter, e.g. "Factura" and "A" give
                // "Factura A"; with no letter the trailing space is trimmed away.
                t.Nombre = Recortar((descripcion + " " + letra).Trim());
                Reempaquetar(talonario, t);
                // Boca is padded to four digits, so boca 3 gives "Talonario Factura A — boca
                // 0003".
                talonario.Titulo = $"Talonario {t.Nombre} — boca {t.Boca:0000}";
                renombrados++;
            }

            // The message only mentions talonarios when at least one was renamed.
            return renombrados == 0
                ? $"{codigo} ahora se llama «{descripcion}»."
                : $"{codigo} ahora se llama «{descripcion}», y sus {renombrados} talonario(s) también.";
        }

        private static void Reempaquetar(ComprobantesIAPreviaStore.Item item, object dto)
        {
            // The DTO is serialized again so the payload reflects the edit.
            item.PayloadJson = ComprobantesIAPreviaStore.Empaquetar(dto);
            // Huella is set to the same serialized text as the payload, so it changes with every
            // edit.
            item.Huella = item.PayloadJson;
        }

        private static string Sustituir(string texto, string desde, string hasta)
        {
            // Replaces only whole-word matches of desde, ignoring case; desde is escaped, so regex
            // symbols in it are taken literally.
            return Regex.Replace(texto, @"\b" + Regex.Escape(desde) + @"\b", hasta, RegexOptions.IgnoreCase);
        }

        // Recorta al largo de la descripción.
        private static string Recortar(string texto)
        {
            // Text at or under LargoDescripcion is returned as is.
            if (texto.Length > LargoDescripcion)
            {
                // Cuts at LargoDescripcion characters, then drops trailing spaces, so the result
                // can end up shorter than the limit.
                return texto.Substring(0, LargoDescripcion).TrimEnd();
            }

            return texto;
        }

        /// <summary>
        /// Keys are compared ignoring case; each writer returns null on success or a message in
        /// Spanish for the user.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, CampoEditable> CamposEditables = new Dictionary<string, CampoEditable>(StringComparer.OrdinalIgnoreCase)
        {
            ["descripcion"] = new CampoEditable(
                "Descripción",
                d => (d.Descri ?? string.Empty).Trim(),
                (d, v) =>
                {
                    string descripcion = v.Trim();
                    // The length is checked after trimming, so text made only of spaces is
                    // rejected.
                    if (descripcion.Length == 0 || descripcion.Length > LargoDescripcion)
                    {
                        return $"La descripción va de 1 a {LargoDescripcion} caracteres.";
                    }

                    d.Descri = descripcion;
                    return null;
                }),
            ["afecta_saldo"] = new CampoEditable(
                "Afecta saldo",
                d => SiNo(d.Afesal),
                (d, v) => Bandera(v, b => d.Afesal = b)),
            ["signo_saldo"] = new CampoEditable(
                "Signo del saldo",
                d => (d.Signo ?? string.Empty).Trim(),
                (d, v) => Signo(v, s => d.Signo = s)),
            ["afecta_stock"] = new CampoEditable(
                "Mueve stock",
                d => SiNo(d.Afestk),
                (d, v) => Bandera(v, b => d.Afestk = b)),
            ["signo_stock"] = new CampoEditable(
                "Signo del stock",
                d => (d.Sigstk ?? string.Empty).Trim(),
                (d, v) => Signo(v, s => d.Sigstk = s)),
            ["compromete"] = new CampoEditable(
                "Compromete stock",
                d => SiNo(d.Cprstk.GetValueOrDefault() == 1),
                (d, v) => Bandera(v, b =>
                {
                    // Committing stock also sets its sign to "-", and turning it off sets "+", so
                    // both fields always change together.
                    d.Cprstk = (short)(b ? 1 : 0);
                    d.Sigcpr = b ? "-" : "+";
                })),
            ["descuenta_comprometido"] = new CampoEditable(
                "Descuenta el comprometido",
                d => SiNo(d.Descpr.GetValueOrDefault()),
                (d, v) => Bandera(v, b => d.Descpr = b)),
            ["libro_iva"] = new CampoEditable(
                "Libro IVA",
                d => d.Libiva.ToString(),
                (d, v) =>
                {
                    // Anything outside 1 to 4 or not a number is rejected and leaves Libiva
                    // unchanged.
                    if (!short.TryParse(v.Trim(), out short libro) || libro < 1 || libro > 4)
                    {
                        return "El Libro IVA es 1 ventas, 2 compras, 3 ninguno o 4 todos.";
                    }

                    d.Libiva = libro;
                    return null;
                }),
            ["contracomprobante"] = new CampoEditable(
                "Contracomprobante",
                d => string.IsNullOrWhiteSpace(d.Contra) || d.Contra.Trim() == "---" ? string.Empty : d.Contra.Trim().ToUpperInvariant(),
                (d, v) =>
                {
                    // Empty input clears the field to null; otherwise it must be exactly 3 letters
                    // or digits, upper-cased. On reading, a blank value or "---" shows as empty.
                    string contra = v.Trim().ToUpperInvariant();
                    if (contra.Length != 0 && (contra.Length != 3 || !contra.All(char.IsLetterOrDigit)))
                    {
                        return "El contracomprobante " + contra + " no sirve: son exactamente 3 letras o números.";
                    }

                    d.Contra = contra.Length == 0 ? null : contra;
                    return null;
                }),
        };

        private static readonly char[] LetrasSemanticas = { 'M', 'W', 'E', 'I', 'X' };

        /// <summary>
        /// Maps each sales circuit key, ignoring case, to the ordered list of type codes it uses.
        /// </summary>
        private static readonly Dictionary<string, string[]> TiposPorCircuito = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["cotizacion_pedido_remito_fac"] = new[] { "COT", "PED", "REM", "FAC", "NCR", "NDB" },
            ["cotizacion_pedido_fac"] = new[] { "COT", "PED", "FAC", "NCR", "NDB" },
            ["pedido_remito_fac"] = new[] { "PED", "REM", "FAC", "NCR", "NDB" },
            ["pedido_fac_remito"] = new[] { "PED", "FAC", "REM", "NCR", "NDB" },
            ["factura_remito"] = new[] { "FAC", "REM", "NCR", "NDB" },
            ["pedido_fac_directo"] = new[] { "PED", "FAC", "NCR", "NDB" },
            ["factura_directa"] = new[] { "FAC", "NCR", "NDB" },
            ["factura_y_espresu"] = new[] { "FAC", "NCR", "NDB" },
            ["punto_de_venta"] = new[] { "FAC", "NCR" },
            ["abono_cuota"] = new[] { "FAC", "NCR", "NDB" },
        };

        private static readonly string[] FamiliasDePaso = { "COT", "PED", "REM", "FAC" };

        private static readonly HashSet<short> ImputacionesRetencion = new HashSet<short> { 13, 14, 15, 16, 17, 18, 28, 29, 30, 31 };

        /// <summary>
        /// The edit and behaviour payloads share one shape: a type code plus field changes keyed by
        /// name.
        /// </summary>
        private sealed record ComprobanteEdicionPayload(string Codigo, Dictionary<string, string> Cambios);

        private sealed record ComprobanteComportamientoPayload(string Codigo, Dictionary<string, string> Cambios);

        private sealed record TipoAEmitir(string Codigo, bool Fiscal, string Nombre);

        private sealed partial record TalonariosArmados(
            short Boca,
            bool BocaPedida,
            bool BocaNueva,
            int Cantidad,
            int HeredanNumero,
            List<string> SinLetra,
            List<string> YaTenian,
            List<ComprobanteLetraNecesariaDTO> Letras);
    
        /// <summary>
        /// Formats a flag as the same SI/NO text that Bandera accepts back.
        /// </summary>
        private static string SiNo(bool valor) => valor ? "SI" : "NO";

        /// <summary>Un sí/no escrito como SI, S, TRUE, 1 o NO, N, FALSE, 0.</summary>
        private static string Bandera(string valor, Action<bool> poner)
        {
            // Null input is treated as empty and so gets the error message.
            var v = (valor ?? string.Empty).Trim().ToUpperInvariant();
            // Also accepts the accented SÍ and -1 as yes; anything else calls poner with nothing
            // and returns the message.
            if (v is "SI" or "SÍ" or "S" or "TRUE" or "1" or "-1") { poner(true); return null; }
            if (v is "NO" or "N" or "FALSE" or "0") { poner(false); return null; }
            return "Va SI o NO.";
        }

        private static string Signo(string valor, Action<string> poner)
        {
            var v = (valor ?? string.Empty).Trim();
            // Only a bare + or - after trimming is accepted; the setter runs only then.
            if (v is not ("+" or "-")) return "El signo es + o -.";
            poner(v);
            return null;
        }

        /// <summary>Cada campo editable como se lee del tipo, para comparar y mostrar.</summary>
        private static Dictionary<string, string> camposSql(ComprobanteTipoDTO dto)
            => CamposEditables.ToDictionary(c => c.Key, c => c.Value.Leer(dto), StringComparer.OrdinalIgnoreCase);
    }
}
