/*
 * Builds the text sheet for one account from a CuentaRadiografiaDTO. It writes a heading with the
 * name and internal number, a bullet list with the type, the optional fields, the limit and the
 * voucher count, then a portal line and an optional warnings section. Optional text fields are
 * left out when they are blank, but the type, limit, count and portal status always appear.
 */
using System.Text;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Armado del texto de la ficha de una cuenta, para que todas las herramientas que
/// la muestran hablen igual.</summary>
internal static class CuentasTexto
{
    public static string Ficha(CuentaRadiografiaDTO f)
    {
        var sb = new StringBuilder();
        sb.Append("## ").Append(f.Nombre).Append(" (#").Append(f.NumInt).Append(")\n\n");

        sb.Append("- Tipo: ").Append(f.Tipo).Append(" (#").Append(f.TipoNumero).Append(')');
        // Only EsDeudor decides which of the two phrases follows the type.
        sb.Append(f.EsDeudor ? " · deudor: factura y puede entrar al portal" : " · no deudor");
        sb.Append('\n');

        if (!string.IsNullOrWhiteSpace(f.Denominacion))
            sb.Append("- Razón social: ").Append(f.Denominacion).Append('\n');
        if (!string.IsNullOrWhiteSpace(f.Cuit))
            sb.Append("- CUIT: ").Append(f.Cuit).Append('\n');
        if (!string.IsNullOrWhiteSpace(f.CondicionIva))
            sb.Append("- IVA: ").Append(f.CondicionIva).Append('\n');
        if (!string.IsNullOrWhiteSpace(f.Vendedor))
            sb.Append("- Vendedor: ").Append(f.Vendedor).Append('\n');
        if (!string.IsNullOrWhiteSpace(f.Localidad))
            sb.Append("- Localidad: ").Append(f.Localidad).Append('\n');

        // N2 uses the current culture, so 15000 prints as 15,000.00 under en-US and as 15.000,00
        // under es-AR.
        sb.Append("- Límite de cuenta: ").Append(f.LimiteCuenta.ToString("N2")).Append('\n');
        sb.Append("- Comprobantes: ").Append(f.Movimientos);
        // The date of the last voucher is added only when the DTO has one. Otherwise the line
        // shows just the count.
        if (f.UltimoMovimiento is { } u)
            sb.Append(" (último el ").Append(u.ToString("dd/MM/yyyy")).Append(')');
        sb.Append('\n');

        sb.Append("\nPortal: ");
        // The portal branch prints Mail and PlantillaWeb. Only the template is skipped when it is
        // blank.
        if (f.EntraAlPortal)
        {
            sb.Append("entra con ").Append(f.Mail);
            if (!string.IsNullOrWhiteSpace(f.PlantillaWeb))
                sb.Append(", heredando permisos de ").Append(f.PlantillaWeb);
            sb.Append(".\n");
        }
        else
        {
            // The reason for no portal access is printed as given, with no blank check.
            sb.Append("NO entra — ").Append(f.MotivoSinPortal).Append(".\n");
        }

        // The warnings section is written only when there is at least one warning, with one bullet
        // per warning.
        if (f.Avisos.Count > 0)
        {
            sb.Append("\nOjo:\n");
            foreach (var a in f.Avisos)
                sb.Append("- ").Append(a).Append('\n');
        }

        return sb.ToString();
    }
}
