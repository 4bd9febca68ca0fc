// Stand-in for the host's part of Unity, not Unity itself: the frame loop that runs coroutines.
// The example and the tests call FrameLoop.RunFrame() in a loop, as Unity calls its frames.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class FrameLoop
    {
        private class Routine
        {
            public IEnumerator body;
            public double resumeAt;
        }

        private static readonly List<Routine> mRoutines = new List<Routine>();
        private static readonly Stopwatch mClock = Stopwatch.StartNew();

        /// <summary>
        /// Runs one frame: resumes each running coroutine whose yielded value is done.
        /// </summary>
        public static void RunFrame()
        {
            foreach (Routine routine in mRoutines.ToArray()) {
                if (IsReady(routine)) {
                    Step(routine);
                }
            }
        }

        // As in Unity, a new coroutine runs at once up to its first yield.
        internal static void Start(IEnumerator body)
        {
            Routine routine = new Routine();
            routine.body = body;
            mRoutines.Add(routine);
            Step(routine);
        }

        private static void Step(Routine routine)
        {
            if (!routine.body.MoveNext()) {
                mRoutines.Remove(routine);
                return;
            }
            WaitForSeconds wait = routine.body.Current as WaitForSeconds;
            routine.resumeAt = mClock.Elapsed.TotalSeconds + (wait != null ? wait.seconds : 0);
        }

        // null and WaitForSeconds: the next frame past the time; WWW and AsyncOperation: once done
        private static bool IsReady(Routine routine)
        {
            object current = routine.body.Current;
            if (current is WWW) {
                return ((WWW)current).isDone;
            }
            if (current is AsyncOperation) {
                return ((AsyncOperation)current).isDone;
            }
            return mClock.Elapsed.TotalSeconds >= routine.resumeAt;
        }
    }

    public class WaitForSeconds
    {
        internal float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            System.Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            System.Console.Error.WriteLine(message);
        }
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        // Unity reads this from the device; here it stays on a local network unless a test sets it.
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
    }
}
