// The short example: loads each "TYPE url" pair of its command line through Loader.Instance and,
// doing the host's part, runs the frame loop until every callback has come.
using System;
using System.IO;
using System.Threading;
using AFEngine;
using UnityEngine;

/// <summary>
/// Category 0 is given to every request. Enum.Parse ignores case, so "text" also names TEXT. A name
/// that is not in WWWEnum throws and ends the program.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // The arguments are the cache folder followed by TYPE URL pairs, so a valid count is odd
        // and at least 3. For example, 5 arguments give two pairs, while an even count leaves one
        // TYPE without its URL.
        if (args.Length < 3 || args.Length % 2 == 0) {
            Console.Error.WriteLine("usage: Example CACHE_DIR TYPE URL [TYPE URL ...]");
            Console.Error.WriteLine("TYPE: " + string.Join(", ", Enum.GetNames(typeof(WWWEnum))));
            return 2;
        }
        Loader.Instance.Init(Path.GetFullPath(args[0]));
        int waiting = 0;
        for (int i = 1; i < args.Length; i += 2) {
            LoadInfo info = new LoadInfo(args[i + 1], (WWWEnum)Enum.Parse(typeof(WWWEnum), args[i], true), 0);
            // Only urls starting with "http" are saved to the cache folder. A second run can then
            // read them from that folder.
            info.IsSaveFile = info.Url.StartsWith("http");
            // The url is passed as Param, so the printed line shows which request each result
            // belongs to.
            info.Param = info.Url;
            info.Callback = (obj, param) => {
                Console.WriteLine(param + " -> " + Describe(obj));
                waiting--;
            };
            // The count is raised before Load is called, so it already includes this request
            // whenever its callback runs.
            waiting++;
            Loader.Instance.Load(info);
        }
        // Nothing else resumes coroutines, so this loop does the host's frames. The loop ends only
        // when the last callback has lowered the count to zero.
        while (waiting > 0) {
            FrameLoop.RunFrame();
            Thread.Sleep(1);
        }
        return 0;
    }

    private static string Describe(object obj)
    {
        if (obj == null) {
            return "null";
        }
        if (obj is byte[]) {
            return ((byte[])obj).Length + " bytes";
        }
        if (obj is Texture2D) {
            return "texture " + ((Texture2D)obj).width + "x" + ((Texture2D)obj).height;
        }
        if (obj is AssetBundle) {
            obj = ((AssetBundle)obj).mainAsset;
            return "asset bundle of " + (obj == null ? "no asset" : "a text asset: " + ((TextAsset)obj).text);
        }
        if (obj is TextAsset) {
            return "text asset: " + ((TextAsset)obj).text;
        }
        // The remaining case is the TEXT result, a string. TrimEnd drops trailing newlines from
        // the printed text.
        return "text: " + ((string)obj).TrimEnd();
    }
}
