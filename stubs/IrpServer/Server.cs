// Stand-in for the IRP certificate server the app enrols against (its DNS SRV answers, its IRP
// listeners, one per domain, and its loopback HTTP side: CA certificate, CRL, OCSP and OIDC).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace IrpServer;

public sealed class Server : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    private readonly List<IDisposable> listeners = new();
    public ServerData Data { get; }
    public CertAuthority Ca { get; }
    public OidcProvider Oidc { get; }

    private Server(string dataFile, string stateDir)
    {
        Data = ServerData.Load(dataFile);
        var baseUrl = $"http://127.0.0.1:{Data.Port("http", 4880)}/";
        Ca = new CertAuthority(stateDir, baseUrl);
        Oidc = new OidcProvider(this, baseUrl);
    }

    /// <summary>Reads the data file, opens (or creates) the state folder and starts listening.</summary>
    public static Server Start(string dataFile, string stateDir)
    {
        var server = new Server(dataFile, stateDir);
        try
        {
            server.TrustCa(true);
            server.StartDns(server.Data.Port("dns", 53));
            server.StartHttp(server.Data.Port("http", 4880));
            foreach (var domain in server.Data.Domains) server.StartIrp(domain);
        }
        catch
        {
            server.Dispose();
            throw;
        }
        return server;
    }

    private void StartIrp(Entry domain)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(domain["port"]));
        listener.Start();
        listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var tcp = await listener.AcceptTcpClientAsync(stop.Token);
                _ = Task.Run(() => new IrpSession(this, domain, tcp).Run());
            }
        });
    }

    private void StartDns(int port)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        listeners.Add(udp);
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var query = await udp.ReceiveAsync(stop.Token);
                var answer = DnsAnswer(query.Buffer);
                if (answer != null) await udp.SendAsync(answer, query.RemoteEndPoint, stop.Token);
            }
        });
    }

    /// <summary>Answers "_irp._tcp.DOMAIN" SRV (or ANY) for a served domain with 127.0.0.1 and the
    /// domain's IRP port, the target written uncompressed; anything else gets NXDOMAIN.</summary>
    private byte[] DnsAnswer(byte[] q)
    {
        if (q.Length < 17 || (q[2] & 0x80) != 0) return null;
        int i = 12;
        var labels = new List<string>();
        while (i < q.Length && q[i] != 0)
        {
            labels.Add(System.Text.Encoding.ASCII.GetString(q, i + 1, Math.Min(q[i], q.Length - i - 1)));
            i += q[i] + 1;
        }
        if (i + 5 > q.Length) return null;
        int qtype = q[i + 1] << 8 | q[i + 2];
        var question = q[12..(i + 5)];
        var domain = labels.Count > 2 && labels[0].Equals("_irp", StringComparison.OrdinalIgnoreCase) &&
                     labels[1].Equals("_tcp", StringComparison.OrdinalIgnoreCase)
            ? Data.Domain(string.Join('.', labels.Skip(2))) : null;
        Console.WriteLine($"[dns] {string.Join('.', labels)} type {qtype}: {(domain == null ? "no answer" : "port " + domain["port"])}");
        var r = new List<byte> { q[0], q[1], (byte)(0x84 | q[2] & 0x01), (byte)(domain == null ? 0x83 : 0x80), 0, 1 };
        bool answer = domain != null && qtype is 33 or 255;
        r.AddRange([0, (byte)(answer ? 1 : 0), 0, 0, 0, 0]);
        r.AddRange(question);
        if (answer)
        {
            var port = int.Parse(domain["port"]);
            var target = new List<byte>();
            foreach (var label in new[] { "127", "0", "0", "1" }) { target.Add((byte)label.Length); target.AddRange(System.Text.Encoding.ASCII.GetBytes(label)); }
            target.Add(0);
            r.AddRange([0xC0, 12, 0, 33, 0, 1, 0, 0, 0, 60, 0, (byte)(6 + target.Count), 0, 0, 0, 0, (byte)(port >> 8), (byte)port]);
            r.AddRange(target);
        }
        return r.ToArray();
    }

    private void StartHttp(int port)
    {
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        listeners.Add(http);
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var context = await http.GetContextAsync();
                _ = Task.Run(() => ServeHttp(context));
            }
        });
    }

    private void ServeHttp(HttpListenerContext context)
    {
        var (req, res) = (context.Request, context.Response);
        var path = req.Url!.AbsolutePath;
        Console.WriteLine($"[http] {req.HttpMethod} {path}");
        try
        {
            byte[] body = [];
            if (Oidc.Serve(req, res)) { }
            else if (path == "/ca.cer") (res.ContentType, body) = ("application/pkix-cert", Ca.Ca.RawData);
            else if (path == "/ca.crl") (res.ContentType, body) = ("application/pkix-crl", Ca.Crl());
            else if (path.StartsWith("/ocsp"))
            {
                byte[] request;
                if (req.HttpMethod == "POST")
                {
                    using var ms = new MemoryStream();
                    req.InputStream.CopyTo(ms);
                    request = ms.ToArray();
                }
                else request = Convert.FromBase64String(Uri.UnescapeDataString(path["/ocsp/".Length..]));
                (res.ContentType, body) = ("application/ocsp-response", Ca.Ocsp(request));
            }
            else res.StatusCode = 404;
            res.OutputStream.Write(body);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[http] {path} failed: {e.Message}");
            res.StatusCode = 400;
        }
        res.Close();
    }

    /// <summary>Adds its CA certificate to this user's trusted roots, as a device that trusts this server has it,
    /// or takes it out again.</summary>
    private void TrustCa(bool trusted)
    {
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        using var ca = X509CertificateLoader.LoadCertificate(Ca.Ca.RawData);
        if (trusted) roots.Add(ca);
        else roots.Remove(ca);
    }

    public void Dispose()
    {
        stop.Cancel();
        listeners.ForEach(l => l.Dispose());
        TrustCa(false);
    }
}
