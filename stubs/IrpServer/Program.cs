// Stand-in for the IRP certificate server (DNS SRV, IRP with STARTTLS, CA, OCSP and CRL) that the
// app enrols against. Usage: IrpServer [data-file] [state-folder]
// data-file: default irpserver.data beside the program; state-folder (CA keys, issued
// certificates, key archives, revocations): default $IRPSERVER_STATE or ~/.irpserver.
using IrpServer;

var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "irpserver.data");
var stateDir = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("IRPSERVER_STATE")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".irpserver");
using var server = Server.Start(dataFile, stateDir);
foreach (var domain in server.Data.Domains)
    Console.WriteLine($"domain {domain.Name}: IRP 127.0.0.1:{domain["port"]}, version {domain["version"] ?? "1.0"}, {domain["caps"]}");
foreach (var user in server.Data.Users.Values.Where(u => u["qrsalt"] != null))
    Console.WriteLine($"QR code of {user.Name}: {ServerData.QrCode(user)}");
foreach (var domain in server.Data.Domains.Where(d => ServerData.HasCap(d, "GSUITE")))
    foreach (var user in server.Data.Users.Values.Where(u => u.Name.EndsWith("@" + domain.Name, StringComparison.OrdinalIgnoreCase)))
        Console.WriteLine($"Google sign-in of {user.Name}: open {server.Oidc.GoogleRedirect(domain, user.Name)}");
Console.WriteLine($"IrpServer ready (state in {stateDir})");
await Task.Delay(Timeout.Infinite);
