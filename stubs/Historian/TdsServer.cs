// Stand-in for the historian's SQL Server endpoint: a TDS 7.4 listener on 127.0.0.1 that answers every
// connection (PRELOGIN, TLS, LOGIN7, SQL batches, sp_executesql) from an ISqlEngine.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Historian;

public sealed class TdsServer
{
    private readonly ISqlEngine engine;
    private readonly int port;
    private readonly X509Certificate2 certificate;
    private readonly HashSet<Socket> clients = new HashSet<Socket>();
    private TcpListener listener;

    public TdsServer(ISqlEngine engine, int port, X509Certificate2 certificate)
    {
        this.engine = engine;
        this.port = port;
        this.certificate = certificate;
    }

    /// <summary>Starts listening; each connection is served on its own thread.</summary>
    public void Start()
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        TcpListener current = listener;
        new Thread(() => Accept(current)) { IsBackground = true, Name = "TDS listener" }.Start();
    }

    /// <summary>Closes the listener and every open client connection.</summary>
    public void Stop()
    {
        listener?.Stop();
        lock (clients)
        {
            foreach (Socket socket in clients)
            {
                socket.Close();
            }
            clients.Clear();
        }
    }

    private void Accept(TcpListener current)
    {
        while (true)
        {
            Socket socket;
            try
            {
                socket = current.AcceptSocket();
            }
            catch (Exception)
            {
                return;
            }
            socket.NoDelay = true;
            lock (clients)
            {
                clients.Add(socket);
            }
            new Thread(() => Serve(socket)) { IsBackground = true, Name = "TDS connection" }.Start();
        }
    }

    private void Serve(Socket socket)
    {
        try
        {
            new TdsConnection(engine, certificate, socket).Run();
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException
            || e is EndOfStreamException || e is System.Security.Authentication.AuthenticationException)
        {
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("TDS connection failed: " + e);
        }
        finally
        {
            lock (clients)
            {
                clients.Remove(socket);
            }
            socket.Close();
        }
    }
}
