/*
 * Turns a comma-separated key=value parameter string into an immutable set of typed settings for
 * the settlement use case. Desde has Leer build a case-insensitive dictionary and reads each key
 * through Texto, Entero, Numero or Lista. It then puts defaults in place of missing, empty or zero
 * values, and some of those defaults depend on whether the form is the consignment one. The
 * setters are private init, so Desde is the only way to fill an instance, and EsConsig and
 * InformaPercepciones are computed from the stored values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SabioAPI.SabioIA.Services;

namespace SabioAPI.Services.Liquidaciones
{
    /// <summary>
    /// Los parámetros del caso de uso de liquidaciones, ya leídos y tipados. El formulario distingue
    /// consignación de no consignación.
    /// </summary>
    public sealed class LiquiCasoDeUso
    {
        public const string FormConsig = "frmLiquiConsig";
        public const string FormNoConsig = "frmLiquiNoConsig";

        public string UseCase { get; private init; } = string.Empty;
        public string Formulario { get; private init; } = string.Empty;
        /// <summary>Los códigos de negocio (Negocios=1;9 → [1,9]); por defecto 1;9.</summary>
        public List<int> Negocios { get; private init; } = new();
        /// <summary>Letra del comprobante; por defecto A.</summary>
        public string Letra { get; private init; } = "A";
        public string Compro1 { get; private init; } = string.Empty;
        public string Compro2 { get; private init; } = string.Empty;
        public List<string> Compro3 { get; private init; } = new();
        public string CodArt { get; private init; } = string.Empty;
        public int PorIva { get; private init; }
        public bool ConCae { get; private init; }
        public short Boca { get; private init; }
        public int CtaCte { get; private init; }
        /// <summary>Puntos de venta (PtosVtas=1;6).</summary>
        public List<int> PtosVtas { get; private init; } = new();
        public decimal MinComisi { get; private init; }
        public decimal PorcenMas { get; private init; }
        /// <summary>TipPro; vacío → 6;7;8 en consignación, 1 si no.</summary>
        public List<int> TipPro { get; private init; } = new();
        /// <summary>PuedeExcluir: por defecto true.</summary>
        public bool PuedeExcluir { get; private init; }
        public decimal IvaCero { get; private init; }
        public int Asiento { get; private init; }
        public int ConPerIBr { get; private init; }
        public int ConPerIBr2 { get; private init; }
        public int ConPerMun { get; private init; }
        /// <summary>
        /// ¿Hay percepciones para informar? En consignación también cuenta ConPerIBr2.
        /// </summary>
        public bool InformaPercepciones
        {
            get
            {
                // With only ConPerIBr2 set, for example ConPerIBr2=5, this is true for the
                // consignment form and false for the other one.
                return EsConsig
                    ? ConPerIBr != 0 || ConPerIBr2 != 0 || ConPerMun != 0
                    : ConPerIBr != 0 || ConPerMun != 0;
            }
        }
        /// <summary>
        /// Exact comparison is enough because Desde always stores one of the two constants,
        /// whatever casing the caller used.
        /// </summary>
        public bool EsConsig => Formulario == FormConsig;

        /// <summary>
        /// Lee los parámetros (clave=valor separados por coma, listas con ';') y aplica los valores por defecto:
        /// letra 'A', comprobantes NLP/CLP/RVF;RF2;RF3, artículo RENDICION, cuenta 1, negocios 1;9, comisión
        /// mínima 7, porcentaje 3 y TipPro 6;7;8 en consignación o 1 si no.
        /// </summary>
        public static LiquiCasoDeUso Desde(string useCase, string formulario, string parame)
        {
            var p = Leer(parame);
            // Any other form name, including null, is treated as non-consignment.
            var esConsig = string.Equals(formulario, FormConsig, StringComparison.OrdinalIgnoreCase);

            var compro1 = Texto(p, "Compro1");
            var compro2 = Texto(p, "Compro2");
            var compro3 = Texto(p, "Compro3");
            var codArt = Texto(p, "CodArt");
            // A missing or zero CtaCte becomes 1 below. Entero truncates decimals, so "2.9" gives
            // 2, and a value outside the int range throws when cast.
            var ctaCte = Entero(p, "CtaCte", 0);
            var boca = (short)Entero(p, "Boca", 1);
            var letra = Texto(p, "Letra");

            var negocios = Lista(Texto(p, "Negocios"));
            // An explicit 0 is replaced by 3. MinComisi keeps an explicit 0 and falls back to 7
            // only when the value is missing, empty or unparseable.
            var porcenMas = Numero(p, "PorcenMas", 3.00m);
            var conCae = Texto(p, "ConCAE");
            // A list holding only 0 counts as empty: "TipPro=0" gives [6,7,8] in consignment and
            // [1] otherwise.
            var tipPro = Lista(Texto(p, "TipPro"));
            var puedeExcluir = Texto(p, "PuedeExcluir");
            // An absent or empty ConCAE or PuedeExcluir means true, and any other text is judged
            // by ParameParser.EsVerdadero. PtosVtas has no default and stays empty when not given.
            var caso = new LiquiCasoDeUso
            {
                UseCase = useCase,
                Formulario = esConsig ? FormConsig : FormNoConsig,
                Negocios = negocios.Count > 0 ? negocios : new List<int> { 1, 9 },
                Letra = letra == "" ? "A" : letra,
                Compro1 = compro1 == "" ? "NLP" : compro1,
                Compro2 = compro2 == "" ? "CLP" : compro2,
                Compro3 = ListaTexto(compro3 == "" ? "RVF;RF2;RF3" : compro3),
                CodArt = codArt == "" ? "RENDICION" : codArt,
                CtaCte = ctaCte == 0 ? 1 : ctaCte,
                MinComisi = Numero(p, "MinComisi", 7.00m),
                PorcenMas = porcenMas == 0 ? 3.00m : porcenMas,
                PorIva = Entero(p, "PorIva", 1),
                ConCae = conCae == "" || ParameParser.EsVerdadero(conCae),
                Boca = boca == 0 ? (short)1 : boca,
                PtosVtas = Lista(Texto(p, "PtosVtas")),
                TipPro = tipPro.Count > 0 && !(tipPro.Count == 1 && tipPro[0] == 0)
                    ? tipPro
                    : (esConsig ? new List<int> { 6, 7, 8 } : new List<int> { 1 }),
                PuedeExcluir = puedeExcluir == "" || ParameParser.EsVerdadero(puedeExcluir),
                IvaCero = Numero(p, "IVACero", 0m),
                Asiento = Entero(p, "Asiento", 0),
                ConPerIBr = Entero(p, "ConPerIBr", 0),
                ConPerIBr2 = Entero(p, "ConPerIBr2", 0),
                ConPerMun = Entero(p, "ConPerMun", 0),
            };
            return caso;
        }

        private static Dictionary<string, string> Leer(string parame)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(parame))
            {
                return d;
            }
            // Pairs are split on every comma, so no value can hold a comma. Items without '=' or
            // starting with '=' are skipped.
            foreach (var item in parame.Split(','))
            {
                var i = item.IndexOf('=');
                if (i > 0)
                {
                    var k = item.Substring(0, i).Trim();
                    if (k != "")
                    {
                        // A later duplicate key overwrites an earlier one. The value keeps
                        // everything after the first '=', so "A=b=c" stores "b=c".
                        d[k] = item.Substring(i + 1).Trim();
                    }
                }
            }
            return d;
        }

        private static string Texto(Dictionary<string, string> p, string clave)
        {
            return p.TryGetValue(clave, out var v) ? v : string.Empty;
        }

        private static int Entero(Dictionary<string, string> p, string clave, int defecto)
        {
            // Parsing as decimal accepts "3.0" and truncates it. A missing, empty or unparseable
            // value returns the default.
            return p.TryGetValue(clave, out var v) && decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? (int)n : defecto;
        }

        private static decimal Numero(Dictionary<string, string> p, string clave, decimal defecto)
        {
            if (!p.TryGetValue(clave, out var v) || v == "")
            {
                return defecto;
            }
            return decimal.TryParse(v.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : defecto;
        }

        private static List<int> Lista(string texto)
        {
            // Entries that are not integers become 0 instead of being dropped, so "1;x" gives
            // [1,0].
            return ListaTexto(texto).Select(t => int.TryParse(t, out var n) ? n : 0).ToList();
        }

        private static List<string> ListaTexto(string texto)
        {
            // Entries are trimmed and blanks removed, so "RVF; ;RF2" gives [RVF, RF2], and an
            // empty text gives an empty list.
            return texto.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }
}
