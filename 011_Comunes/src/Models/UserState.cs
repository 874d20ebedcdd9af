/*
 * Holds the signed-in user's state. A new instance starts unauthenticated, not an administrator
 * and with UserId 0. Every string starts empty except LoginType.
 */
using Comunes;
using System;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
    public class UserState
    {
        public bool IsAuthenticated { get; set; } = false;
        public bool IsAdministrator { get; set; } = false;

        public int UserId { get; set; } = 0;

        public string Alias { get; set; } = string.Empty;
        /// <summary>
        /// LoginType defaults to EnumStrings.LoginType.USUARIO, the same default LoginViewModel
        /// uses.
        /// </summary>
        public string LoginType { get; set; } = EnumStrings.LoginType.USUARIO;
        public string Name { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public string ApiUrl { get; set; } = String.Empty;
    }
}
