namespace QuataTia.Calculators;

/// <summary>
/// Espejo de <c>LlamadaIndividual.ObtenerReglaXCategoria(int idCategoria, short lista, string compro, short? deposito, short valuac, string? nroma)</c>.
/// Parsea <c>StrListaDeArticulosXCategoriasClientesConReglas</c>:
/// <code>
/// $"{c.Id_CATEGORIA}:{c.LISTA}:{c.COMPRO}:{c.DEPOSITO}:{c.VALUAC}" // 5 campos
/// $"{c.Id_CATEGORIA}:{c.LISTA}:{c.COMPRO}:{c.DEPOSITO}:{c.VALUAC}:{c.NROMA}" // 6 campos
/// </code>
/// Reglas:
///  - <c>partes[0]</c> = id de categoría del cliente (entero).
///  - <c>partes[1]</c> = lista, se acepta si <c>short.TryParse &amp;&amp; &gt; 0</c>.
///  - <c>partes[2]</c> = compro (texto), se acepta si no es vacío (<c>Trim</c>).
///  - <c>partes[3]</c> = depósito, se acepta y queda forzado cuando <c>short.TryParse &gt; 0</c>;
///    caso contrario se mantiene el depósito default.
///  - <c>partes[4]</c> = valuación, se acepta si <c>short.TryParse</c> (puede ser 0).
///  - <c>partes[5]</c> = nroma, string que se acepta tal cual si no es vacío.
/// </summary>
public static class ReglaXCategoriaHelper
{
    private const char SeparadorReglas = ';';
    private const char SeparadorCampos = ':';

    /// <summary>
    /// Calcula los efectivos de catálogo: si hay una regla para la categoría del cliente, sus campos
    /// pisan los defaults; si no, se devuelven los defaults.
    /// </summary>
    public static ParametrosCatalogoEfectivos Resolver(
        string reglaXCategoria,
        short? categoriaCliente,
        short listaDefault,
        string comproDefault,
        short? depositoDefault,
        short valuacDefault,
        string nroReporteDefault = null)
    {
        var fallback = new ParametrosCatalogoEfectivos
        {
            Lista = listaDefault,
            Compro = comproDefault,
            Deposito = depositoDefault,
            Valuac = valuacDefault,
            DepositoForzadoPorRegla = false,
            NroReporte = nroReporteDefault,
        };
        // A blank rule string, or a category that is null, zero or negative, skips parsing and
        // returns the defaults.
        if (string.IsNullOrWhiteSpace(reglaXCategoria) || !categoriaCliente.HasValue || categoriaCliente.Value <= 0)
            return fallback;

        foreach (string raw in reglaXCategoria.Split(SeparadorReglas, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] partes = raw.Split(SeparadorCampos);
            // Entries whose category does not parse are skipped instead of failing the whole
            // string.
            if (partes.Length == 0 || !short.TryParse(partes[0].Trim(), out short categoria))
                continue;
            // Only the first entry that matches counts; later duplicates for the same category are
            // ignored.
            if (categoria != categoriaCliente.Value)
                continue;

            short lista = listaDefault;
            string compro = comproDefault;
            short? deposito = depositoDefault;
            bool depositoForzado = false;
            short valuac = valuacDefault;
            string nroMa = nroReporteDefault;

            // A list value of zero, a negative value or one that does not parse keeps the default
            // list.
            if (partes.Length > 1 && short.TryParse(partes[1].Trim(), out short lista1) && lista1 > 0)
                lista = lista1;

            if (partes.Length > 2 && !string.IsNullOrWhiteSpace(partes[2]))
                compro = partes[2].Trim();

            // Only a positive depot overrides the default and marks it as forced; a depot of 0
            // leaves the default depot and the flag false.
            if (partes.Length > 3 && short.TryParse(partes[3].Trim(), out short deposi1) && deposi1 > 0)
            {
                deposito = deposi1;
                depositoForzado = true;
            }

            // Unlike the list, a valuation of 0 is accepted whenever it parses.
            if (partes.Length > 4 && short.TryParse(partes[4].Trim(), out short valuac1))
                valuac = valuac1;

            if (partes.Length > 5 && !string.IsNullOrWhiteSpace(partes[5]))
                nroMa = partes[5].Trim();

            return new ParametrosCatalogoEfectivos
            {
                Lista = lista,
                Compro = compro,
                Deposito = deposito,
                Valuac = valuac,
                DepositoForzadoPorRegla = depositoForzado,
                NroReporte = nroMa,
            };
        }

        return fallback;
    }
}
