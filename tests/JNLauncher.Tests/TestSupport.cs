/*
 * Test helpers shared by the suite: a temporary folder, a loopback HTTP server over a folder, a
 * progress recorder that takes reports from any thread, and a builder for minimal Fabric mod jars.
 * FolderServer serves files under its root by URL path from a background thread until it is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;

internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps tests in separate folders.
    /// </summary>
    internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jn-test-" + Guid.NewGuid().ToString("N"));

    internal TempFolder() { Directory.CreateDirectory(Path); }

    /// <summary>
    /// Writes content at a path relative to the folder, creating parent folders and overwriting any
    /// existing file, and returns the full path.
    /// </summary>
    internal string File(string relative, byte[] content)
    {
        string file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        System.IO.File.WriteAllBytes(file, content);
        return file;
    }

    /// <summary>
    /// Cleanup failures such as a file still held open are ignored, so they don't hide the test's
    /// own result.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>Serves a folder over HTTP on 127.0.0.1, as an operator's publish folder would be served.</summary>
internal sealed class FolderServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string root;
    internal readonly Uri Address;

    internal FolderServer(string root)
    {
        this.root = root;
        // The port comes from FreePort, which has already released it, so HttpListener binds it
        // afresh here.
        Address = new Uri("http://127.0.0.1:" + FreePort() + "/");
        listener.Prefixes.Add(Address.ToString());
        listener.Start();
        // A background thread keeps the server from holding the test process open.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Binds port 0 on loopback to learn a currently free port, then releases it.
    /// </summary>
    internal static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes GetContext throw one of these, which ends the
            // loop.
            try { context = listener.GetContext(); }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (InvalidOperationException) { return; }
            // The URL path, minus its leading slash, is taken relative to root; /release.json maps
            // to root/release.json.
            string file = Path.Combine(root, context.Request.Url.AbsolutePath.TrimStart('/'));
            if (File.Exists(file))
            {
                byte[] body = File.ReadAllBytes(file);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else context.Response.StatusCode = 404;
            // Closing the response sends it, including a 404 with no body.
            context.Response.Close();
        }
    }

    public void Dispose() { listener.Close(); }
}

internal sealed class Recorder<T> : IProgress<T>
{
    internal readonly List<T> Reports = new List<T>();
    /// <summary>
    /// The lock lets reports arrive from other threads while the list grows.
    /// </summary>
    public void Report(T value) { lock (Reports) Reports.Add(value); }
}

internal static class Jars
{
    /// <summary>
    /// Without withModInfo the only entry is README.txt, which gives a zip that is not a Fabric
    /// mod.
    /// </summary>
    internal static byte[] Fabric(string id, bool withModInfo = true)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            // leaveOpen keeps memory usable after the archive is disposed; the archive must be
            // disposed first so its central directory is written before ToArray.
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (StreamWriter entry = new StreamWriter(zip.CreateEntry(withModInfo ? "fabric.mod.json" : "README.txt").Open()))
                entry.Write("{\"schemaVersion\":1,\"id\":\"" + id + "\",\"version\":\"1.0.0\"}");
            return memory.ToArray();
        }
    }
}
