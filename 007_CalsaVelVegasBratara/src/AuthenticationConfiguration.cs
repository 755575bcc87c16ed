/*
 * Holds the private and public key strings read from a JSON config. Both are empty by default.
 */
namespace CalsaVel.Vegas.Bratara
{
    class AuthenticationConfiguration
    {
        public string PrivateKey = "";
        public string PublicKey = "";
    }
}
