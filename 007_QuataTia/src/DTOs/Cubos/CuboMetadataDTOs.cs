using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Cubos;

/// <summary>
/// Rol que el diseñador le da a una columna de resultado.
/// Auto=0 conserva el comportamiento anterior: las de texto hacen de eje
/// (filtro y "Agrupar por") y el resto queda disponible para medir.
/// </summary>
public enum CuboRolColumna
{
    /// <summary>
    /// New roles must keep Auto at 0 so existing columns keep their behaviour.
    /// </summary>
    Auto = 0,
    Dimension = 1,
    Oculta = 2
}

public enum CuboFormatoColumna
{
    Auto = 0,
    Entero = 1,
    Decimal = 2,
    Moneda = 3,
    Porcentaje = 4
}

/// <summary>Tipo de campo abstracto del cubo, decidido por la columna de la fuente (rol Auto).</summary>
public enum CuboTipoCampo
{
    Texto = 0,
    Entero = 1,
    Numero = 2,
    Fecha = 3,
    FechaNivel = 4
}

public enum PivotAgregado
{
    Suma = 0,
    Cantidad = 1,
    Distintos = 2,
    Minimo = 3,
    Maximo = 4,
    Promedio = 5,
    Mediana = 6,
    /// <summary>
    /// Calculada takes no aggregate over the source; it is computed.
    /// </summary>
    Calculada = 7
}

/// <summary>Cómo mostrar un valor calculado ("mostrar como").</summary>
public enum PivotMostrarComo
{
    /// <summary>
    /// Values are persisted in saved pivots, so add new ones at the end.
    /// </summary>
    Valor = 0,
    PctTotalGeneral = 1,
    PctTotalFila = 2,
    PctTotalColumna = 3,
    PctPadre = 4,
    DiferenciaAnterior = 5,
    PctDiferenciaAnterior = 6,
    Acumulado = 7,
    Ranking = 8,
    AnioAnterior = 9,
    DiferenciaAnioAnterior = 10,
    PctAnioAnterior = 11
}

public enum PivotFormatoValor
{
    Auto = 0,
    Numero = 1,
    Entero = 2,
    Porcentaje = 3
}

/// <summary>Estilo del formato condicional sobre un valor del pivot.</summary>
public enum PivotTipoFormato
{
    Barras = 0,
    Escala = 1,
    Semaforo = 2
}

public enum PivotTipoColumna
{
    Miembro = 0,
    Subtotal = 1,
    Total = 2
}

/// <summary>
/// Nivel de una advertencia de la colección de encabezado. Info por compatibilidad,
/// Aviso para sospechas confirmables y Error cuando impide colectar.
/// </summary>
public enum CuboRevisionNivel
{
    /// <summary>
    /// Only Error stops collection.
    /// </summary>
    Info = 0,
    Aviso = 1,
    Error = 2
}

/// <summary>
/// Período que el diseñador sugiere usar como filtro al abrir el preview.
/// </summary>
public enum CuboPeriodoSugerido
{
    /// <summary>
    /// Ninguno opens the preview with no period filter.
    /// </summary>
    Ninguno = 0,
    Hoy = 1,
    MesEnCurso = 2,
    MesAnterior = 3,
    Ultimos30Dias = 4,
    AnioEnCurso = 5,
    Ultimos12Meses = 6,
    AnioAnterior = 7
}
