/*
 * A client's ranking row with position, id, name, order count and amount.
 */
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Estadisticas
{
    public class RankingClienteDTO
    {
        /// <summary>
        /// Required never fails on value types; only NombreCliente's check, which rejects empty,
        /// has effect.
        /// </summary>
        [Required]
        public int Posicion { get; set; }
        [Required]
        public int IdCliente { get; set; }
        [Required]
        public string NombreCliente { get; set; } = string.Empty;
        [Required]
        public int CantidadPedidos { get; set; }
        [Required]
        public decimal MontoTotal { get; set; }
    }
}
