/*
 * One register row for a CUIT, holding address, jurisdiction, rates, exemption and regime ranges,
 * validity dates, publication date, batch and agreement numbers. Most register values are kept as
 * the raw strings they arrive in, with only some fields typed.
 */
namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMPadronIibbItemDTO
{
    /// <summary>
    /// The rate appears three ways: ALICUO as a nullable decimal, ALICUOTA as text and Alic as a
    /// non-nullable decimal; nothing here keeps them consistent.
    /// </summary>
    public decimal? ALICUO { get; set; }
    public string ALICUOTA { get; set; } = string.Empty;
    public string ALI_MONOT { get; set; } = string.Empty;
    public decimal Alic { get; set; }
    public string? CAMBIO { get; set; }
    public string CARACTER { get; set; } = string.Empty;
    /// <summary>
    /// COEF_MULT is text while CoefDist is a decimal.
    /// </summary>
    public string COEF_MULT { get; set; } = string.Empty;
    public string CP { get; set; } = string.Empty;
    public string CUIT { get; set; } = string.Empty;
    public int Codigo { get; set; }
    public decimal CoefDist { get; set; }
    public string DEPTO { get; set; } = string.Empty;
    public string DIRECCION { get; set; } = string.Empty;
    public string ESTADO { get; set; } = string.Empty;
    public string EXEN_CANT { get; set; } = string.Empty;
    /// <summary>
    /// EXEN_DESDE, EXEN_HASTA, REG_DESDE, REG_HASTA, FECHADES and FECHAHST are strings, not dates,
    /// unlike FECPUB, FecCoVig, VIGDSD and VIGHST.
    /// </summary>
    public string EXEN_DESDE { get; set; } = string.Empty;
    public string EXEN_HASTA { get; set; } = string.Empty;
    public string EXEN_PORC { get; set; } = string.Empty;
    public string EXEN_REFE { get; set; } = string.Empty;
    public string FECHADES { get; set; } = string.Empty;
    public string FECHAHST { get; set; } = string.Empty;
    public DateTime? FECPUB { get; set; }
    /// <summary>
    /// FecCoVig and VIGDSD are non-nullable, so an unset row shows DateTime.MinValue; FECPUB and
    /// VIGHST are nullable and may have no value at all.
    /// </summary>
    public DateTime FecCoVig { get; set; }
    /// <summary>
    /// ID_CAJA and ID_CENTRAL are nullable ints paired with the text fields N_CAJA and N_CENTRAL.
    /// </summary>
    public int? ID_CAJA { get; set; }
    public int? ID_CENTRAL { get; set; }
    public int? IIBBCodigo { get; set; }
    public int JURISD { get; set; }
    public string LIM_EXEN { get; set; } = string.Empty;
    public string LOCALIDAD { get; set; } = string.Empty;
    public string NOMB_FANTA { get; set; } = string.Empty;
    public string NUMCALLE { get; set; } = string.Empty;
    public string N_CAJA { get; set; } = string.Empty;
    public string N_CENTRAL { get; set; } = string.Empty;
    public int NroConvenio { get; set; }
    public int NroLote { get; set; }
    public string PISO { get; set; } = string.Empty;
    public string PROVINCIA { get; set; } = string.Empty;
    public string? REGIME { get; set; }
    public string REG_COMUN { get; set; } = string.Empty;
    public string REG_DESDE { get; set; } = string.Empty;
    public string REG_HASTA { get; set; } = string.Empty;
    public string? SUJETO { get; set; }
    public string? TIPCON { get; set; }
    public string TIPO { get; set; } = string.Empty;
    public string? TipoIibbDescri { get; set; }
    public DateTime VIGDSD { get; set; }
    public DateTime? VIGHST { get; set; }
    public string ZONA { get; set; } = string.Empty;
}
