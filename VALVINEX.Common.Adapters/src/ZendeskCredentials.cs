/*
 * Holds the four values ZendeskAdapter needs. They are readonly, set once by the constructor and
 * not validated here.
 */
namespace VALVINEX.Common.Adapters
{
    public struct ZendeskCredentials
    {
        public readonly string Url;
        public readonly string Login;
        public readonly string Password;
        public readonly string SecurityToken;

        public ZendeskCredentials(string url, string login, string password, string securityToken)
        {
            Url = url;
            Login = login;
            Password = password;
            SecurityToken = securityToken;
        }
    }

}
