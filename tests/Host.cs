/*
 * Every test runs against the one Loader.Instance, which can be initialised only once, so they all
 * share its cache and queues. The assembly attribute below makes the tests run one at a time.
 * Static fields initialise in textual order before the static constructor body runs, so Root
 * exists before Cache and Served are built from it, and the port in HttpBase is chosen before the
 * listener binds it. The helpers then drive loads by calling FrameLoop.RunFrame until a condition
 * holds or a time limit passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AFEngine;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The host's part for the tests: one Loader.Init on a temp cache, files in a temp folder, an http
// listener on 127.0.0.1 serving them (404 when missing, a POST's body echoed), and the frame loop.
static class Host
{
    public static readonly string Root = Directory.CreateTempSubdirectory("afengine").FullName;
    /// <summary>
    /// The trailing "/" matters: tests compare SavePath with Cache and build cached paths by plain
    /// concatenation, as in Cache + "web/page.txt".
    /// </summary>
    public static readonly string Cache = Path.Combine(Root, "cache") + "/";
    public static readonly string Served = Path.Combine(Root, "served");
    /// <summary>
    /// FreePort lets the system pick a free port by binding port 0, then releases it so the
    /// listener can bind it.
    /// </summary>
    public static readonly string HttpBase = "http://127.0.0.1:" + FreePort() + "/";

    static Host()
    {
        Directory.CreateDirectory(Served);
        Loader.Instance.Init(Cache);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(HttpBase);
        listener.Start();
        // The thread is a background thread so the test process can exit while it is blocked in
        // GetContext. It serves one request at a time.
        new Thread(() => {
            while (true) {
                HttpListenerContext context = listener.GetContext();
                // The leading "/" is trimmed because Path.Combine returns a rooted second argument
                // on its own, which would ignore Served.
                string path = Path.Combine(Served, context.Request.Url.AbsolutePath.TrimStart('/'));
                byte[] body = null;
                // A POST echoes its body whatever the path. FormIsPosted relies on this to see the
                // encoded form.
                if (context.Request.HttpMethod == "POST") {
                    MemoryStream posted = new MemoryStream();
                    context.Request.InputStream.CopyTo(posted);
                    body = posted.ToArray();
                } else if (File.Exists(path)) {
                    body = File.ReadAllBytes(path);
                } else {
                    context.Response.StatusCode = 404;
                }
                if (body != null) {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                // Close sends the response. A missing file gives 404 with an empty body.
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public static int FreePort()
    {
        TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        return port;
    }

    // writes a served file; returns its file:// url (its http url is HttpBase + name)
    public static string Serve(string name, byte[] data)
    {
        string path = Path.Combine(Served, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        return "file://" + path;
    }

    public static LoadInfo Info(string url, WWWEnum type, int category, List<object> got)
    {
        LoadInfo info = new LoadInfo(url, type, category);
        // Several requests may share one list, so a test can count how many callbacks have come.
        info.Callback = (obj, param) => got.Add(obj);
        return info;
    }

    // loads one request and runs frames until its callback has come
    public static object LoadOne(LoadInfo info)
    {
        List<object> got = new List<object>();
        // This replaces any callback already set on info.
        info.Callback = (obj, param) => got.Add(obj);
        Loader.Instance.Load(info);
        RunUntil(() => got.Count > 0);
        return got[0];
    }

    public static void RunUntil(Func<bool> done, double seconds = 10)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done()) {
            // A wait that never ends fails the test instead of hanging it.
            Assert.True(DateTime.Now < end, "timed out waiting on the frame loop");
            FrameLoop.RunFrame();
            Thread.Sleep(1);
        }
    }

    // runs frames for a while, for what must not happen
    public static void RunFor(double seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        // RunUntil's limit is seconds + 5, so its timeout never fires before the wanted end.
        RunUntil(() => DateTime.Now >= end, seconds + 5);
    }

    public static string ErrorsOf(Action action)
    {
        // The stub's Debug.LogError writes to Console.Error, so swapping the writer captures
        // logged errors. The finally block restores the writer even if action throws.
        TextWriter error = Console.Error;
        StringWriter captured = new StringWriter();
        Console.SetError(captured);
        try {
            action();
        } finally {
            Console.SetError(error);
        }
        return captured.ToString();
    }

    public static byte[] Bytes(string text)
    {
        return System.Text.Encoding.UTF8.GetBytes(text);
    }
}
