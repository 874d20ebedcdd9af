using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Afip;

/// <summary>
/// El ambiente de ARCA de una base: homologación si la base es MODELO_TEST o la API está compilada
/// en DEBUG (los CAE no son reales); si no, producción.
/// </summary>
public static class AfipAmbienteHelper
{
    public static bool EsTesting(SabioDbContext.SabioDbContext db)
    {
#if DEBUG
        return true;
#else
        string baseDatos = db.Database.GetDbConnection().Database ?? "";
        return baseDatos.Contains("modelo_test", StringComparison.OrdinalIgnoreCase);
#endif
    }
}
