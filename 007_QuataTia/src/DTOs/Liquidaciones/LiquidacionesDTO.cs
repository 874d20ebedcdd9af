/*
 * Two plain data carriers with no logic: a configuration record that extends ResponseModelDTO, and
 * a reference pair made of an Asient number and a Reglon number. On a new instance the string
 * members hold empty strings, Letra holds "A" and Alicuotas holds an empty list. Only IvaFijo and
 * ErrorConfiguracion can stay null.
 */
namespace QuataTia.DTOs.Liquidaciones;

using QuataTia.DTOs.DTOModels;

public class LiquiConfiguracionDTO : ResponseModelDTO
{
    public string UseCase { get; set; } = string.Empty;
    public string Formulario { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public string NombresNegocios { get; set; } = string.Empty;
    public bool ConCae { get; set; }
    public List<decimal> Alicuotas { get; set; } = new();
    /// <summary>
    /// IvaFijo is nullable, so "not set" stays distinct from zero. IvaCero is a plain decimal and
    /// reads 0 when unset.
    /// </summary>
    public decimal? IvaFijo { get; set; }
    public decimal IvaCero { get; set; }
    public string Compro1 { get; set; } = string.Empty;
    public string Compro2 { get; set; } = string.Empty;
    public string Compro3 { get; set; } = string.Empty;
    public int CtaCte { get; set; }
    public string NombreCtaCte { get; set; } = string.Empty;
    public short Boca { get; set; }
    public string Letra { get; set; } = "A";
    public decimal ComisionDefault { get; set; }
    public bool PuedeExcluir { get; set; }
    public bool InformaPercepciones { get; set; }
    public bool InformaPercepIibb { get; set; }
    public bool InformaPercepMunicipal { get; set; }
    public string? ErrorConfiguracion { get; set; }
    public int Asiento { get; set; }
    /// <summary>
    /// Desde, Hasta and RemitosDesde are non-nullable DateTime values, so any left unassigned hold
    /// DateTime.MinValue rather than null.
    /// </summary>
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public DateTime RemitosDesde { get; set; }
}

public class LiquiLineaVentaRefDTO
{
    public int Asient { get; set; }
    public short Reglon { get; set; }
}
