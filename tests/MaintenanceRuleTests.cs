using System;
using System.Security.Cryptography;
using Xunit;

namespace Garlavex.Tests
{
    public class MaintenanceRuleTests
    {
        // 600,000 PBKDF2 rounds take seconds under Mono: one credential and one key serve every case.
        static readonly MaintenanceCredential Row = MaintenanceCredential.Create(7, "ayse", "Doğru parola 1");
        static readonly RSA Key = new RSACng(2048);
        const string Nonce = "0123456789abcdefghijklmnopqrstuv";

        // SupportForm reads XDG_DATA_HOME once, when it is first touched: Ui sets the tests' own folder before that.
        public MaintenanceRuleTests() { Assert.NotNull(Ui.Data); }

        static string PublicKey(RSA rsa)
        {
            var key = rsa.ExportParameters(false);
            return Convert.ToBase64String(key.Modulus) + "." + Convert.ToBase64String(key.Exponent);
        }

        [Fact]
        public void CredentialRefusesAnotherPasswordAndMalformedLengths()
        {
            // The right password matching is seen through CheckMaintenance below.
            Assert.False(Row.Matches("Doğru parola 2"));
            // Lengths are checked first: a 4-byte salt would make the derivation throw, and the first 16 bytes of the
            // right hash would match the right password.
            Assert.False(new MaintenanceCredential { Salt = "AAAAAA==", Hash = Row.Hash }.Matches("Doğru parola 1"));
            byte[] hash = Convert.FromBase64String(Row.Hash);
            Assert.False(new MaintenanceCredential { Salt = Row.Salt, Hash = Convert.ToBase64String(hash, 0, 16) }.Matches("Doğru parola 1"));
        }

        [Fact]
        public void SealedPasswordPassesOnlyForItsNonceAndUnchanged()
        {
            string proof = SupportForm.SealMaintenance(PublicKey(Key), Nonce, "Doğru parola 1");
            Assert.True(SupportForm.CheckMaintenance(Key, Row, Nonce, proof));
            Assert.False(SupportForm.CheckMaintenance(Key, Row, "vutsrqponmlkjihgfedcba9876543210", proof));
            byte[] bytes = Convert.FromBase64String(proof);
            bytes[bytes.Length - 1] ^= 1;
            Assert.False(SupportForm.CheckMaintenance(Key, Row, Nonce, Convert.ToBase64String(bytes)));
        }

        [Fact]
        public void SealRefusesAMalformedOrShortKeyAndANonceOfAnotherLength()
        {
            string key = PublicKey(Key);
            Assert.Throws<CryptographicException>(() => SupportForm.SealMaintenance(key.Replace(".", ""), Nonce, "p"));
            Assert.Throws<CryptographicException>(() => SupportForm.SealMaintenance(key + ".AQAB", Nonce, "p"));
            Assert.Throws<CryptographicException>(() => SupportForm.SealMaintenance(PublicKey(new RSACng(1024)), Nonce, "p"));
            Assert.Throws<CryptographicException>(() => SupportForm.SealMaintenance(key, Nonce.Substring(1), "p"));
            Assert.Throws<CryptographicException>(() => SupportForm.SealMaintenance(key, Nonce + "w", "p"));
        }
    }
}
