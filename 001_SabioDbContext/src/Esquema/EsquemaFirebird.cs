using System;
using System.Collections.Generic;
using System.Reflection;

namespace SabioDbContext.Esquema;

/// <summary>Snapshot INMUTABLE del esquema Firebird.</summary>
public static class EsquemaFirebird
{
	/// <summary>
	/// Each entry pairs a domain name with the SQL type it resolves to, so a column declared on a
	/// domain can be compared by its real type. Note that TO_VARCHAR3 maps to CHAR(3), not VARCHAR,
	/// so the name alone does not give the type; keep the definition authoritative when comparing.
	/// The array is exposed only as IReadOnlyList, which stops callers from adding entries,
	/// although a cast back to the array could still replace elements in place.
	/// </summary>
	public static readonly IReadOnlyList<(String Nombre, String Definicion)> Dominios = new[] { ("MONTOS", "NUMERIC(15,4)"), ("MONTOS6", "NUMERIC(18,6)"), ("PORCENTAJES", "NUMERIC(6,2)"), ("TASAS", "NUMERIC(7,6)"), ("TO_DATE", "DATE"), ("TO_FLOAT", "FLOAT"), ("TO_INTEGER", "INTEGER"), ("TO_SMALLINT", "SMALLINT"), ("TO_VARCHAR10", "VARCHAR(10)"), ("TO_VARCHAR100", "VARCHAR(100)"), ("TO_VARCHAR20", "VARCHAR(20)"), ("TO_VARCHAR3", "CHAR(3)"), ("TO_VARCHAR40", "VARCHAR(40)") };
	/// <summary>
	/// Names are kept upper-case as Firebird stores unquoted identifiers, so lookups against
	/// catalog names should compare in that form. The list mixes a GEN_ prefix with a _GEN suffix
	/// and a bare NGEN, so no pattern can rebuild it and every generator must be listed by name.
	/// The order is alphabetical rather than meaningful, so new entries can be inserted anywhere
	/// without changing behaviour.
	/// </summary>
	public static readonly IReadOnlyList<String> Generadores = new[] { "ARCHIVOSIMP_NUMERO_GEN", "CAMPOSIMP_NUMERO_GEN", "DETIMPORTACIONES_NUMERO_GEN", "GEN_ASI", "GEN_B2B_EVENTOS", "GEN_B2B_SESIONES", "GEN_CAE_REQUEST", "GEN_CHE", "GEN_CHKCALIDAD", "GEN_CHKCONTROL", "GEN_CONTRATOS", "GEN_CRM_CLICS_ANUNCIOS", "GEN_CTA", "GEN_CUP", "GEN_DETCOMPXNOCONART", "GEN_DETMOVNOCONART", "GEN_DETMOVPRECIOS", "GEN_DETPLANCOMISION", "GEN_DETPLANES_PRO", "GEN_DET_CHKCALIDAD", "GEN_DET_CHKCONTROL", "GEN_DET_CONCEPTOSOR", "GEN_DET_CONTRATOS", "GEN_DET_ENCUESTAOR", "GEN_DET_ESTADOSOR", "GEN_DET_FALLASOR", "GEN_DET_REPUESTOSOR", "GEN_DRE", "GEN_DRM", "GEN_ESI", "GEN_FAE_ART_PARAM", "GEN_FAE_BOLSAS", "GEN_FAE_CAJAS", "GEN_FAE_DESPOSTE", "GEN_FAE_DESP_DET", "GEN_FAE_DIAS_ENT", "GEN_FAE_DISTRIB", "GEN_FAE_DIST_DET", "GEN_FAE_FACTURAS", "GEN_FAE_FACT_DET", "GEN_FAE_FAENAS", "GEN_FAE_FRACC", "GEN_FAE_MEDIAS", "GEN_FAE_PARAM", "GEN_FAE_PEDIDOS", "GEN_FAE_PED_STOCK", "GEN_FAE_PLAN_FAENA", "GEN_FAE_RESUMEN", "GEN_FAE_SEMANAS", "GEN_FAE_SIMUL", "GEN_FAE_STOCK_SEM", "GEN_FAE_SUC_PARAM", "GEN_FAE_TROPAS", "GEN_FAE_TROZADO", "GEN_GALICIA", "GEN_HORAS", "GEN_IBIS_CUENTAS", "GEN_IMG", "GEN_IMPLEMENTACIONES", "GEN_IMPL_EVENTOS", "GEN_LOG", "GEN_MELI_EVENTS", "GEN_MOB", "GEN_MOVPRECIOS", "GEN_MOVPRECIOS_ARC", "GEN_MTR", "GEN_NOCON", "GEN_NROCAJ", "GEN_NROSDESPACHOS", "GEN_NROSERIES", "GEN_NUM_DET_MOV_ARTICULOS", "GEN_NUM_MOV_ARTICULOS", "GEN_ORDEN_REPARACION", "GEN_ORD_REP", "GEN_PESAJES", "GEN_PROV", "GEN_PROV_IMG", "GEN_REGLASCOMPRO", "GEN_RET", "GEN_RMA", "GEN_SEGUIMIENTOSOR", "GEN_SERIALES", "GEN_TERCERIZACIONESOR", "GEN_TRA", "GEN_TRANSACCIONES", "GEN_VERSIONES", "GEN_VISITAS", "GEN_VISITAS_MOV", "IMPORTACIONES_NUMERO_GEN", "NGEN" };
}

/// <summary>Columna fisica de la tabla.</summary>
/// <param name="Nombre">RDB$FIELD_NAME (upper-case).</param>
/// <param name="TipoFirebird">Tipo SQL canonico (ej. VARCHAR(10), DECIMAL(12,2), INTEGER).</param>
/// <param name="NoNula">true si NOT NULL en fisico.</param>
/// <param name="Defecto">Expresion DEFAULT cruda (sin el prefijo DEFAULT) o null.</param>
/// <param name="Descripcion">RDB$DESCRIPTION o null.</param>
/// <param name="Propiedad">Property CLR coincidente por nombre (case-insensitive) o null si la columna no esta mapeada.</param>
public sealed record ColumnaFisica(String Nombre, String TipoFirebird, Boolean NoNula, String? Defecto, String? Descripcion, PropertyInfo? Propiedad);

/// <summary>Clave foranea fisica (RDB$RELATION_CONSTRAINTS con TYPE='FK').</summary>
public sealed record ClaveForaneaFisica(String Nombre, IReadOnlyList<String> Columnas, String TablaReferida, IReadOnlyList<String> ColumnasReferidas, String AlBorrar, String AlActualizar, String? Indice);

/// <summary>Clave unica fisica (RDB$RELATION_CONSTRAINTS con TYPE='UNIQUE').</summary>
public sealed record ClaveUnicaFisica(String Nombre, IReadOnlyList<String> Columnas, String Indice);

/// <summary>Indice fisico (RDB$INDICES).</summary>
/// <param name="Expresion">Expresion computacional fisica cuando es INDEX COMPUTED BY, si no null.</param>
public sealed record IndiceFisico(String Nombre, IReadOnlyList<String> Columnas, Boolean Unico, Boolean Descendente, Boolean Inactivo, String? Expresion);

/// <summary>Check constraint fisico (RDB$RELATION_CONSTRAINTS TYPE='CHECK' + RDB$CHECK_CONSTRAINTS).</summary>
/// <param name="Condicion">Cuerpo de la condicion SIN la palabra CHECK ni parentesis externo (ej: NUMERO_IDE >= 0 AND NUMERO_IDE &lt;= 9).</param>
public sealed record ChequeoFisico(String Nombre, String Condicion);
