namespace QuataTia.DTOs.Agenda;

public static class AutomatizacionPlantillas
{
    /// <summary>
    /// Template codes are stored as text; renaming a value breaks saved automations.
    /// </summary>
    public const string Cubo = "CUBO";
    public const string Informe = "INFORME";
    public const string ChequesTerceros = "CHEQ3";
    public const string ChequesPropios = "CHEQP";
    public const string CertificadoArca = "CERTARCA";
    public const string Combinado = "COMBINADO";
    public const string LimiteCredito = "LIMITE";
    public const string CaePendiente = "CAEPEND";
    public const string AlertaCubo = "ALERTACUBO";
    public const string Cumpleanos = "CUMPLE";
    public const string Libre = "LIBRE";
    public const string MiDia = "MIDIA";
    public const string UsuariosSinUso = "USRSINUSO";
    public const string CrmSinRespuesta = "CRMSINRESP";
    public const string CrmResumenSoporte = "CRMRESUMEN";
    public const string EstadoCuenta = "ESTADOCTA";
    public const string Vigia = "VIGIA";
    public const string Selrovik = "SELROVIK";
}

/// <summary>De dónde sale un valor de un parámetro del Binding. ParametrosJson guarda las
/// entradas en orden, de forma paralela con ParametrosBinding — por eso los formularios
/// listan los parámetros del Binding en su ORDEN, no mezclados con las entradas que se
/// pueden sumar al vuelo.</summary>
public enum AutomatizacionValorEntrada
{
    PorDefecto = 0,
    DesdePeriodo = 1,
    HastaPeriodo = 2,
    Fijo = 3,
    // El destinatario de la campaña, solo al probar.
    Destinatario = 4,
    /// <summary>
    /// Like Destinatario, this value applies only when testing.
    /// </summary>
    DestinatarioCodigo = 5
}

/// <summary>A quién se dirige una corrida.</summary>
public enum AutomatizacionAudiencia
{
    Mails = 0,
    // Sin audiencia masiva: sólo los mails escritos.
    Ninguna = Mails,
    Clientes = 1,
    Proveedores = 2,
    Vendedores = 3,
    // Los usuarios (la tabla de Cuentas.Usuarios).
    Usuarios = 4
}

/// <summary>Formato del archivo que genera el binding Informe: PDF o Excel. Cubo no pasa
/// por acá: su formato de mail (XLSX/…) vive en la plantilla, como hasta ahora.</summary>
public enum AutomatizacionFormato
{
    Pdf = 0,
    Excel = 1
}
