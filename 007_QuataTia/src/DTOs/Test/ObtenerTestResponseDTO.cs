/*
 * Extends ResponseModelDTO with a TestResult list of TestDTO, initialized empty.
 */
using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Test
{
    public class ObtenerTestResponseDTO : ResponseModelDTO
    {
        public List<TestDTO> TestResult { get; set; } = new();
    }
}
