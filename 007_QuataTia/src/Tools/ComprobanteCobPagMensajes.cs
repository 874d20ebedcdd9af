/*
 * Holds the fixed Spanish texts shown to users when saving a collection or payment voucher fails.
 * It also has four builders for messages that embed a value. Being const, the strings are copied
 * into every caller when compiled. The builders format their argument with the current culture.
 */
namespace QuataTia.Tools;

/// <summary>
/// Textos de validación de negocio (en español), adaptados del legacy VB.NET.
/// Reglas de negocio en el idioma del dominio (REGLAS_NEGOCIO_LEGACY.md §13.3).
/// </summary>
public static class ComprobanteCobPagMensajes
{
    /// <summary>
    /// Also used as the fallback text of ComprobanteCobPagExcepcionUsuario when it receives a null
    /// message.
    /// </summary>
    public const string ErrorGenericoGrabacion =
        "No se pudo grabar el comprobante. Intente nuevamente.";

    public const string AliasNoDisponible =
        "No se pudo identificar la empresa. Vuelva a iniciar sesión.";

    public const string CuentaRequerida =
        "Debe seleccionar una cuenta.";

    public const string MontoTotalCero =
        "Imposible grabar total en cero.";

    public const string MediosRequeridos =
        "Debe ingresar al menos un medio de pago.";

    public const string MediosMenorAplicado =
        "Verifique la suma de valores es menor al monto total aplicado.";

    public const string MediosDistintoMonto =
        "Verifique la suma de valores es diferente al monto a aplicar.";

    public const string ResponsableNoDeterminado =
        "No se pudo determinar el usuario responsable del comprobante.";

    public const string CuentaNoEncontrada =
        "La cuenta seleccionada no existe.";

    public const string TalonarioNoEncontrado =
        "No se encontró talonario para este comprobante.";

    /// <summary>
    /// The stated pattern is four digits, a hyphen and eight digits; nothing in this class checks
    /// it.
    /// </summary>
    public const string NumeroManualRequerido =
        "Ingrese el número con formato 0000-00000000.";

    public const string NumeroManualDuplicado =
        "Ya existe un comprobante con ese número.";

    public const string CajaCerrada =
        "Se ha cerrado la caja elegida.";

    public const string TurnoCajaInvalido =
        "El turno de caja no es válido.";

    public const string SinPermisoCaja =
        "No tiene permiso para operar en esta caja.";

    public const string CuentaFueraCartera =
        "La cuenta no pertenece a su cartera.";

    public const string ChequeIncompleto =
        "Verifique datos del cheque incompletos.";

    public const string TransferenciaIncompleta =
        "Verifique datos de la transferencia incompletos.";

    public const string AplicadoNegativo =
        "El monto aplicado no puede ser negativo.";

    public const string ComproRecargoInvalido =
        "Verifique el comprobante de recargo configurado.";

    public const string ComproDescuentoInvalido =
        "Verifique el comprobante de descuento configurado.";

    public const string NoAceptaAplicaciones =
        "Este comprobante no admite aplicaciones.";

    public const string AplicadoSuperaSaldo =
        "El importe aplicado supera el saldo pendiente.";

    public const string CuentaCajaEfectivo =
        "Debe elegir cuenta de caja para el efectivo.";

    public const string CuentaTransferencia =
        "Verifique la cuenta bancaria de la transferencia.";

    public const string AsientoDesbalanceado =
        "El asiento no balancea. Revise la plantilla de autoasiento.";

    public const string RetencionSinPlantilla =
        "Falta plantilla de autoasiento para retenciones.";

    public const string ImagenInvalida =
        "La imagen adjunta no es válida.";

    public const string ProvisorioNoPendiente =
        "El provisorio ya fue aplicado o anulado.";

    public const string FechaMayorHoy =
        "No se permite una fecha mayor a la del día.";

    public const string FechaMenorHoy =
        "No se permite una fecha menor a la del día.";

    /// <summary>
    /// N2 prints two decimals with the current culture's group separator; 1234.5 becomes "1,234.50"
    /// under an English culture.
    /// </summary>
    public static string MontoLimite(decimal limite) =>
        $"No debe superar el monto límite de {limite:N2}.";

    public static string SaldoComprobanteCambiado(string referencia) =>
        $"El saldo del comprobante {referencia} ha cambiado.";

    /// <summary>
    /// The date prints day, month and four-digit year in that order, and the slashes follow the
    /// culture's date separator.
    /// </summary>
    public static string ChequeFechaVencimiento(DateTime fechaMinima) =>
        $"Verifique fecha del cheque: no puede ser anterior a {fechaMinima:dd/MM/yyyy}.";

    /// <summary>
    /// The account number is interpolated as is, with no formatting.
    /// </summary>
    public static string CuentaMadreInexistente(int numer1) =>
        $"Cuenta madre {numer1} inexistente.";
}
