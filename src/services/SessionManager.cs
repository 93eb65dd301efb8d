using System.Security.Cryptography;
#pragma warning disable CA1416 // Ativacao de plataforma especifica

namespace lannotix.client.windows.services
{
    /// <summary>
    /// Gerenciador de sessão - mantém tokens acessíveis globalmente na aplicação
    /// </summary>
    public static class SessionManager
    {
        /// <summary>
        /// Firebase ID Token - usado para autenticação com backend
        /// </summary>
        public static string? IdToken { get; set; }

        /// <summary>
        /// Firebase Refresh Token - usado para renovar sessão automaticamente
        /// </summary>
        public static string? RefreshToken { get; set; }

        /// <summary>
        /// Email do usuário autenticado
        /// </summary>
        public static string? UserEmail { get; set; }
    }
}
