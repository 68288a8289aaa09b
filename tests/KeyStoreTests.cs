/*
 * Loads the auth data XML into PrireTiaKeyStore and checks its identity and expiry, that the PKP
 * verifies as an RSA SHA-256 PKCS#1 signature of the input under the certificate from
 * CreateSecToken, and that the OKP is the SHA-1 of the PKP bytes in hex; a wrong password must
 * throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PrireTia;
using Xunit;

namespace Tests
{
    public class KeyStoreTests
    {
        [Fact]
        public void AuthDataGivesIdentityAndVerifiablePkp()
        {
            string authXml = File.ReadAllText(Path.Combine(TestFiles.Issue(), "authdata.xml"));

            PrireTiaKeyStore ks = PrireTiaKeyStore.LoadFromXml(authXml, TestFiles.Password);

            Assert.Equal(TestFiles.Dic, ks.DIC);
            Assert.Equal(TestFiles.Dkp, ks.CashRegisterCode);
            Assert.True(ks.ExpirationDate > DateTime.Now.AddYears(1));

            string input = TestFiles.Dic + "|" + TestFiles.Dkp + "|PD|1|2026-12-13T10:00:00+01:00|7.00";
            string pkp = ks.ComputePKP(input);
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(ks.CreateSecToken()));
            using (RSA rsa = cert.GetRSAPublicKey())
            {
                Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(input), Convert.FromBase64String(pkp), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }

            string okp = ks.ComputeOKP(pkp);
            string hex = string.Concat(SHA1.Create().ComputeHash(Convert.FromBase64String(pkp)).Select(b => b.ToString("x2")));
            Assert.Equal(hex, okp.Replace("-", ""));
            // SHA-1 gives 20 bytes, 40 hex digits, which the OKP splits into five groups of eight
            // joined by dashes.
            Assert.Equal(new[] { 8, 8, 8, 8, 8 }, okp.Split('-').Select(g => g.Length));
        }

        [Fact]
        public void WrongPasswordIsRejected()
        {
            string authXml = File.ReadAllText(Path.Combine(TestFiles.Issue(), "authdata.xml"));

            // ThrowsAny also accepts any subclass of CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => PrireTiaKeyStore.LoadFromXml(authXml, "zle"));
        }
    }
}
