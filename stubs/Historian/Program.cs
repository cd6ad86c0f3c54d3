// Stand-in for the historian's servers (its SQL Server database Runtime and its HTTP services), for tests
// and the example; not part of the library. Options: see Settings. Retrieval modes other than Cyclic and Delta are
// answered as Cyclic (Retrieval.cs).
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Historian;

public static class Program
{
    public static int Main(string[] args)
    {
        Settings settings = Settings.Parse(args);
        HistorianData data = HistorianData.Load(settings.DataPath);
        settings.ApplyTo(data);
        var engine = new SqlEngine(data);
        X509Certificate2 certificate = LocalhostCertificate.LoadOrCreate(settings.CertDir);
        var tds = new TdsServer(engine, settings.TdsPort, certificate);
        var http = new HttpSide(settings, data, engine);
        tds.Start();
        http.Start();
        Console.WriteLine("Historian stand-in listening: tds=127.0.0.1:" + settings.TdsPort + " http=127.0.0.1:" + settings.HttpPort);
        var stop = new ManualResetEventSlim();
        using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
        using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
        {
            stop.Wait();
        }
        http.Stop();
        tds.Stop();
        return 0;
    }
}
