using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BcX509 = Org.BouncyCastle.X509.X509Certificate;

namespace FileExplorerDesktop;

/// <summary>
/// La cara de este equipo: un certificado propio, firmado por sí mismo, que se hace una sola vez y
/// queda en la carpeta personal. Los otros equipos fijan su huella, así que no cambia nunca.
/// </summary>
public static class TlsIdentity
{
    private static readonly object Gate = new();
    private static X509Certificate2? _cert;

    private static string StorePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galroro-identidad.p12");

    // El PKCS#12 sólo se abre en esta cuenta: la clave del archivo es la del formato, no un secreto.
    private const string ClaveDelArchivo = "galroro";

    /// <summary>El certificado con su clave privada; la primera vez lo hace y lo guarda.</summary>
    public static X509Certificate2 Certificate()
    {
        lock (Gate)
        {
            if (_cert is not null) return _cert;
            if (!File.Exists(StorePath)) File.WriteAllBytes(StorePath, Hacer());
            return _cert = new X509Certificate2(StorePath, ClaveDelArchivo, X509KeyStorageFlags.Exportable);
        }
    }

    /// <summary>SHA-256 del certificado (DER), en hexadecimal minúscula: lo que fijan los demás.</summary>
    public static string Fingerprint() => Convert.ToHexString(SHA256.HashData(Certificate().RawData)).ToLowerInvariant();

    /// <summary>
    /// RSA de 2048 con SHA-256, válido por veinte años, en un PKCS#12 con los algoritmos de
    /// siempre (3DES y SHA-1), que es lo que Mono sabe abrir.
    /// </summary>
    private static byte[] Hacer()
    {
        var azar = new SecureRandom(new CryptoApiRandomGenerator());
        var generador = new RsaKeyPairGenerator();
        generador.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(azar, 2048));
        var claves = generador.GenerateKeyPair();

        var nombre = new X509Name("CN=Galroro");
        var hacedor = new X509V3CertificateGenerator();
        hacedor.SetSerialNumber(BigInteger.ProbablePrime(120, azar));
        hacedor.SetIssuerDN(nombre);
        hacedor.SetSubjectDN(nombre);
        hacedor.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        hacedor.SetNotAfter(DateTime.UtcNow.AddYears(20));
        hacedor.SetPublicKey(claves.Public);
        BcX509 cert = hacedor.Generate(new Asn1SignatureFactory("SHA256WITHRSA", claves.Private, azar));

        var almacen = new Pkcs12StoreBuilder().Build();
        var entrada = new X509CertificateEntry(cert);
        almacen.SetCertificateEntry("galroro", entrada);
        almacen.SetKeyEntry("galroro", new AsymmetricKeyEntry(claves.Private), [entrada]);
        using var salida = new MemoryStream();
        almacen.Save(salida, ClaveDelArchivo.ToCharArray(), azar);
        return salida.ToArray();
    }
}
