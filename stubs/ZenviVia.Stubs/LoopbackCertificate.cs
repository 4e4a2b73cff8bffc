// Stands in for the public certificate a real relay/API host would present: a self-signed
// certificate for localhost/127.0.0.1 made at each start, and its install in the machine's trust
// store (update-ca-certificates), so the app's HttpClients trust it with no change to their checks.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZenviVia.Stubs;

public static class LoopbackCertificate
{
    public static X509Certificate2 Create()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=ZenviVia stand-ins (loopback)", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        using var made = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    }
}

/// <summary>Writes this start's certificate into the trust store and takes it out again at stop.</summary>
public sealed class TrustStoreInstall(string trustDir)
{
    private readonly string _path = Path.Combine(trustDir, $"zenvivia-stubs-{Environment.ProcessId}-{Guid.NewGuid():N}.crt");

    public void Install(X509Certificate2 certificate)
    {
        Directory.CreateDirectory(trustDir);
        File.WriteAllText(_path, certificate.ExportCertificatePem() + "\n");
        Update();
    }

    public void Remove()
    {
        if (!File.Exists(_path)) return;
        File.Delete(_path);
        Update("--fresh");
    }

    private static void Update(string arguments = "")
    {
        using var update = Process.Start(new ProcessStartInfo("update-ca-certificates", arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        var errors = update.StandardError.ReadToEndAsync();
        update.StandardOutput.ReadToEnd();
        update.WaitForExit();
        if (update.ExitCode != 0)
            throw new InvalidOperationException("update-ca-certificates failed: " + errors.Result);
    }
}
