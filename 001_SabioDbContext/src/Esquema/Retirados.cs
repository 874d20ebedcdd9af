/*
 * Holds two fixed name sets, one for tables and one for other database objects, each built with an
 * ordinal case-insensitive comparer, so a lookup such as Contains("cash_flow") matches the entry
 * CASH_FLOW.
 */
namespace SabioDbContext.Esquema;

/// <summary>
/// Las tablas y los objetos que la base todavía tiene pero que SabioDbContext ya no usa.
/// </summary>
public static class Retirados
{
    /// <summary>
    /// Typed as IReadOnlySet, so callers can test membership but cannot add or remove names through
    /// this field, and being static readonly the reference cannot be swapped either.
    /// </summary>
    public static readonly IReadOnlySet<string> Tablas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "AVANCEXPROYECTO",
        "CASH_FLOW",
        "CHKCALIDAD",
        "CHKRECEPCION",
        "COLECTOR_DE_STOCK",
        "COMUNICACIONES",
        "CONCEPTOSOR",
        "CUENTAS_X_USUARIO",
        "CURRENTPC",
        "DETCALIDADOR",
        "DETCOMPXNOCONART",
        "DETCOMPXSTK",
        "DETCONCEPTOSOR",
        "DETENCUESTAOR",
        "DETESTILOSIMPRESION",
        "DETPAGOSCUOTAS",
        "DETPLANCUOTAS",
        "DETPLANESXNOCON",
        "DETPLANESXSTK",
        "DETRECEPCIONOR",
        "DET_COLECTOR",
        "EMPRESAORIGEN",
        "ENCUESTAOR",
        "EQUIVALENCIAS",
        "EQUIXMODELO",
        "ESTADOSRMA",
        "ESTADOSRMAPRO",
        "ESTADOS_PLANES_PRO",
        "ESTADOS_PRE",
        "ESTADOS_PROYECTOS",
        "INTERNACIONAL",
        "MONTOS_X_CUENTA",
        "MOVESTADOSDES",
        "MOVPROYECTOSNOCONTABLES",
        "MOVRMA",
        "MOVRMAPRO",
        "PLANCUOTAS",
        "SECTORES",
        "SEGUIMIENTOOR",
        "SUBPRODUCTOS",
        "TIPOMENSAJES",
        "TIPOSARANCELES",
        "TIPOSCODBARRA",
        "TIPOS_PROYECTOS",
        "VENCIMIENTOS_X_VTA",
    };

    /// <summary>
    /// Names other than tables, each starting with P_ or V_ here; with the same comparer, two
    /// entries that differ only in case would collapse silently into one, since HashSet.Add returns
    /// false instead of throwing.
    /// </summary>
    public static readonly IReadOnlySet<string> Objetos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "P_CUOTASAPLICA",
        "P_ORDREP_1",
        "P_PROYECTOS_2",
        "P_RANKING_ORDREP_1",
        "P_RENTA_1",
        "P_RENTA_2",
        "P_RMA_1",
        "V_A_PLAN_1",
        "V_CHK_CALIDAD",
        "V_CHK_RECEPCION",
        "V_DETPLAN_1",
        "V_PLANES_PRO_1",
        "P_2BASES_VENTAS_NEGOCIO",
        "P_3BASES_CONTAB",
        "P_RENTA_RETAIL",
        "P_SALDO_MOV_CASH",
    };
}
