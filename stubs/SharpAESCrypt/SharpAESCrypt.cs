// Stand-in for SharpAESCrypt (AES Crypt file format library). It DECRYPTS NOTHING: the program hides its own algorithm
// DLLs with it, and no working decoder is written. Decrypt always throws and never creates or touches the output file;
// the caller (PromoTester Form1.decryptDlls) ignores decryption errors and goes on with the DLLs already in place.
using System;

namespace SharpAESCrypt
{
    public class SharpAESCrypt
    {
        public static void Decrypt(string password, string inputfile, string outputfile)
        {
            throw new NotSupportedException("The SharpAESCrypt stand-in decrypts nothing.");
        }
    }
}
