// Example host: does what the message distribution pipeline does with the DistribProvider plug-in,
// through the interfaces it offers, for a text given on the command line.
using System;
using Cydelia.Kryptografi.Distribusjon;

namespace DistribEksempel
{
    class Program
    {
        static void Main(string[] args)
        {
            string tekst = string.Join(" ", args);
            string offentlig, privat;
            using (DistribProvider avsender = new DistribProvider())
            using (DistribProvider mottaker = new DistribProvider())
            {
                IKeyGeneration nokkelLager = avsender;
                nokkelLager.CreateKeys(out offentlig, out privat);

                IEncryption kryptering = avsender;
                string kryptertNokkel = kryptering.CreateEncryptedKey(offentlig);
                string kryptert = kryptering.EncryptBody(tekst);

                IDecryption dekryptering = mottaker;
                dekryptering.LoadKey(privat, kryptertNokkel);

                Console.WriteLine("Kryptert nøkkel: " + kryptertNokkel);
                Console.WriteLine("Kryptert tekst: " + kryptert);
                Console.WriteLine("Dekryptert tekst: " + dekryptering.DecryptBody(kryptert));
                Console.WriteLine("Assembly: " + ((IAssemblyInformation)mottaker).GetAssemblyFullName());
            }
        }
    }
}
