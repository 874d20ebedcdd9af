/*
 * A single parameterless, synchronous call that returns a test response object.
 */
using QuataTia.DTOs.Test;

namespace SabioAPI.Interfaces;

public interface ITestService
{
    ObtenerTestResponseDTO RealizarTest();
}
