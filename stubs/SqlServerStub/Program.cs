// Stand-in for SQL Server used by tests and the example: entry point. Usage: SqlServerStub <port> [<database folder>]
// Listens for TDS on 127.0.0.1:<port> (0 picks a free port; the port is printed) and keeps <database>.db files
// in the folder (default ./data).
using System.Net;
using System.Net.Sockets;
using SqlServerStub;

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
Directory.CreateDirectory(folder);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SqlServerStub listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}, databases in {folder}");
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    new Thread(() => new TdsSession(client, folder).Run()) { IsBackground = true }.Start();
}
