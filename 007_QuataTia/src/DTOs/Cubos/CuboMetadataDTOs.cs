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
    Referencia = 1,
    Oculta = 2,
    Clave = Referencia, Ignorar = Oculta
}

public enum CuboFormatoColumna
{
    Auto = 0,
    Entero = 1,
    Numero = 2,
    Moneda = 3,
    Porcentaje = 4
}

/// <summary>Tipo de campo abstracto del cubo, decidido por la columna de la fuente (rol Auto).</summary>
public enum CuboTipoCampo
{
    Dimension = 0,
    Concepto = 1,
    Medida = 2,
    Fecha = 3,
    NivelFecha = 4,
    SoloFecha = Fecha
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
    Calculada = 7,
    // Nombres con que lo leen el esquema, el motor y el formato de diseño guardado
    Sum = Suma, Count = Cantidad, CantidadRegistros = Cantidad, Contar = Cantidad,
    CountDisticts = Distintos, CantidadDistintos = Distintos,
    Min = Minimo, Max = Maximo, Average = Promedio, Median = Mediana,
    StoredFormula = Calculada, Formula = Calculada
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
    PctAnioAnterior = 11,
    MovingAverage = 12,
    MovingSum = 13,
    // Nombres con que lo leen el esquema y el motor del pivot
    Default = Valor, Normal = Valor, Ninguno = Valor,
    PorcentajeTotal = PctTotalGeneral, PorcentajeValorColumna = PctTotalFila, PorcentajeValorFila = PctTotalColumna,
    PorcentajeValorNodoColumna = PctPadre, VarMesActualVsAnterior = DiferenciaAnterior, DifferenceOf = DiferenciaAnterior,
    VarMesActualVsAnteriorPorcentaje = PctDiferenciaAnterior, RunningTotal = Acumulado, Rank = Ranking, RankComp = Ranking,
    AnioAnteriorValor = AnioAnterior, AnioAnteriorDiferencia = DiferenciaAnioAnterior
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
    Hoja = 0,
    Subtotal = 1,
    Total = 2,
    Normal = Hoja, Dimension = Hoja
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
    AnioAnterior = 7,
    Todo = Ninguno, SinSugerencia = Ninguno, AñoEnCurso = AnioEnCurso, AñoAnterior = AnioAnterior
}
