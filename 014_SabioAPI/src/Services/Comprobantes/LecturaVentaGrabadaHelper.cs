using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Interpreta cómo vienen grabados los precios e impuestos internos de los comprobantes de venta,
/// para poder mostrarlos de manera uniforme.
/// </summary>
internal static class LecturaVentaGrabadaHelper
{
    /// <summary>
    /// Para cada titular indica si la operación discrimina IVA, mirando la condición de IVA de su
    /// cuenta.
    /// </summary>
    /// <remarks>
    /// Discrimina si la condición de IVA es la 1 o si la condición está marcada para discriminar IVA.
    /// </remarks>
    public static async Task<Dictionary<int, bool>> DiscriminaIvaAsync(
        SabioDbContext.SabioDbContext db,
        IEnumerable<int> titulares)
    {
        // Zero and negative holders are ignored and duplicates removed before querying; an empty
        // result then skips the database entirely.
        var ids = titulares.Where(t => t > 0).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<int, bool>();

        var cuentas = await db.Cuentas.AsNoTracking()
            .Where(c => ids.Contains(c.Numint))
            .Select(c => new { c.Numint, c.Regiva })
            .ToListAsync();

        // The whole set of VAT conditions flagged for itemising is loaded once, so each account is
        // then checked in memory.
        var conDisiva = (await db.Regiva.AsNoTracking()
                .Where(r => r.Disiva == true)
                .Select(r => r.Numero)
                .ToListAsync())
            .ToHashSet();

        // Holders with no matching account are absent from the result, so callers must handle a
        // missing key.
        return cuentas.ToDictionary(c => c.Numint, c => c.Regiva == 1 || conDisiva.Contains(c.Regiva));
    }

    /// <summary>
    /// A quién representa el comprobante: el titular, o — si no lo tiene — la cuenta corriente.
    /// </summary>
    public static int Titular(SabioDbContext.MovcontablesModel m)
        => m.Numtit > 0 ? m.Numtit : m.Ctacte;

    /// <summary>
    /// Interpreta los totales y los renglones de un comprobante de venta para mostrarlo de manera
    /// uniforme.
    /// </summary>
    /// <param name="discriminaIva">
    /// Si la operación separa neto e IVA (<see cref="DiscriminaIvaAsync"/>). Si discrimina, el precio
    /// se muestra tal como está grabado.
    /// </param>
    public static Lectura Armar(
        SabioDbContext.MovcontablesModel cab,
        IReadOnlyCollection<SabioDbContext.DetmovcontablesModel> renglones,
        bool discriminaIva)
    {
        // ¿El precio de los renglones llega con IVA incluido? Sólo se mira si la operación no
        // discrimina IVA.
        var precioPantallaConIva = !discriminaIva && PreuniGrabadoConIva(cab, renglones);

        // Si la operación no discrimina IVA y el precio llega sin él, hay que sumárselo para
        // mostrarlo.
        var impintEmbebido = !discriminaIva && !precioPantallaConIva;

        //Obtenemos el impuesto interno unitario de cada renglón
        var (unitario, esPorc) = ImpintPorRenglon(cab, renglones, impintEmbebido);

        //Armamos la lectura y la retornamos
        return new Lectura(
            SumarIva: impintEmbebido,
            PrecioConIvaGrabado: precioPantallaConIva,
            ImpintUnitario: unitario,
            ImpintEsPorcentaje: esPorc
        );
    }

    /// <summary>
    /// Decide si el precio de los renglones llega con IVA incluido comparando la suma de los
    /// renglones con el total del comprobante sin IVA y con IVA.
    /// </summary>
    private static bool PreuniGrabadoConIva(
        SabioDbContext.MovcontablesModel cab,
        IReadOnlyCollection<SabioDbContext.DetmovcontablesModel> renglones)
    {
        // With no line carrying a VAT rate, the prices cannot include VAT, so no comparison is
        // made.
        if (!renglones.Any(d => (d.Iva ?? 0) != 0))
            return false;

        var pordes = cab.Pordes ?? 0;
        // Each line is reduced by its own discount percentage and then by the receipt-wide
        // discount percentage, the same way for every line.
        var sumaPreuni = renglones.Sum(d => d.Cantid * (d.Preuni ?? 0)
            * (1 - (d.Descue ?? 0) / 100) * (1 - pordes / 100));
        // Receipt total without VAT: both net amounts plus the untaxed amount, with the internal
        // tax taken off so it is comparable with the line prices.
        var conIva = (cab.Neto1 ?? 0) + (cab.Neto2 ?? 0) + (cab.Nograb ?? 0) - (cab.Impint ?? 0);
        var conIvaIncluido = conIva + (cab.Iva1 ?? 0) + (cab.Iva2 ?? 0);

        // Whichever total the sum of discounted line prices lies closer to decides the reading; a
        // tie counts as VAT not included.
        return Math.Abs(sumaPreuni - conIvaIncluido) < Math.Abs(sumaPreuni - conIva);
    }

    /// <summary>
    /// Calcula el impuesto interno por unidad de cada renglón que lo lleva.
    /// </summary>
    /// <remarks>
    /// Prueba, en orden, tres maneras de leer el impuesto del renglón: porcentaje sobre el costo de
    /// reposición, porcentaje sobre el precio de pantalla y monto por unidad. Usa la primera cuya
    /// suma coincide con el total del comprobante; si ninguna coincide, reparte el total en
    /// proporción.
    /// </remarks>
    private static (IReadOnlyDictionary<short, decimal> Unitario, bool EsPorcentaje) ImpintPorRenglon(
        SabioDbContext.MovcontablesModel cab,
        IReadOnlyCollection<SabioDbContext.DetmovcontablesModel> renglones,
        bool precioPantallaConIva)
    {
        // Prices are grossed up with VAT only when the caller says they need it for display; a
        // zero price is returned as stored.
        decimal PrecioPantalla(SabioDbContext.DetmovcontablesModel d)
            => precioPantallaConIva && d.Preuni != 0 ? d.Preuni.GetValueOrDefault() * (1 + d.Iva.GetValueOrDefault() / 100) : d.Preuni.GetValueOrDefault();

        var total = cab.Impint.GetValueOrDefault();

        //Filtramos los que tienen impint
        var conImpint = renglones.Where(d => d.Impint.GetValueOrDefault() != 0).ToList();

        //Si el comprobante no tiene impuesto interno o ningún renglón lo lleva, no hay nada que repartir
        if (total == 0 || conImpint.Count == 0)
        {
            // An empty map makes every line's unit amount read as 0.
            return (new Dictionary<short, decimal>(), true);
        }

        //Decidimos cuál lectura coincide con el total
        var candidatos = new[]
        {
            (Unitario: (Func<SabioDbContext.DetmovcontablesModel, decimal>)(d => d.Cosrep.GetValueOrDefault() / 100 * d.Impint.GetValueOrDefault()), EsPorcentaje: true),
            (Unitario: (Func<SabioDbContext.DetmovcontablesModel, decimal>)(d => PrecioPantalla(d) / 100 * d.Impint.GetValueOrDefault()), EsPorcentaje: true),
            (Unitario: (Func<SabioDbContext.DetmovcontablesModel, decimal>)(d => d.Impint.GetValueOrDefault()), EsPorcentaje: false),
        };
        // The match tolerance is 0.1% of the tax total, never below one cent: a total of 50 allows
        // 0.05, a total of 5 allows 0.01.
        var tolerancia = Math.Max(0.01m, Math.Abs(total) * 0.001m);
        // The order matters, because the first reading that falls within tolerance wins even if a
        // later one would match more closely.
        foreach (var (unitario, esPorcentaje) in candidatos)
        {
            var sumaCandidata = conImpint.Sum(d => d.Cantid * unitario(d));
            if (Math.Abs(sumaCandidata - total) <= tolerancia)
            {
                return (
                    conImpint.ToDictionary(d => d.Reglon, d => Math.Round(unitario(d), 4, MidpointRounding.AwayFromZero)),
                    esPorcentaje
                );
            }
        }

        // Por peso: el total del comprobante se reparte entre los renglones en proporción a la
        // cantidad por el impuesto interno de cada uno.
        var peso = conImpint.Sum(d => d.Cantid * d.Impint.GetValueOrDefault());
        // A zero weight means the line figures cancel out, so there is no proportion to split by
        // and no line gets an amount.
        if (peso == 0)
        {
            return (new Dictionary<short, decimal>(), true);
        }
        return (
            conImpint.ToDictionary(d => d.Reglon, d => Math.Round(total * d.Impint.GetValueOrDefault() / peso, 4, MidpointRounding.AwayFromZero)),
            false
        );
    }

    /// <summary>
    /// Lo que Sabio grabó en el comprobante, interpretado.
    /// </summary>
    /// <param name="SumarIva">
    /// Si al precio grabado hay que sumarle el IVA para mostrarlo.
    /// </param>
    /// <param name="PrecioConIvaGrabado">
    /// Si el precio grabado ya incluye el IVA.
    /// </param>
    public sealed record Lectura(bool SumarIva, bool PrecioConIvaGrabado, IReadOnlyDictionary<short, decimal> ImpintUnitario, bool ImpintEsPorcentaje)
    {
        /// <summary>El precio que se le muestra al usuario, ya con el IVA si corresponde.</summary>
        public decimal PrecioPantalla(SabioDbContext.DetmovcontablesModel d)
        {
            var preuni = d.Preuni.GetValueOrDefault();
            // VAT is added only when the reading says so; the stored price is returned unrounded
            // otherwise.
            return SumarIva ? Math.Round(preuni * (1 + d.Iva.GetValueOrDefault() / 100), 4, MidpointRounding.AwayFromZero) : preuni;
        }

        /// <summary>El impuesto interno por unidad que corresponde al renglón — 0 si no lleva.</summary>
        public decimal Impint(SabioDbContext.DetmovcontablesModel d) => ImpintUnitario.GetValueOrDefault(d.Reglon);
    }
}
