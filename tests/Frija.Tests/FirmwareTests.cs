/*
 * Checks Utility.CRCCheck against a text file, and checks Crypto.Decrypt against files encrypted
 * here with AES in ECB mode under a key that is the MD5 hash of a key text. Each decryption test
 * calls Crypto.SetDecryptKey first, since Decrypt takes only the input and output paths.
 */
using System.Security.Cryptography;
using System.Text;

namespace Frija.Tests;

public class FirmwareTests
{
    private const string Version = "G998USQU4AUF1/G998UOYN4AUF1/G998USQU4AUF1/G998USQU4AUF1";
    private readonly string folder = Directory.CreateTempSubdirectory("frija-fw").FullName;

    [Fact]
    public void CrcCheckHoldsOnlyForTheSameBytes()
    {
        string file = Path.Combine(folder, "firmware.zip.enc4");
        File.WriteAllText(file, "123456789");
        Assert.True(Utility.CRCCheck(file, "3421780262"));

        // Changing only the last character must make the same expected value fail.
        File.WriteAllText(file, "123456780");
        Assert.False(Utility.CRCCheck(file, "3421780262"));
    }

    [Fact]
    public void Enc2DecryptsWithTheRegionModelVersionKey()
    {
        Crypto.SetDecryptKey("XAA", "SM-G998U", Version);
        AssertDecrypts("firmware.zip.enc2", "XAA:SM-G998U:" + Version);
    }

    [Fact]
    public void Enc4DecryptsWithTheLogicCheckOfTheVersion()
    {
        Crypto.SetDecryptKey(Version, "l9ip4sx3ydubm2tr");
        // Each character of the logic value picks the version's character at its low four bits.
        AssertDecrypts("firmware.zip.enc4", "1AAGU848AUS9/9U9");
    }

    private void AssertDecrypts(string name, string keyText)
    {
        // 300,007 bytes is 18,750 full blocks plus 7 bytes, so the last block carries 9 bytes of
        // PKCS7 padding.
        byte[] plain = RandomNumberGenerator.GetBytes(300_007);
        using Aes aes = Aes.Create();
        aes.Key = MD5.HashData(Encoding.ASCII.GetBytes(keyText));
        string encrypted = Path.Combine(folder, name);
        File.WriteAllBytes(encrypted, aes.EncryptEcb(plain, PaddingMode.PKCS7));

        // Dropping the last extension turns firmware.zip.enc2 into firmware.zip, and Decrypt must
        // answer 0.
        string output = Path.Combine(folder, Path.GetFileNameWithoutExtension(name));
        Assert.Equal(0, Crypto.Decrypt(encrypted, output));
        Assert.Equal(plain, File.ReadAllBytes(output));
    }
}
