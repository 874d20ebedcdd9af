// Stand-in for the WSPCI client's message types (AFIP/ARCA taxpayer-register SOAP web service, padrón A5): only the members the code uses.
namespace WSPCI;

public class getPersona_v2Response { public personaReturn personaReturn { get; set; } }

public class personaReturn
{
    public datosGenerales datosGenerales { get; set; }
    public datosMonotributo datosMonotributo { get; set; }
    public datosRegimenGeneral datosRegimenGeneral { get; set; }
    public errorConstancia errorConstancia { get; set; }
    public errorMonotributo errorMonotributo { get; set; }
    public errorRegimenGeneral errorRegimenGeneral { get; set; }
}

public class datosGenerales
{
    public string apellido { get; set; }
    public string nombre { get; set; }
    public string razonSocial { get; set; }
    public string estadoClave { get; set; }
    public domicilio domicilioFiscal { get; set; }
    public caracterizacion[] caracterizacion { get; set; }
}

public class domicilio
{
    public string direccion { get; set; }
    public string codPostal { get; set; }
    public string localidad { get; set; }
    public string descripcionProvincia { get; set; }
}

public class caracterizacion
{
    public int idCaracterizacion { get; set; }
    public string descripcionCaracterizacion { get; set; }
    public int periodo { get; set; }
    public bool periodoSpecified { get; set; }
}

/// <summary>
/// This type has no members here, while the generated padrón type carries data, so only whether
/// datosMonotributo is null can be checked through this stub.
/// </summary>
public class datosMonotributo { }

public class datosRegimenGeneral
{
    public actividad[] actividad { get; set; }
    public impuesto[] impuesto { get; set; }
    public regimen[] regimen { get; set; }
}

public class actividad { public string descripcionActividad { get; set; } }
public class impuesto { public int idImpuesto { get; set; } public string descripcionImpuesto { get; set; } }
public class regimen { public string descripcionRegimen { get; set; } }

public class errorConstancia { public string[] error { get; set; } }
public class errorMonotributo { public string[] error { get; set; } }
public class errorRegimenGeneral { public string[] error { get; set; } }
