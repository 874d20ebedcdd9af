/*
 * Declares an empty class, so it maps no endpoints and exposes no members.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces.Transacciones;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Transacciones;

namespace SabioAPI.MinimalControllers.Transacciones
{
    public class NoContablesMinimalController
    {
    }
}
