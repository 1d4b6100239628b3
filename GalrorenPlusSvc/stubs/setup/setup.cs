// Stand-in for the product installer's part on this machine: makes the root certificate that Proxy
// signs host certificates with (ECDSA P-256, a CA, valid 20 years), trusts it for .NET (CurrentUser
// Root), writes its PEM for curl, and puts it with its key into the stand-in LocalMachine Root store
// and its thumbprint into the stand-in registry, under the folder that GALRORENPLUS_STUBS names
// (~/.galrorenplus when unset). Run: dotnet run GalrorenPlusSvc/stubs/setup/setup.cs
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

string folder = Environment.GetEnvironmentVariable("GALRORENPLUS_STUBS") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galrorenplus");
const string subject = "CN=GalrorenPlus Root";

using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
CertificateRequest request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
using X509Certificate2 root = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(20));

using (X509Store trusted = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
{
	trusted.Open(OpenFlags.ReadWrite);
	// An older root of the same name left trusted can make the new one fail validation.
	trusted.RemoveRange(trusted.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false));
	trusted.Add(X509CertificateLoader.LoadCertificate(root.RawData));
}

DirectoryInfo store = Directory.CreateDirectory(Path.Combine(folder, "store", "LocalMachine", "Root"));
foreach (FileInfo old in store.GetFiles())
	old.Delete();
File.WriteAllBytes(Path.Combine(store.FullName, root.Thumbprint + ".pfx"), root.Export(X509ContentType.Pkcs12));

DirectoryInfo registryKey = Directory.CreateDirectory(Path.Combine(folder, "registry", "LocalMachine", "SOFTWARE", "Galroren", "GalrorenPlus"));
File.WriteAllText(Path.Combine(registryKey.FullName, "RootCertThumbprint"), root.Thumbprint);

string pem = Path.Combine(folder, "root.pem");
File.WriteAllText(pem, root.ExportCertificatePem());
Console.WriteLine($"Root certificate {root.Thumbprint} trusted; its PEM for curl --cacert: {pem}");
