/*
 * Covers the queues behind Loader.Instance. Duplicates of a url and type in one category share one
 * load and its result. Results tagged with ManageTag are reused until cleared. ClearQueue and
 * ClearAllQueues drop waiting requests except those marked ClearStillCallback. The last test
 * drives a LoadInfoQueue directly through its public fields, checking that ClearNotCallback
 * empties it and marks it cancelled.
 */
using System.Collections.Generic;
using AFEngine;
using UnityEngine;
using Xunit;

public class QueueTests
{
    [Fact]
    public void DuplicatesShareOneDownloadAndItsFailure()
    {
        string url = Host.Serve("dup.txt", Host.Bytes("shared"));
        List<object> got = new List<object>();
        Loader.Instance.Load(Host.Info(url, WWWEnum.TEXT, 70, got));
        Loader.Instance.Load(Host.Info(url, WWWEnum.TEXT, 70, got));
        // Both callbacks get the very same object, so the second request joined the first instead
        // of loading again.
        Host.RunUntil(() => got.Count == 2);
        Assert.Equal("shared", got[0]);
        Assert.Same(got[0], got[1]);

        // an uncached http url waits in the remote twin, where its duplicate finds it
        got.Clear();
        string missing = Host.HttpBase + "dup-missing.txt";
        // This uncached http request moves to the twin, -(71 + 1) = -72.
        Loader.Instance.Load(Host.Info(missing, WWWEnum.TEXT, 71, got));
        LoadInfo duplicate = Host.Info(missing, WWWEnum.TEXT, 71, got);
        duplicate.IsChangeCategory = false;
        Loader.Instance.Load(duplicate);
        // Even with IsChangeCategory false, the duplicate is placed in -72, where the waiting
        // original is.
        Assert.Equal(-72, duplicate.Category);
        Host.RunUntil(() => got.Count == 2);
        // The url gives 404, so both requests share the failure and get null.
        Assert.Equal(new object[] { null, null }, got);
    }

    [Fact]
    public void ManagedResultsAreReusedUntilCleared()
    {
        string url = Host.Serve("managed/a.txt", Host.Bytes("kept"));
        string other = Host.Serve("managed/b.txt", Host.Bytes("other"));
        List<object> got = new List<object>();
        List<object> sameType = new List<object>();
        List<object> otherType = new List<object>();
        LoadInfo managed = Host.Info(url, WWWEnum.TEXT, 80, got);
        managed.ManageTag = "managed-tag";
        Loader.Instance.Load(managed);
        // queued behind another load in their own categories, these find the managed result
        Loader.Instance.Load(Host.Info(other, WWWEnum.TEXT, 81, new List<object>()));
        Loader.Instance.Load(Host.Info(url, WWWEnum.TEXT, 81, sameType));
        Loader.Instance.Load(Host.Info(other, WWWEnum.TEXT, 82, new List<object>()));
        Loader.Instance.Load(Host.Info(url, WWWEnum.BYTES, 82, otherType));
        Host.RunUntil(() => sameType.Count > 0);
        Host.RunFor(0.5);
        Assert.Same(got[0], sameType[0]);
        // A request of another type for the managed url is expected to get no callback within the
        // half second.
        Assert.Empty(otherType);
        // When a managed result exists, Load returns it directly. Otherwise it returns null, as at
        // 897.
        Assert.Same(got[0], Loader.Instance.Load(new LoadInfo(url, WWWEnum.TEXT, 83)));

        // DontDestroy survives the clears that don't ask for it
        managed = new LoadInfo(other, WWWEnum.TEXT, 84);
        managed.ManageTag = "managed-tag";
        managed.DontDestroy = true;
        Host.LoadOne(managed);
        // Clears with false drop the first result but keep the DontDestroy one. The clear with
        // true then drops that too.
        Loader.Instance.ClearManagedByTag("managed-tag", false);
        Loader.Instance.ClearAllManaged(false);
        Assert.Null(Loader.Instance.Load(new LoadInfo(url, WWWEnum.TEXT, 85)));
        Assert.Equal("other", Loader.Instance.Load(new LoadInfo(other, WWWEnum.TEXT, 85)));
        Loader.Instance.ClearManagedByTag("managed-tag", true);
        Assert.Null(Loader.Instance.Load(new LoadInfo(other, WWWEnum.TEXT, 86)));
    }

    [Fact]
    public void ClearingDropsWaitingRequestsButKeepsClearStillCallback()
    {
        string url = Host.Serve("clear.txt", Host.Bytes("c"));
        List<object> dropped = new List<object>();

        // a download in flight ends without its callback, unless it is ClearStillCallback
        Loader.Instance.Load(Host.Info(url, WWWEnum.TEXT, 91, dropped));
        List<object> stillGot = new List<object>();
        LoadInfo inFlight = Host.Info(url, WWWEnum.TEXT, 92, stillGot);
        inFlight.ClearStillCallback = true;
        Loader.Instance.Load(inFlight);
        // One frame lets both downloads start before everything is cleared.
        FrameLoop.RunFrame();
        Loader.Instance.ClearAllQueues();
        // Only the ClearStillCallback request is expected to call back. The dropped list is
        // checked empty at the end.
        Host.RunUntil(() => stillGot.Count > 0);

        // waiting requests and duplicates go, in the category and its remote twin
        List<string> kept = new List<string>();
        Loader.Instance.Load(Host.Info(url, WWWEnum.TEXT, 90, dropped));
        Loader.Instance.Load(Host.Info(url, WWWEnum.TEXT, 90, dropped));
        // The http form of the same file goes to the twin -91, which ClearQueue(90) is expected to
        // clear as well.
        Loader.Instance.Load(Host.Info(Host.HttpBase + "clear.txt", WWWEnum.TEXT, 90, dropped));
        for (int i = 0; i < 2; i++) {
            string name = "kept" + i;
            LoadInfo still = new LoadInfo(Host.Serve(name + ".txt", Host.Bytes(name)), WWWEnum.TEXT, 90);
            still.ClearStillCallback = true;
            still.Callback = (obj, param) => kept.Add((string)obj);
            Loader.Instance.Load(still);
        }
        Loader.Instance.ClearQueue(90);
        Host.RunUntil(() => kept.Count == 2);
        // Requests kept through a clear still come back in the order they were queued.
        Assert.Equal(new[] { "kept0", "kept1" }, kept);
        // After the clear, category 90 still loads normally.
        Assert.Equal("c", Host.LoadOne(new LoadInfo(url, WWWEnum.TEXT, 90)));
        Host.RunFor(0.5);
        Assert.Empty(dropped);
    }

    [Fact]
    public void ClearNotCallbackEmptiesTheQueueWholly()
    {
        LoadInfoQueue queue = new LoadInfoQueue();
        LoadInfo still = new LoadInfo("u", WWWEnum.TEXT, 0);
        still.ClearStillCallback = true;
        queue.Enqueue(new LoadInfo("t", WWWEnum.TEXT, 0));
        queue.Enqueue(still);
        // RestLoadInfo maps a url to the requests waiting on it. IsInMiddleWWW is set by hand to
        // act as a download in flight.
        queue.RestLoadInfo["t"] = new List<LoadInfo> { still };
        queue.IsInMiddleWWW = true;
        queue.ClearNotCallback();
        // ClearNotCallback removes even the ClearStillCallback request, unlike the Loader's
        // clears.
        Assert.Equal(0, queue.Count());
        Assert.Empty(queue.RestLoadInfo);
        Assert.True(queue.IsCancelled);
    }
}
