// Stand-in for a Zebra label printer (a device, not rebuilt): it listens for raw ZPL on TCP like the
// printer's port 9100, keeps each connection's bytes as a numbered .zpl file and prints one line per job.
// It reads no commands and answers nothing, as the program expects of a printer (one job per connection).
// Usage: mono ZebraPrinterStandIn.exe [port=9100] [folder=./received-zpl]
using System.Net;
using System.Net.Sockets;

var port = args.Length > 0 ? int.Parse(args[0]) : 9100;
var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "received-zpl");
Directory.CreateDirectory(folder);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Zebra printer stand-in on 127.0.0.1:{port}, writing jobs to {folder}");
var job = 0;
while (true)
{
    using var client = await listener.AcceptTcpClientAsync();
    using var received = new MemoryStream();
    await client.GetStream().CopyToAsync(received);
    job++;
    var path = Path.Combine(folder, $"job-{job:D4}.zpl");
    File.WriteAllBytes(path, received.ToArray());
    var text = System.Text.Encoding.UTF8.GetString(received.ToArray());
    var labels = text.Split(new[] { "^XA" }, StringSplitOptions.None).Length - 1;
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} job {job}: {received.Length} bytes, {labels} label(s) from {client.Client.RemoteEndPoint} -> {Path.GetFileName(path)}");
}
