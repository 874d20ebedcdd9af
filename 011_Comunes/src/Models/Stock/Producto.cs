/*
 * A wide flat row of ints, shorts, decimals, strings, bools and dates, plus a list of
 * UnidadProducto entries. Only DESCRI, MONTO and DESCUE carry EsVisible. MONTO and DESCUE also
 * share the N2 format and the display name Precio.
 */
using System.Collections.Generic;
using Comunes;
using NetStandard.Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models.Stock
{
    public class Producto
    {
        /// <summary>
        /// CODART has a Display name but no EsVisible, unlike DESCRI below it.
        /// </summary>
        [Display(Name = "Código")]
        public string CODART { get; set; }

        [Display(Name = "Descripción")]
        [EsVisible]
        public string DESCRI { get; set; }
        public int RUBRO { get; set; }
        public string NOMRUB { get; set; }
        public string TOOLTIP_TITLE_TEXT { get; set; }
        public int SUBRUB { get; set; }
        public string NOMSUB { get; set; }

        public int MARCA { get; set; }
        public string NOMMAR { get; set; }
        public int MODELO { get; set;}
        public string NOMMOD { get; set; }
        public int UBICAC { get; set; }
        public string NOMUBI { get; set; }

        public decimal STKEGR { get; set; }
        public decimal STKING { get; set; }
        public decimal STKREA { get; set; }
        public decimal STKFIS { get; set; }
        public decimal STKDIS { get; set; }
        /// <summary>
        /// EN_LIQUI is a short, not a bool, like FACSINST and MERCTRANS further down, so values
        /// other than 0 and 1 can be stored.
        /// </summary>
        public short EN_LIQUI { get; set; }
        public decimal PRELIS { get; set; }
        public string CODBAR { get; set; }
        public string CODABR { get; set; }
        public int TIPPRO { get; set; }
        public string NOMTIP { get; set; }
        public string OBSERV { get; set; }
        public int MUESTK { get; set; }
        public int PERFIL { get; set; }
        public int UNIDAD { get; set; }
        /// <summary>
        /// FECALT is non-nullable, so a row that never sets it reads as DateTime.MinValue.
        /// </summary>
        public DateTime FECALT { get; set; }
        public int TIPMOV { get; set; }
        public int MONEDA { get; set; }
        public decimal COSREP { get; set; }
        public decimal PORUTI { get; set; }
        public string STRUTI { get; set; }
        public decimal IVA { get; set; }
        public int NIVMIN { get; set; }
        public int NIVREP { get; set; }
        public int NIVOPT { get; set; }
        public string PULIST { get; set; }
        /// <summary>
        /// N2 prints two decimals with group separators; in the en-US culture, 1234.5 shows as
        /// 1,234.50.
        /// </summary>
        [DisplayFormat(DataFormatString = "N2")]
        [Display(Name = "Precio")]
        [EsVisible]
        public decimal MONTO { get; set; }
        public decimal MONTOFINAL { get; set; }
        public int GTACOM { get; set; }
        public int GTAVTA { get; set; }
        public decimal PREIVA { get; set; }
        public int VTA30D { get; set; }
        public string UNIMED { get; set; }
        public decimal STKVIR { get; set; }
        public string PRESEN { get; set; }
        public string STRDES { get; set; }
        /// <summary>
        /// DESCUE reuses MONTO's display name and format, so both columns carry the label Precio.
        /// </summary>
        [DisplayFormat(DataFormatString = "N2")]
        [Display(Name = "Precio")]
        [EsVisible]
        public decimal DESCUE { get; set; }
        public string NOMDES { get; set; }
        public string COLORDES { get; set; }
        public decimal BONI { get; set; }
        public decimal BENEFI { get; set; }
        public decimal PRECIO { get; set; }
        public string MINIMOS { get; set; }
        public decimal FUSIONADO { get; set; }
        public string STRNOFUS { get; set; }
        public int DISING { get; set; }
        public decimal KG { get; set; }
        public int WOOID { get; set; }

        /// <summary>
        /// NUMIMG has a Display name but no EsVisible; its size, NUMIMG_SIZE below, is a long.
        /// </summary>
        [Display(Name = "Imagen")]
        public int NUMIMG { get; set; }

        public decimal PVP { get; set; }
        public decimal STOCKS { get; set; }
        public decimal PRECIOSINIVA { get; set; }
        public decimal PRECIOCONIVA { get; set; }
        public int NIVEL_DESTACADO { get; set; }
        public long NUMIMG_SIZE { get; set; }

        /// <summary>
        /// UNIVTA is the only nullable int here, so an unset value stays null rather than zero.
        /// </summary>
        public int? UNIVTA { get; set; }

        /// <summary>
        /// COINCIDENCIA_EXACTA and FotoSinPrecio are the only bools, and both start false.
        /// </summary>
        public bool COINCIDENCIA_EXACTA { get; set; }
        /// <summary>
        /// CADENATRM starts empty rather than null, unlike every other string property in the
        /// class.
        /// </summary>
        public string CADENATRM { get; set; } = string.Empty;
        public bool FotoSinPrecio { get; set; }
        public string DESLAR { get; set; }
        public string PROVPART { get; set; }
        public decimal STKCALC { get; set; }
        public decimal STOCK_P { get; set; }
        public short FACSINST { get; set; }
        public short MERCTRANS { get; set; }
        /// <summary>
        /// Las unidades de venta del artículo, cada una con su precio (lo completa el cálculo de precios).
        /// </summary>
        public List<UnidadProducto> Unidades { get; set; } = new();


    }
}
