/*
 * Checks EventSystem<T> through its public calls. Listeners of zero, one or two arguments are
 * added under an id and run in the order added when that id is triggered, and RemoveListener takes
 * one out. The second test fixes the failure rules: each id holds one delegate type, a throwing
 * listener is reported to the static logger without stopping the others, and a listener whose
 * MonoBehaviour target was destroyed is skipped and dropped.
 */
using System;
using System.Collections.Generic;
using AFEngine;
using UnityEngine;
using Xunit;

public class EventSystemTests
{
    class Listener : MonoBehaviour
    {
        public int calls;
        public void On() { calls++; }
    }

    [Fact]
    public void ListenersOfEachArityRunInOrderUntilRemoved()
    {
        EventSystem<string> events = new EventSystem<string>();
        List<string> seen = new List<string>();
        // The delegate is kept in a variable so the very same instance can be passed back to
        // RemoveListener. The second listener stays, which gives the final "second" in the list.
        Action first = () => seen.Add("first");
        events.AddListener("zero", first);
        events.AddListener("zero", () => seen.Add("second"));
        events.AddListener<int>("one", n => seen.Add("one " + n));
        events.AddListener<int, string>("two", (n, s) => seen.Add("two " + n + s));

        events.Trigger("zero");
        events.Trigger("one", 1);
        events.Trigger("two", 2, "b");
        events.RemoveListener("zero", first);
        events.Trigger("zero");

        Assert.Equal(new[] { "first", "second", "one 1", "two 2b", "second" }, seen);
    }

    [Fact]
    public void MismatchedTypesThrowAndFailuresStayWithTheirListener()
    {
        EventSystem<int> events = new EventSystem<int>();
        events.AddListener<int>(1, n => { });
        // Id 1 already holds a one-int listener. Adding a string listener, or triggering with no
        // argument, is expected to throw.
        Assert.ThrowsAny<Exception>(() => events.AddListener<string>(1, s => { }));
        Assert.ThrowsAny<Exception>(() => events.Trigger(1));

        // a throwing listener goes to logger, the next still runs
        List<string> logged = new List<string>();
        // The logger is static on EventSystem<int>, so every instance shares it. It is reset to
        // null right after the trigger.
        EventSystem<int>.logger = logged.Add;
        int after = 0;
        events.AddListener(2, () => { throw new InvalidOperationException("boom"); });
        events.AddListener(2, () => after++);
        events.Trigger(2);
        EventSystem<int>.logger = null;
        Assert.Equal(1, after);
        Assert.Contains("boom", Assert.Single(logged));

        // a destroyed target is skipped and dropped: its id then takes a listener of another type
        Listener dead = new GameObject("listener").AddComponent<Listener>();
        events.AddListener(3, dead.On);
        UnityEngine.Object.Destroy(dead);
        events.Trigger(3);
        // Trigger(3) dropped the destroyed listener, so id 3 is empty again and a one-int listener
        // no longer throws.
        events.AddListener<int>(3, n => { });
        Assert.Equal(0, dead.calls);
    }
}
