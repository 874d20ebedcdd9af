namespace QuataTia.DTOs.Contabilidad;

/// <summary>
/// Cómo se saldan las cuentas de resultados al cierre de un ejercicio.
/// Fijo para toda la instalación ([Finanzas].[Ejercicios] ModoCierre).
/// </summary>
public enum ModoCierreEjercicio
{
    /// <summary>Acumula el resultado en su cuenta de patrimonio (5.3.1.03).</summary>
    Resultado = 1,

    /// <summary>Distribuye las utilidades en el impuesto a las ganancias.</summary>
    Cierre = 2,

    /// <summary>The name the closing service uses for <see cref="Cierre"/>.</summary>
    Completo = Cierre
}
