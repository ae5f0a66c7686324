/*
 * Two read-only settings contracts: one for the authentication request (grant type, client,
 * credentials, RDBA host, retry timeout), and one for the RDDC link (host, port as text, private
 * key, two flags).
 */
namespace talratec.rdaa.configuration
{
    /// <summary>
    /// Конфигруация процедуры аутентификации
    /// </summary>
    public interface AuthConfiguration
    {
        string GrantType { get; }
        string ClientId { get; }
        string Username { get; }
        string Password { get; }
        string RDBAHost { get; }
        int RetryTimeOut { get; }
    }

    /// <summary>  
    /// Конфигурация RDDC
    /// </summary>
    public interface RDDCConfiguration
    {
        string RDDCHost { get; }
        string RDDCPort { get; }
        string PrivateKey { get; }
        bool IsSSecured { get; }
        bool IsVSecured { get; }
    }
}
