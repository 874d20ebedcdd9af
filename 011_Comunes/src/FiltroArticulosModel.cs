/*
 * Holds a set of optional query criteria as plain settable properties with no logic. Nullable
 * members stay null when a caller does not set them, while non-nullable short, int and bool
 * members start at zero or false unless given an initialiser.
 */
using System;
using System.Collections.Generic;

public class FiltroArticulosModel
{
    public string? CODI { get; set; }
    public short? RUBR { get; set; }
    public short? SUBR { get; set; }
    public short? MARC { get; set; }
    public short? MODE { get; set; }
    public DateTime? FECH { get; set; }
    public short? DEPOSITO { get; set; }
    /// <summary>
    /// DEPOSITOS can hold several values next to the single DEPOSITO, and the two are set
    /// independently of each other.
    /// </summary>
    public List<short>? DEPOSITOS { get; set; }
    public int? PROV { get; set; }
    public short? VALU { get; set; }
    public short? MONE { get; set; }
    public short? NLIS { get; set; }
    public string? DESCRI { get; set; }
    public short TDESCUE { get; set; }
    public short PERVTA { get; set; }
    public short NOMUELIS { get; set; }
    public short V_MSTK { get; set; }
    public int CLI_DTOS { get; set; }
    public short TPRODUC { get; set; }
    public int SOLOAPTOWEB { get; set; }
    public bool INCLUIR_NOWEB { get; set; }
    public bool ES_COMPRAS { get; set; }
    public int AUBICAR { get; set; }
    public List<string>? CODARTS { get; set; }
    /// <summary>
    /// TIENEIMG and NUEVAIMG start at 2 instead of the type default, so a new instance never holds
    /// zero here unless a caller assigns it.
    /// </summary>
    public short TIENEIMG { get; set; } = 2;
    public short NUEVAIMG { get; set; } = 2;
    /// <summary>
    /// These are nullable but start at 0, so they are null only when a caller sets null explicitly.
    /// </summary>
    public short? ESLIQUI { get; set; } = 0;
    public short? SOLODES { get; set; } = 0;
    public short? NOVEDADES { get; set; } = 0;
    public int? ATRIB_NUM { get; set; }
    public int? ATRIB_OPCION { get; set; }
    public int Rid { get; set; }
    public bool? SoloCodart { get; set; }
    public bool? ConResultado { get; set; }
    public bool? SoloNuevos { get; set; }
    public bool? ConFoto { get; set; }
    public bool? OfertaDelPeriodo { get; set; }
    public bool? EsPromocion { get; set; }
    public List<string>? Cod1List { get; set; }
    public List<string>? Cod2List { get; set; }
}
