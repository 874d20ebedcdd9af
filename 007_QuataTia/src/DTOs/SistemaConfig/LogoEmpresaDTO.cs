/*
 * Company logo as SVG text or image bytes with their MIME type plus a PuedeCambiar flag; saving
 * sends only SVG.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.SistemaConfig
{
    public class LogoEmpresaDTO : ResponseModelDTO
    {
        public string Svg { get; set; }
        public byte[] Imagen { get; set; }
        public string Mime { get; set; }
        public bool PuedeCambiar { get; set; }
    }

    public class LogoEmpresaGuardarDTO
    {
        public string Svg { get; set; }
    }
}
