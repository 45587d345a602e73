using Cydelia.Kryptografi.Distribusjon;
using Xunit;

// The tests share DebugManager's static switches, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Two key pairs made once by DistribProvider.CreateKeys, and decryption with a private key.
    /// </summary>
    static class Nokler
    {
        public static readonly string IplosOffentlig, IplosPrivat, CydeliaOffentlig, CydeliaPrivat;

        static Nokler()
        {
            using (DistribProvider provider = new DistribProvider())
            {
                provider.CreateKeys(out IplosOffentlig, out IplosPrivat);
                provider.CreateKeys(out CydeliaOffentlig, out CydeliaPrivat);
            }
        }

        public static string Dekrypter(string privat, string kryptertNokkel, string kryptert)
        {
            using (Kryptering kryptering = new Kryptering(new Krypteringsnøkkel("test", null, privat)))
            {
                kryptering.LesSymmetriskNøkkel(kryptertNokkel);
                return kryptering.Dekrypter(kryptert);
            }
        }
    }
}
