using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EvdeVex.Core.Releases;

/// <summary>
/// The relay terminates TLS with a self-signed certificate that is stored DPAPI-protected
/// (current-user scope). Regenerating it would change its fingerprint, so it is kept
/// until within 30 days of its own expiry.
/// </summary>
public static class RelayCertificateStore
{
    private const string SubjectPrefix = "CN=EvdeVex Site Relay";

    /// <summary>
    /// Returns the relay certificate (private key included), generating and persisting a
    /// fresh one when none exists or the stored one is near expiry. A stored blob that
    /// cannot be decrypted counts as missing.
    /// </summary>
    public static X509Certificate2 LoadOrCreate()
    {
        var existing = TryLoad();
        // Replaced once 30 days or fewer remain: a certificate expiring in 20 days is regenerated,
        // one expiring in 40 days is kept.
        if (existing is not null && existing.NotAfter > DateTime.Now.AddDays(30))
        {
            return existing;
        }
        if (existing is not null)
        {
            FileLogger.Log($"RelayCertificateStore: existing relay certificate expires {existing.NotAfter:yyyy-MM-dd}, regenerating.");
        }

        var fresh = Create();
        byte[] pfx;
        try
        {
            pfx = fresh.Export(X509ContentType.Pfx);
            try
            {
                // With CurrentUser scope, only the same Windows account can decrypt this file.
                // Another account fails in TryLoad and generates its own certificate.
                var protectedPfx = ProtectedData.Protect(pfx, optionalEntropy: null, DataProtectionScope.CurrentUser);
                AtomicFile.WriteAllBytes(GenesisPaths.RelayCertificatePath, protectedPfx);
            }
            catch (Exception ex)
            {
                // Persistence keeps the certificate stable across restarts; a write
                // failure must not stop the relay from serving -- the next run simply
                // regenerates.
                FileLogger.Log($"RelayCertificateStore: could not persist relay certificate (will regenerate next start): {ex.Message}");
            }
            // Kestrel gets its own handle from the exported PFX.
            var forKestrel = new X509Certificate2(pfx, (string?)null,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
            // The PFX bytes hold the unprotected private key, so they are wiped once both the
            // protected file and Kestrel's handle have been made from them.
            CryptographicOperations.ZeroMemory(pfx);
            return forKestrel;
        }
        finally
        {
            // Only the exported copy is returned, so disposing this instance leaves the returned
            // certificate usable.
            fresh.Dispose();
        }
    }

    private static X509Certificate2? TryLoad()
    {
        if (!System.IO.File.Exists(GenesisPaths.RelayCertificatePath))
        {
            return null;
        }
        try
        {
            var protectedPfx = System.IO.File.ReadAllBytes(GenesisPaths.RelayCertificatePath);
            // A failure here, from a corrupt file or a different user, lands in the catch below
            // and counts as no certificate.
            var pfx = ProtectedData.Unprotect(protectedPfx, optionalEntropy: null, DataProtectionScope.CurrentUser);
            var cert = new X509Certificate2(pfx, (string?)null,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
            CryptographicOperations.ZeroMemory(pfx);
            return cert;
        }
        catch (Exception ex)
        {
            FileLogger.Log($"RelayCertificateStore: could not load stored relay certificate, regenerating. {ex.Message}");
            return null;
        }
    }

    private static X509Certificate2 Create()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(
            $"{SubjectPrefix} ({Environment.MachineName})",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        // Non-CA, server-auth-only leaf: this certificate is never a trust anchor.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));   // id-kp-serverAuth
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(Environment.MachineName);
        try
        {
            var hostName = Dns.GetHostName();
            if (!hostName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                san.AddDnsName(hostName);
            }
            // The addresses are captured at creation time. If the machine's address changes later,
            // the certificate keeps the old ones until it is next regenerated.
            foreach (var address in Dns.GetHostAddresses(hostName))
            {
                san.AddIpAddress(address);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Log($"RelayCertificateStore: could not enumerate local names/addresses for the certificate SAN (continuing with machine name only): {ex.Message}");
        }
        request.CertificateExtensions.Add(san.Build(critical: false));

        var notBefore = DateTimeOffset.Now.AddDays(-1);   // small skew tolerance
        // Two years of validity with the 30-day window gives a new fingerprint roughly every 23
        // months.
        var notAfter = DateTimeOffset.Now.AddYears(2);
        var cert = request.CreateSelfSigned(notBefore, notAfter);
        FileLogger.Log($"RelayCertificateStore: generated a new self-signed relay certificate, valid until {cert.NotAfter:yyyy-MM-dd}.");
        return cert;
    }
}
