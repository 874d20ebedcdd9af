namespace QuataTia.DTOs.MercadoLibre;

// De dónde sale el precio que se publica (MercadoLibreReglasDTO.Origen). Ningún llamador nombra
// un valor: sólo viaja en las reglas, con su valor por defecto.
public enum MercadoLibreOrigenPrecio
{
}
