/*
 * Drives NginxConfigWriter against a real nginx. The test writes a plain proxy site for a raw TCP
 * upstream, checks that nginx -t passes and that a request reaches the upstream, and then rewrites
 * the site in its TLS form. It then shows that a site which fails nginx -t is rolled back: an
 * existing site's earlier file returns and a new site's files are removed. The finally block
 * deletes both sites and disables nginx.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Setup.Platform.Linux;

namespace Setup.Tests.Platform;

public class NginxConfigWriterTests
{
    public NginxConfigWriterTests() => TestSupport.UseStubs();

    [Fact]
    public async Task APlainSiteIsServedAndACertificatePairWritesTheTlsForm()
    {
        // A random six-character suffix keeps the site's file names from clashing with other
        // sites.
        var site = "lorsalin-test-" + Guid.NewGuid().ToString("N")[..6];
        // The upstream answers exactly one request and then closes, which is enough for the single
        // proxied GET.
        var upstream = new TcpListener(IPAddress.Loopback, 0);
        upstream.Start();
        var upstreamPort = ((IPEndPoint)upstream.LocalEndpoint).Port;
        var listenPort = TestSupport.FreePort();
        var serve = Task.Run(async () =>
        {
            using var client = await upstream.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096]);
            var body = "from upstream";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
        });
        var certDir = TestSupport.TempDir();
        try
        {
            // The arguments are the site name, the server name "_" (nginx's catch-all), the listen
            // port, and the upstream host and port.
            new NginxConfigWriter().CreateOrUpdate(new NginxConfigWriter.NginxSiteSpec(
                site, "_", listenPort, "127.0.0.1", upstreamPort));
            Assert.True(File.Exists($"/etc/nginx/sites-enabled/{site}.conf"));
            Assert.Equal(0, TestSupport.Sh("nginx -t").Exit);

            using var http = new HttpClient();
            string? answer = null;
            // Retries until nginx serves the new site, since it may not accept connections at
            // once.
            Assert.True(TestSupport.WaitUntil(() =>
            {
                try { answer = http.GetStringAsync($"http://127.0.0.1:{listenPort}/").Result; return true; }
                catch { return false; }
            }));
            Assert.Equal("from upstream", answer);
            // Awaiting the upstream task confirms that it received the proxied request.
            await serve;

            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The certificate is valid from a day ago to a day from now, so it is current.
            using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            var certPath = Path.Combine(certDir, "site.crt");
            var keyPath = Path.Combine(certDir, "site.key");
            File.WriteAllText(certPath, cert.ExportCertificatePem());
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
            new NginxConfigWriter().CreateOrUpdate(new NginxConfigWriter.NginxSiteSpec(
                site, "localhost", listenPort, "127.0.0.1", upstreamPort,
                CertificatePath: certPath, CertificateKeyPath: keyPath));
            var conf = File.ReadAllText($"/etc/nginx/sites-available/{site}.conf");
            Assert.Contains("listen 443 ssl;", conf);
            Assert.Contains($"ssl_certificate     {certPath};", conf);
            // The TLS form listens on 443 and redirects plain HTTP to HTTPS.
            Assert.Contains("return 301 https://$host$request_uri;", conf);

            // A site that fails nginx's test is taken back out: the earlier config returns, a new one goes.
            var missingLog = Path.Combine(certDir, "no-such-dir", "access.log");
            Assert.Throws<InvalidOperationException>(() => new NginxConfigWriter().CreateOrUpdate(new NginxConfigWriter.NginxSiteSpec(
                site, "_", listenPort, "127.0.0.1", upstreamPort, AccessLogPath: missingLog)));
            // The failed rewrite of an existing site puts back its previous TLS config.
            Assert.Equal(conf, File.ReadAllText($"/etc/nginx/sites-available/{site}.conf"));
            Assert.Throws<InvalidOperationException>(() => new NginxConfigWriter().CreateOrUpdate(new NginxConfigWriter.NginxSiteSpec(
                site + "-new", "_", TestSupport.FreePort(), "127.0.0.1", upstreamPort, AccessLogPath: missingLog)));
            // A brand-new site that fails the test is removed from both sites-available and
            // sites-enabled, so ls finds nothing and exits non-zero.
            Assert.NotEqual(0, TestSupport.Sh($"ls /etc/nginx/sites-*/{site}-new.conf").Exit);
            // After both failures, the overall config still passes.
            Assert.Equal(0, TestSupport.Sh("nginx -t").Exit);
        }
        finally
        {
            upstream.Stop();
            TestSupport.Sh($"rm -f /etc/nginx/sites-*/{site}.conf /etc/nginx/sites-*/{site}-new.conf; systemctl disable --now nginx");
            Directory.Delete(certDir, true);
        }
    }
}
