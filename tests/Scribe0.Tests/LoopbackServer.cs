/*
 * Serves HTTP on the loopback address for tests, handing every request to the given async handler.
 * The constructor finds a free port, starts an HttpListener on it, and runs a background loop that
 * accepts contexts until Dispose stops the listener. Each request is handled on its own task, and
 * its response is always closed afterwards.
 */
namespace Scribe0.Tests;

using System.Net;
using System.Net.Sockets;

/// <summary>
/// An HttpListener on 127.0.0.1 and a free port that answers each request with the handler
/// the test gives, until disposed.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Task loop;

    public LoopbackServer(Func<HttpListenerContext, Task> handler)
    {
        // Port 0 makes the OS pick a free port. The probe is stopped at once so that HttpListener
        // can bind to the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        loop = Task.Run(async () =>
        {
            // Stopping the listener in Dispose ends this loop.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once Stop runs, this await throws. The filter below only swallows that case,
                    // so an accept failure while still listening is not hidden.
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                // Each request runs on its own task, so a slow handler, like the one that delays
                // ten seconds, does not hold up the next accept.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await handler(context);
                    }
                    catch (Exception)
                    {
                        // The client went away mid-answer, as a cancelled download does.
                    }
                    finally
                    {
                        // Closing here ends the response even when the handler threw, so the
                        // client is never left waiting.
                        context.Response.Close();
                    }
                });
            }
        });
    }

    public string BaseUrl { get; }

    public void Dispose()
    {
        // Stop ends the accept loop; Close releases the listener.
        listener.Stop();
        listener.Close();
    }
}
