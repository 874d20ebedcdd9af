using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static Comunes.FuncionesComunes;

using System.Text;

namespace SabioAPI.Services.Esquema;

/// <summary>
/// Genera el archivo de clases a partir de un DataSet con el esquema de la base de datos.
/// </summary>
public static class GeneradorDataObjects
{
  /// <summary>
  /// Objetivos soportados por la generación paramétrica.
  /// </summary>
  private enum Lenguaje
  {
    CSharp,
    NN,
    Sistema
  }

  /// <summary>
  /// Genera clases C# con el mismo contrato de propiedades y sintaxis usado por Sabio.
  /// </summary>
  public static string Generar(DataSet ds)
  {
    var salida = new StringBuilder();
    salida.Append("using System;\nusing System.Data;\nusing static Comunes.FuncionesComunes;\nusing SylaVel;\n\n");

    var columnas = Filas(ds, "Columns").ToList();
    var primarias = Filas(ds, "PrimaryKeys").ToList();
    var foraneas = Filas(ds, "ForeignKeyColumns").ToList();

    foreach (var tabla in Filas(ds, "Tables").Where(r => Texto(r, "TABLE_TYPE") == "TABLE"))
    {
      var nombre = Texto(tabla, "TABLE_NAME");
      salida.Append(Clase(
        nombre,
        Texto(tabla, "DESCRIPTION"),
        columnas.Where(c => Texto(c, "TABLE_NAME") == nombre.ToUpperInvariant()).ToList(),
        primarias.Where(c => Texto(c, "TABLE_NAME") == nombre.ToUpperInvariant()).ToList(),
        foraneas.Where(c => Texto(c, "TABLE_NAME") == nombre.ToUpperInvariant()).ToList()));
    }

    return salida.ToString();
  }

  private static string Clase(string tabla, string descripcion, List<DataRow> columnas,
                              List<DataRow> pks, List<DataRow> fks)
  {
    var salida = new StringBuilder();
    var nombreTabla = tabla.ToUpperInvariant();

    if (descripcion.Trim() != "")
    {
      salida.Append($"/// <summary>\n/// Entidad que representa la tabla {nombreTabla}\n/// </summary>\n/// <remarks>\n");
      foreach (var linea in descripcion.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
        if (linea.Trim() != "") salida.Append($"/// {linea.Trim()}\n");
      salida.Append("/// </remarks>\n");
    }

    salida.Append($"public class {nombreTabla} : Tabla\n{{\n  //Atributos Publicos:\n");
    foreach (var c in columnas)
    {
      var dicc = Texto(c, "DESCRIPTION").Trim();
      var desc = Extrae(dicc, "DES");
      if (desc.Trim() != "")
      {
        salida.Append("  /// <summary>\n");
        for (var resto = desc; resto.Length > 0;)
        {
          var corte = Math.Min(80, resto.Length);
          if (corte < resto.Length)
          {
            var espacio = resto[..corte].LastIndexOf(' ');
            if (espacio > 0) corte = espacio;
          }
          salida.Append("  /// ").Append(resto[..corte].Trim()).Append('\n');
          resto = corte >= resto.Length ? "" : resto[corte..].Trim();
        }
        salida.Append("  /// </summary>\n");
      }
      salida.Append($"  public {Tipo(c, dicc, Lenguaje.CSharp)} {Nombre(c)}_ {{ get; set; }}\n");
    }

    salida.Append("\n  public override void SetTable()\n  {\n    //Borro todos los registros de la tabla:\n    Rows.Clear();\n");
    salida.Append("    //Creo un row con los datos de los atributos:\n    DataRow r = NewRow();\n");
    foreach (var col in columnas)
    {
      var dicc = Texto(col, "DESCRIPTION").Trim();
      var longitud = Entero(col, "COLUMN_SIZE");
      salida.Append(Tipo(col, dicc, Lenguaje.CSharp) == "string" && longitud != 0
        ? $"    r[\"{Nombre(col)}\"] = Left({Nombre(col)}_, {Texto(col, "COLUMN_SIZE")});\n"
        : $"    r[\"{Nombre(col)}\"] = {Nombre(col)}_;\n");
    }

    salida.Append("\n    Rows.Add(r);\n  }\n");
    salida.Append("\n  public override void SetProperty(DataRow r)\n  {\n    //Trato de pasar los campos a los atributos del objeto:\n");
    salida.Append("    try\n    {\n      if (r == null) r = Rows[0];\n");
    foreach (var col in columnas)
    {
      var dicc = Texto(col, "DESCRIPTION").Trim();
      salida.Append($"      {Nombre(col)}_ = NN{Tipo(col, dicc, Lenguaje.NN).Replace("[]", "")}(r[\"{Nombre(col)}\"]);\n");
    }
    salida.Append("    }\n    catch (Exception)\n    {\n    }\n  }\n\n");

    salida.Append($"  public {nombreTabla}(Entorno ENr) : base(ENr)\n  {{\n    Nueva();\n  }}\n\n");
    salida.Append($"  private void Nueva()\n  {{\n    TableName = \"{nombreTabla}\";\n\n    //Creo la definición de las columnas de la tabla:\n    DataColumn c;\n");
    foreach (var col in columnas)
    {
      var dicc = Texto(col, "DESCRIPTION").Trim();
      var nombre = Nombre(col);
      salida.Append($"    c = Columns.Add(\"{nombre}\", Type.GetType(\"System.{Tipo(col, dicc, Lenguaje.Sistema).Replace("()", "[]")}\"));\n");
      salida.Append($"    c.Caption = \"{Titulo(dicc, nombre)}\";\n");
      if (Tipo(col, dicc, Lenguaje.CSharp) == "string")
      {
        salida.Append($"    c.MaxLength = {Texto(col, "COLUMN_SIZE")};\n");
        salida.Append($"    {nombre}_ = \"\";\n");
      }
      if (!Booleano(col, "IS_NULLABLE")) salida.Append("    c.AllowDBNull = false;\n");

      foreach (var pk in pks)
      {
        var esPk = Texto(col, "COLUMN_NAME") == Texto(pk, "COLUMN_NAME") &&
                   Texto(col, "COLUMN_DATA_TYPE") is "integer" or "bigint" or "smallint";
        if (!esPk) continue;
        var generador = GeneradorDeTabla(tabla, dicc);
        if (generador != "Proximo")
          salida.Append($"    Columns[\"{nombre}\"].ExtendedProperties.Add(\"PK->GENERADOR\", \"{generador}\");\n");
      }
    }
    salida.Append('\n');

    if (pks.Count > 0)
    {
      salida.Append($"    //Defino la clave primaria:\n    DataColumn[] pk = new DataColumn[{pks.Count}];\n");
      for (var i = 0; i < pks.Count; i++)
        salida.Append($"    pk[{i}] = Columns[\"{Texto(pks[i], "COLUMN_NAME").ToUpperInvariant()}\"];\n");
      salida.Append("    PrimaryKey = pk;\n\n");
    }

    salida.Append("    //Defino las foraneas si hay:\n");
    foreach (var fk in fks)
      salida.Append($"    Columns[\"{Texto(fk, "COLUMN_NAME").ToUpperInvariant()}\"].ExtendedProperties.Add(\"FK->{Texto(fk, "REFERENCED_TABLE_NAME").ToUpperInvariant()}\", \"{Texto(fk, "REFERENCED_COLUMN_NAME").ToUpperInvariant()}\");\n");
    salida.Append("\n  }\n\n}\n\n");
    return salida.ToString();
  }

  private static string Tipo(DataRow c, string dicc, Lenguaje lenguaje)
  {
    var boole = Extrae(dicc, "TIP").ToUpperInvariant() == "BOOLEAN";
    return Texto(c, "COLUMN_DATA_TYPE") switch
    {
      "array" => "Array",
      "bigint" => lenguaje == Lenguaje.CSharp ? "long" : "Int64",
      "blob" => lenguaje == Lenguaje.CSharp ? "byte[]" : (lenguaje == Lenguaje.Sistema ? "Byte[]" : "Byte"),
      "char" or "varchar" or "blob sub_type 1" => lenguaje == Lenguaje.CSharp ? "string" : "String",
      "date" or "timestamp" => "DateTime",
      "decimal" or "numeric" => lenguaje == Lenguaje.CSharp ? "decimal" : "Decimal",
      "double precision" => lenguaje == Lenguaje.CSharp ? "double" : "Double",
      "float" => lenguaje == Lenguaje.CSharp ? "float" : "Single",
      "integer" => lenguaje == Lenguaje.CSharp ? "int" : "Int32",
      "smallint" => boole ? (lenguaje == Lenguaje.CSharp ? "bool" : "Boolean") :
                            (lenguaje == Lenguaje.CSharp ? "short" : "Int16"),
      "time" => "TimeSpan",
      _ => "Error"
    };
  }

  internal static string Titulo(string dicc, string campo)
  {
    var titulo = Extrae(dicc, "LBL");
    return titulo != "" ? titulo : campo switch
    {
      "NUMERO" => "Número",
      "DESCRI" => "Descripción",
      "CODART" or "CODIGO" => "Código",
      "OBSERV" => "Observación",
      "NUMINT" or "NROINT" or "PKNUME" => "Nro.Interno",
      "UNINEG" => "U.Negocio",
      "DEPOSI" => "Depósito",
      "PTOVTA" => "Pto.Vta.",
      "ASIENT" => "Asiento",
      "REGLON" => "Renglón",
      "CODCOM" or "COMPRO" => "Comprobante",
      "NUMMON" => "Moneda",
      "ESROOT" => "Supervisor",
      "DOMICI" => "Domicilio",
      "TELEFO" => "Teléfono",
      "LOCALI" => "Localidad",
      "ACTIVI" => "Actividad",
      "REPRES" => "Representante",
      "ABREVI" => "Abreviatura",
      "ESFIJO" => "Es fijo",
      "FORMUL" => "Fórmula",
      "SUSPEN" => "Suspendido",
      "CANTID" => "Cantidad",
      "EMPLEA" => "Empleado",
      "FECDES" => "F.Desde",
      "FECHAS" => "F.Hasta",
      "ANO" => "Año",
      "MES" => "Mes",
      "VERSIO" => "Versión",
      "EMPRES" => "Empresa",
      "DECLAR" => "DDJJ",
      "CATEGO" => "Categoría",
      "FECALT" => "F.Alta",
      "PROVIN" => "Provincia",
      "CODPOS" => "C.Postal",
      "NUMVEH" => "Vehículo",
      "NUMTRA" => "Transporte",
      "NUMCHO" => "Chofer",
      "CTACTE" => "Cta.Cte.",
      "FECTAR" => "Fecha Tara",
      "HORTAR" => "Hora Tara",
      "FECBRU" => "Fecha Bruto",
      "HORBRU" => "Hora Bruto",
      "ANULAD" => "Anulado",
      "ALICUO" => "Alícuota",
      "LABEL" => "Etiqueta",
      _ => Proper(campo)
    };
  }

  public static string GeneradorDeTabla(string tabla, string dicc)
  {
    var gen = Extrae(dicc, "GEN");
    if (gen != "") return gen;
    switch (tabla)
    {
      case "ASIENTOS": return "GEN_ASI";
      case "CUENTAS": return "GEN_CTA";
      case "LOGS": return "GEN_LOG";
      case "DETRETENCIONES": return "GEN_DRE";
      case "CUPONES": return "GEN_CUP";
      case "DETRETMOV": return "GEN_DRM";
      case "CHEQUES3": return "GEN_CHE";
      case "DETRETDINAMICAS": return "GEN_RET";
      case "ESTILOIMPRESION": return "GEN_ESI";
      case "MOV_ARTICULOS": return "GEN_NUM_MOV_ARTICULOS";
      case "DET_MOV_ARTICULOS": return "GEN_NUM_DET_MOV_ARTICULOS";
      case "MOVNOCONTABLES": return "GEN_NOCON";
      case "DETMOVNOCONART": return "GEN_DETMOVNOCONART";
      case "IMAGENES": return "GEN_IMG";
      case "TRANSPORTES": return "GEN_TRA";
      case "SERIALES": return "GEN_SERIALES";
      case "MOVOBRAS": return "GEN_MOB";
      case "REGLASCOMPRO": return "GEN_REGLASCOMPRO";
      case "MOVTRANSPORTE": return "GEN_MTR";
      case "RMA": return "GEN_RMA";
      case "MOVCAJAS": return "GEN_NROCAJ";
      case "TRANSACCIONES": return "GEN_TRANSACCIONES";
      case "BW_EVENTOS": return "GEN_BW_EVENTOS";
      case "F_ENVIOS": return "GEN_F_ENVIOS";
      case "EMPLEADOS":
      case "DECLARACIONES":
      case "CODIGOS_X_EMPLEADOS":
      case "DECLARACIONES_X_EMPLEADOS": return "GEN_" + tabla;
      case "ARTICULOS_MELI_EVENTS": return "GEN_MELI_EVENTS";
      case "CONTABLES_PROVISORIOS": return "GEN_PROV";
      case "CONTABLES_PROVISORIOS_IMG": return "GEN_PROV_IMG";
      default: return "Proximo";
    }
  }

  public static string Extrae(string dicc, string marca)
  {
    if (dicc == "") return "";
    marca = marca.Trim() + ":";
    foreach (var linea in dicc.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
      if (linea.Trim().StartsWith(marca, StringComparison.Ordinal)) return linea.Replace(marca, "").Trim();
    return "";
  }

  private static string Nombre(DataRow c) => Texto(c, "COLUMN_NAME").ToUpperInvariant();
  private static IEnumerable<DataRow> Filas(DataSet ds, string tabla) =>
    ds.Tables.Contains(tabla) ? ds.Tables[tabla].Rows.Cast<DataRow>() : Array.Empty<DataRow>();

  private static string Texto(DataRow r, string columna) =>
    r.Table.Columns.Contains(columna) && r[columna] is not null and not DBNull
      ? Convert.ToString(r[columna], System.Globalization.CultureInfo.InvariantCulture)!.Trim()
      : "";

  private static int Entero(DataRow r, string columna) =>
    int.TryParse(Texto(r, columna), out var valor) ? valor : 0;

  private static bool Booleano(DataRow r, string columna) =>
    Texto(r, columna).ToLowerInvariant() is "true" or "1";
}
