using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AFEngine;
using UnityEngine;
using Xunit;

public class LoaderTests
{
    /// <summary>
    /// Per the Texture2D stub, bytes 16–19 hold the width and bytes 20–23 the height, big-endian.
    /// So the width is 1 &lt;&lt; 8 | 2 = 258 and the height is 3, as asserted below.
    /// </summary>
    static readonly byte[] Png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13,
        0x49, 0x48, 0x44, 0x52, 0, 0, 1, 2, 0, 0, 0, 3 };

    // the inverse of the loader's decoding
    static byte[] Encode(byte[] data)
    {
        // Byte i is raised by (i >> 9) + 1, wrapping past 255. Indexes 0–511 gain 1 and 512–1023
        // gain 2, so the loader's decoding is expected to subtract the same amounts.
        return data.Select((b, i) => (byte)(b + (i >> 9) + 1)).ToArray();
    }

    /// <summary>
    /// A MonoBehaviour is used so the OnLoaded callback has a target that can be destroyed.
    /// </summary>
    class Receiver : MonoBehaviour
    {
        public List<object> got = new List<object>();
        public void OnLoaded(object obj, object param) { got.Add(obj); }
    }

    [Fact]
    public void EngineInitCreatesTheRootOnce()
    {
        // Tests share one process, so Engine may already be up. The guard keeps this first call
        // from logging the error the next lines expect only from the repeated Init.
        if (!Engine.Instance.IsInitialed) {
            Engine.Instance.Init();
        }
        GameObject root = Engine.Instance.GetGameObject();
        Assert.Equal("AFEngine", root.name);
        Assert.Contains("already Init", Host.ErrorsOf(() => Engine.Instance.Init()));
        Assert.Same(root, Engine.Instance.GetGameObject());
    }

    [Fact]
    public void LoaderSetUpAndRefusedLoads()
    {
        Assert.Equal(Host.Cache, Loader.Instance.SavePath);
        Assert.Same(Engine.Instance.GetGameObject(), Loader.Instance.gameObject);
        bool again = true;
        // A second Init, even with another path, is expected to log, return false and leave
        // SavePath on Cache.
        Assert.Contains("only be called once", Host.ErrorsOf(() => again = Loader.Instance.Init(Host.Root)), StringComparison.OrdinalIgnoreCase);
        Assert.False(again);
        Assert.Equal(Host.Cache, Loader.Instance.SavePath);

        string url = Host.Serve("setup.txt", Host.Bytes("x"));
        // A Loader made by AddComponent has had no Init, so Load logs "Not be called" and returns
        // null. A negative category on the real instance is refused the same way.
        Loader fresh = new GameObject("fresh").AddComponent<Loader>();
        Assert.Contains("Not be called", Host.ErrorsOf(() => Assert.Null(fresh.Load(new LoadInfo(url, WWWEnum.TEXT, 0)))));
        Assert.Contains("Category must", Host.ErrorsOf(() => Assert.Null(Loader.Instance.Load(new LoadInfo(url, WWWEnum.TEXT, -1)))));
    }

    [Fact]
    public void LocalFilesLoadAsEachType()
    {
        string text = Host.Serve("local/a.txt", Host.Bytes("hello"));
        // The bytes start with the stub's "UnityFS" signature, so the bundle's one asset is the
        // text "inside".
        string bundle = Host.Serve("local/a.bundle", Host.Bytes("UnityFSinside"));
        LoadInfo info = new LoadInfo(text, WWWEnum.TEXT, 10);
        info.Param = "p";
        List<object> got = new List<object>();
        // Joining obj and param shows that Param comes back unchanged with the result.
        info.Callback = (obj, param) => got.Add(obj + "/" + param);
        Loader.Instance.Load(info);
        Host.RunUntil(() => got.Count > 0);
        Assert.Equal("hello/p", got[0]);

        Assert.Equal(Host.Bytes("hello"), Host.LoadOne(new LoadInfo(text, WWWEnum.BYTES, 10)));
        Texture2D texture = (Texture2D)Host.LoadOne(new LoadInfo(Host.Serve("local/a.png", Png), WWWEnum.TEXTURE, 10));
        Assert.Equal(258, texture.width);
        Assert.Equal(3, texture.height);
        // the bundle stays loaded after its callbacks
        Assert.Equal("inside", ((TextAsset)((AssetBundle)Host.LoadOne(new LoadInfo(bundle, WWWEnum.ASSETBUNDLE, 10))).mainAsset).text);
        // MAIN_ASSET hands over the bundle's main asset itself rather than the bundle.
        Assert.Equal("inside", ((TextAsset)Host.LoadOne(new LoadInfo(bundle, WWWEnum.MAIN_ASSET, 11))).text);
    }

    [Fact]
    public void HttpLoadGoesRemoteAndIsCachedUnderItsPath()
    {
        Host.Serve("web/page.txt", Host.Bytes("remote"));
        string url = Host.HttpBase + "web/page.txt";
        string cached = Host.Cache + "web/page.txt";
        // Before any load, nothing is cached, so the local path is "".
        Assert.Equal("", Loader.Instance.GetLocalPathFromUrl(url));

        LoadInfo info = new LoadInfo(url, WWWEnum.TEXT, 20);
        info.IsSaveFile = true;
        Assert.Equal("remote", Host.LoadOne(info));
        // An uncached http url is moved to the remote twin of its category, -(20 + 1) = -21.
        Assert.Equal(-21, info.Category);
        Assert.Equal(cached, Loader.Instance.GetLocalPathFromUrl(url));

        // once cached it loads from the file, even with the server's copy gone
        File.Delete(Path.Combine(Host.Served, "web/page.txt"));
        LoadInfo again = new LoadInfo(url, WWWEnum.TEXT, 20);
        Assert.Equal("remote", Host.LoadOne(again));
        Assert.Equal("file://" + cached, again.Url);
        Assert.Equal(20, again.Category);

        // IsChangeCategory false keeps an uncached http url in its own category
        Host.Serve("web/stay.txt", Host.Bytes("stay"));
        LoadInfo stay = new LoadInfo(Host.HttpBase + "web/stay.txt", WWWEnum.TEXT, 22);
        // Without IsSaveFile nothing is cached, so the local path stays "".
        stay.IsChangeCategory = false;
        Assert.Equal("stay", Host.LoadOne(stay));
        Assert.Equal(22, stay.Category);
        Assert.Equal("", Loader.Instance.GetLocalPathFromUrl(stay.Url));
    }

    [Fact]
    public void FormIsPosted()
    {
        LoadInfo info = new LoadInfo(Host.HttpBase + "post", WWWEnum.TEXT, 30);
        info.Form = new WWWForm();
        info.Form.AddField("name", "a b");
        info.Form.AddField("n", "1");
        // FormUrlEncodedContent encodes the space as "+" and joins the fields in order with "&".
        // The Host listener echoes it back.
        Assert.Equal("name=a+b&n=1", Host.LoadOne(info));
    }

    [Fact]
    public void DecodingByType()
    {
        // With 600 bytes, Encode adds 1 to indexes 0–511 and 2 to 512–599, so both steps of the
        // decoding are exercised.
        byte[] plain = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
        byte[] bundle = Host.Bytes("UnityFS").Concat(plain).ToArray();
        string bytesUrl = Host.Serve("decode/plain.bin", Encode(plain));
        string bundleUrl = Host.Serve("decode/a.bundle", Encode(bundle));
        Func<string, WWWEnum, int, object> load = (url, type, category) => {
            LoadInfo info = new LoadInfo(url, type, category);
            info.NeedDecode = true;
            return Host.LoadOne(info);
        };

        Assert.Equal(plain, load(bytesUrl, WWWEnum.BYTES, 40));
        Assert.IsType<AssetBundle>(load(bundleUrl, WWWEnum.ASSETBUNDLE, 40));
        Assert.Equal(plain, ((TextAsset)load(bundleUrl, WWWEnum.MAIN_ASSET, 41)).bytes);
        // With NeedDecode, TEXTURE is expected to hand back the decoded bundle's main asset, not a
        // Texture2D.
        Assert.Equal(plain, ((TextAsset)load(bundleUrl, WWWEnum.TEXTURE, 42)).bytes);
        // TEXT is not decoded, so its bytes come back as written.
        Assert.Equal("encoded?", load(Host.Serve("decode/a.txt", Host.Bytes("encoded?")), WWWEnum.TEXT, 40));

        // a saved file keeps the bytes as they came
        LoadInfo saved = new LoadInfo(Host.HttpBase + "decode/plain.bin", WWWEnum.BYTES, 43);
        saved.NeedDecode = true;
        saved.IsSaveFile = true;
        Assert.Equal(plain, Host.LoadOne(saved));
        // The callback gets decoded bytes, while the cached file keeps the encoded ones.
        Assert.Equal(Encode(plain), File.ReadAllBytes(Host.Cache + "decode/plain.bin"));
    }

    [Fact]
    public void FailuresCallBackWithNull()
    {
        string page = Host.Serve("errors/page.html", Host.Bytes("<html>login</html>"));
        // The failures are, in order: a missing file, a 404, a port with no listener (FreePort
        // released it), and an empty url, which the WWW stub refuses.
        Assert.Null(Host.LoadOne(new LoadInfo(page + ".missing", WWWEnum.TEXT, 50)));
        Assert.Null(Host.LoadOne(new LoadInfo(Host.HttpBase + "errors/none", WWWEnum.TEXT, 50)));
        Assert.Null(Host.LoadOne(new LoadInfo("http://127.0.0.1:" + Host.FreePort() + "/x", WWWEnum.TEXT, 50)));
        Assert.Null(Host.LoadOne(new LoadInfo("", WWWEnum.TEXT, 51)));

        // an HTML page fails only on a carrier data network
        Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
        try {
            Assert.Null(Host.LoadOne(new LoadInfo(page, WWWEnum.BYTES, 52)));
        } finally {
            // internetReachability is static, so it is reset even if the assert fails. Category 53
            // then shows the same page loads on a local network.
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        }
        Assert.NotNull(Host.LoadOne(new LoadInfo(page, WWWEnum.BYTES, 53)));
    }

    [Fact]
    public void DestroyedTargetOrParamIsNotCalledBack()
    {
        string url = Host.Serve("dead.txt", Host.Bytes("x"));
        Receiver receiver = new GameObject("receiver").AddComponent<Receiver>();
        LoadInfo toDead = new LoadInfo(url, WWWEnum.TEXT, 60);
        // Both targets are destroyed after Load but before any frame runs, so neither callback is
        // expected to come.
        toDead.Callback = receiver.OnLoaded;
        GameObject param = new GameObject("param");
        List<object> got = new List<object>();
        LoadInfo withDeadParam = Host.Info(url, WWWEnum.TEXT, 61, got);
        withDeadParam.Param = param;
        Loader.Instance.Load(toDead);
        Loader.Instance.Load(withDeadParam);
        UnityEngine.Object.Destroy(receiver);
        UnityEngine.Object.Destroy(param);

        // A third load of the same file shows the url works. RunFor then gives the two dropped
        // callbacks time to come if they were going to.
        Assert.Equal("x", Host.LoadOne(new LoadInfo(url, WWWEnum.TEXT, 62)));
        Host.RunFor(0.5);
        Assert.Empty(receiver.got);
        Assert.Empty(got);
    }

    [Fact]
    public void ExamplePrintsEachLoadAndReadsTheCacheLater()
    {
        string file = Host.Serve("example/a.txt", Host.Bytes("local"));
        Host.Serve("example/b.bin", Host.Bytes("12345"));
        string http = Host.HttpBase + "example/b.bin";
        string cache = Path.Combine(Host.Root, "example-cache");
        Func<string, string> run = args => {
            // The example gets its own cache folder, separate from the Loader in this process.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll") + " " + cache + " " + args);
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start)) {
                // Standard output is read before WaitForExit so a full pipe cannot block the
                // child. The wait is capped at 30 seconds.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                return output;
            }
        };

        string first = run("TEXT " + file + " BYTES " + http);
        Assert.Contains(file + " -> text: local", first);
        Assert.Contains(http + " -> 5 bytes", first);
        File.Delete(Path.Combine(Host.Served, "example/b.bin"));
        // The server's copy is gone, so the second run can only have found the 5 bytes in
        // example-cache.
        Assert.Contains(http + " -> 5 bytes", run("BYTES " + http));
    }
}
