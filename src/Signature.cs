using System;
using System.Security.Cryptography;
using System.Text;

namespace LordOfSeaLauncher
{
    /// <summary>latest.json imzasının doğrulanması: Sig, CanonicalText()'in UTF-8 baytlarının
    /// RSA PKCS#1 v1.5 / SHA-256 imzasıdır (base64).</summary>
    public static class Signature
    {
        // Geliştirme anahtarının açık yarısı; özel yarısı yalnız stubs/ içinde. Bir sürüm burada
        // yayıncının açık anahtarını taşır.
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>7i9DsMmxTcj8N87VON6uGorVUC3Ml/ZCBchcyEc55f/27o0VxElAdyJ25mMdQ++6PoD3uNB1XuN/5SBTzNormySmUGXIa+JVnfq74vL4xsZA6eMcLJtfcN36NSgCztJ4VFux0h+ctjskBl+ien2wsvnIsKys4IX+QyLvZlyBKaUO687Vb88k2jTEQ5NnMZAo2abLDcOr4U4ccTJmDFYMpyl5nUfXEVqYjn2BTPuKOiocoY7IE8pEt5qdJTxV9iH7ecHav8xNBfCW389QfxuWvf/xjimNpQO+f4Cco+ac03pqwq/w+AbDkFQNJ3HiRPd466+98KWQ91plRpCsluAlCQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>İmza eksik, bozuk ya da yanlışsa <see cref="UntrustedUpdateException"/> fırlatır.</summary>
        public static void VerifyLatest(LatestInfo info)
        {
            if (string.IsNullOrEmpty(info.Sig))
                throw new UntrustedUpdateException("latest.json imzasız");
            bool ok;
            try
            {
                byte[] sig = Convert.FromBase64String(info.Sig);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    ok = rsa.VerifyData(Encoding.UTF8.GetBytes(info.CanonicalText()), sig,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            { ok = false; }
            if (!ok)
                throw new UntrustedUpdateException("latest.json imzası geçersiz");
        }
    }
}
