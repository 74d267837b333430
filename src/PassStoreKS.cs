using es.mityc.javasign.pkstore;

namespace EFact
{
    /// <summary>Gives the signing library's store manager the certificate's key password.</summary>
    public class PassStoreKS : IPassStoreKS
    {
        private readonly string password;

        public PassStoreKS(string password)
        {
            this.password = password;
        }

        public char[] getPassword(java.security.cert.X509Certificate certificate, string alias)
        {
            return password.ToCharArray();
        }
    }
}
