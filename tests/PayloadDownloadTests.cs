using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

public class PayloadDownloadTests
{
    static readonly Type Download = Setup.Installer.Assembly.GetType("PayloadDownload");

    static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Serves body to each request on 127.0.0.1 until the listener is closed.
    static HttpListener Serve(int port, byte[] body)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(delegate()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static string Fetch(string url, long size, string sha, string cache, List<long> progress)
    {
        return (string)Setup.Call(Download, "Fetch", url, size, sha, cache, (Action<long>)progress.Add);
    }

    [Fact]
    public void FetchDownloadsVerifiesAndReusesTheCache()
    {
        byte[] body = new byte[300000];
        new Random(7).NextBytes(body);
        string sha;
        using (SHA256 hash = SHA256.Create())
            sha = BitConverter.ToString(hash.ComputeHash(body)).Replace("-", "").ToUpperInvariant();
        string cache = Path.Combine(Setup.Home, Guid.NewGuid().ToString("N"));
        int port = FreePort();
        string url = "http://127.0.0.1:" + port + "/downloads/GarneZo.zip";
        List<long> progress = new List<long>();

        string path;
        using (HttpListener server = Serve(port, body))
            path = Fetch(url, body.Length, sha, cache, progress);
        Assert.Equal(body, File.ReadAllBytes(path));
        Assert.Equal(body.Length, progress[progress.Count - 1]);
        Assert.True(progress.Count > 1 && progress[0] < body.Length);

        // No server now: only the cached, verified file can answer.
        progress.Clear();
        Assert.Equal(path, Fetch(url, body.Length, sha, cache, progress));
    }

    [Fact]
    public void FetchRefusesAWrongHashAndKeepsNothing()
    {
        byte[] body = new byte[1000];
        string cache = Path.Combine(Setup.Home, Guid.NewGuid().ToString("N"));
        int port = FreePort();
        using (HttpListener server = Serve(port, body))
            Assert.Throws<IOException>(delegate
            {
                Fetch("http://127.0.0.1:" + port + "/downloads/GarneZo.zip", body.Length, new string('0', 64), cache, new List<long>());
            });
        Assert.Empty(Directory.GetFiles(cache));
    }
}
