namespace SabioAPI.Services.Domain;

/// <summary>
/// Códigos de comprobante con que la cuenta corriente separa lo que debe la cuenta de lo que
/// paga, como los usa CrmCobrosService para el saldo vencido: las facturas y notas de débito
/// (familias FAC y NDB, con sus códigos canónicos FA y ND) y el recibo (REC, el que toma el CRM
/// cuando no se eligió otro).
/// </summary>
public static class CajaCuentaCorrienteServicio
{
    public static readonly string[] CodigosFactura = ["FA", "FAC", "ND", "NDB"];

    public static readonly string[] CodigosCobro = ["REC"];
}
