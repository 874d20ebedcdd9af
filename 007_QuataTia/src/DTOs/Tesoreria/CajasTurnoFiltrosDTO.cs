namespace QuataTia.DTOs.Tesoreria;

/// <summary>
/// Filtros de la pantalla "Cajas de turno" (<c>/tesoreria/cajas</c>). El
/// desde/hasta viene directo del selector de fechas de la pantalla.
/// </summary>
public class CajasTurnoFiltrosDTO
{
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }

    /// <summary>
    /// Solo turnos abiertos. Por defecto arranca en true.
    /// </summary>
    public bool Abiertas { get; set; } = true;

    /// <summary>
    /// Solo turnos cerrados. Por defecto arranca en false.
    /// </summary>
    public bool Cerradas { get; set; }

    /// <summary>
    /// Todos los turnos del período, abiertos y cerrados.
    /// </summary>
    public bool Todas { get; set; }

    /// <summary>
    /// No default; starts false.
    /// </summary>
    public bool Historico { get; set; }

    /// <summary>
    /// Caja (KmovcaFc.NumCaj). 0 = todas.
    /// </summary>
    public short Caja { get; set; }

    /// <summary>
    /// Usuario de la caja (KmovcaFc.NumUsu). 0 = todos.
    /// </summary>
    public short Usuario { get; set; }

    /// <summary>
    /// Cero = no filtra.
    /// </summary>
    public int SinMone2 { get; set; }

    /// <summary>
    /// Cero = no filtra.
    /// </summary>
    public int SinCtaCte { get; set; }

    /// <summary>
    /// Cero = no filtra.
    /// </summary>
    public int SinPropios { get; set; }

    /// <summary>
    /// Otras monedas que no sean pesos. 1 (por defecto) = exige que haya otras
    /// monedas no cero; 0 = no filtra.
    /// </summary>
    public int SinOtras { get; set; } = 1;
}

/// <summary>
/// Una fila de la grilla de "Cajas de turno".
/// </summary>
public class CajasTurnoFilaDTO
{
    public int NroMov { get; set; }

    /// <summary>
    /// Usuario de la caja.
    /// </summary>
    public short NumUsu { get; set; }

    /// <summary>
    /// Número de la caja.
    /// </summary>
    public short NumCaj { get; set; }

    /// <summary>
    /// Nombre del usuario.
    /// </summary>
    public string NomUsu { get; set; } = string.Empty;

    /// <summary>
    /// Nombre de la caja.
    /// </summary>
    public string NomCaj { get; set; } = string.Empty;

    public DateTime FecApe { get; set; }

    /// <summary>
    /// NULL cuando está abierta.
    /// </summary>
    public DateTime? FecCie { get; set; }

    public decimal Mone1 { get; set; }

    public decimal Mone2 { get; set; }

    /// <summary>Suma de todo lo que no es DolBco/DolHas/EurBco/EurHas.</summary>
    public decimal Otras { get; set; }

    public decimal Cheque { get; set; }

    public decimal TarCre { get; set; }

    public decimal Tranfe { get; set; }

    public decimal CtaCte { get; set; }

    public decimal ChePro { get; set; }

    /// <summary>Suma en memoria del desglose de arriba.</summary>
    public decimal TotVen => Mone1 + Mone2 + Otras + Cheque + TarCre + Tranfe + CtaCte + ChePro;

    public bool Arqueo { get; set; }

    public string Apertura { get; set; } = string.Empty;

    public string Cierre { get; set; } = string.Empty;
}
