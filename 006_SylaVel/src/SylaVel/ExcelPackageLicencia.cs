using OfficeOpenXml;

namespace OfficeOpenXml
{
    /// <summary>
    /// ExcelPackage.LicenseContext, que las versiones de EPPlus posteriores a la 4 piden fijar antes de abrir un
    /// libro. Con EPPlus 4.5.3.3 sólo guarda el valor.
    /// </summary>
    public static class ExcelPackageLicencia
    {
        private static LicenseContext licenseContext_;

        extension(ExcelPackage)
        {
            public static LicenseContext LicenseContext
            {
                get => licenseContext_;
                set => licenseContext_ = value;
            }
        }
    }
}
