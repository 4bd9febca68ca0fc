/*
 * Downloads resources through Unity's WWW and hands each result to callbacks, with one queue and
 * one coroutine per numeric category. Load first looks for the url in the category's local and
 * remote queues. It then swaps an http url for an existing cached file or moves it to the negative
 * remote category, creates that category's queue and coroutine if needed, and returns data already
 * held in mManageDict. Otherwise it queues the request or attaches it as a duplicate of one in
 * progress. RoutineUpdate takes one request at a time, downloads it, optionally saves and decodes
 * it, calls the request's callback and every duplicate's, and stores tagged results in
 * mManageDict. Init must be called with a save path first, or Load returns null.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System;

using UnityEngine;

namespace AFEngine
{
    //
    public class Loader : MonoBehaviour
    {
        /// <summary>
        /// One cached result together with the tag and dontDestroy flag that decide which clear
        /// calls remove it.
        /// </summary>
        private struct ManageInfo
        {
            public string manageTag;
            public object data;
            public WWWEnum type;
            public bool dontDestroy;
        }

        private static Loader the_instance;

        /// <summary>
        /// Created on first use: initializes Engine if needed and adds the loader as a component of
        /// Engine's root object, which gives it a host for coroutines.
        /// </summary>
        public static Loader Instance
        {
            get
            {
                if (the_instance == null) {
                    if (!Engine.Instance.IsInitialed) {
                        Engine.Instance.Init();
                    }
                    the_instance = Engine.Instance.GetGameObject().AddComponent<Loader>();
                }
                return the_instance;
            }
        }

        private Dictionary<string, ManageInfo> mManageDict = new Dictionary<string, ManageInfo>();
        /// <summary>
        /// Each category c &gt;= 0 may have a remote twin -(c + 1), so category 0 pairs with -1 and
        /// category 3 with -4.
        /// </summary>
        private Dictionary<int, LoadInfoQueue> mLoadQueues = new Dictionary<int, LoadInfoQueue>();

        private string mSavePath;
        public string SavePath { get { return mSavePath; } }

        /// <summary>
        /// initial load save path
        /// </summary>
        /// <param name="savePath"></param>
        public bool Init(string savePath)
        {
            if (mInitialed) {
                Debug.LogError("!!! Loader Init can Only be called once");
                return false;
            }

            // Ensures a trailing slash so cache paths can be appended directly: "cache" becomes
            // "cache/".
            mSavePath = savePath.EndsWith("/") ? savePath : savePath + "/";
            mInitialed = true;
            return true;
        }

        /// <summary>
        /// whether the url is already queued or downloading in the category
        /// </summary>
        /// <param name="url"></param>
        /// <param name="category"></param>
        /// <param name="the_category"></param>
        /// <returns></returns>
        private bool IsUrlHandled(string url, int category, ref int the_category)
        {
            // An empty url is reported as handled and the_category is left as it was.
            if (string.IsNullOrEmpty(url))
            {
                return true;
            }
            if(mLoadQueues.ContainsKey(category))
            {
                LoadInfoQueue queue = mLoadQueues[category];
                if(queue.Contains(url))
                {
                    the_category = category;
                    return true;
                }
                return false;
            }
            return false;
        }

        public object Load(LoadInfo info)
        {
            if (!mInitialed) {
                Debug.LogError("!!! Loader Init is Not be called");
                return null;
            }

            // Category must be >= 0
            // negative categories are used for the queues of remote downloads.
            if (info.Category < 0) {
                Debug.LogError("!!! Category must >= 0");
                return null;
            }

            // Checks the requested queue and then its remote twin, for example 2 and then -3; the
            // first queue holding the url sets containCategory.
            int containCategory = info.Category;
            bool isHandled = IsUrlHandled(info.Url, info.Category, ref containCategory) ||
                             IsUrlHandled(info.Url, -(info.Category + 1), ref containCategory);
            // modifty the load info if the exist file in local
            ProcessLocalExist(info, isHandled, containCategory);
            // Read after ProcessLocalExist because that call may have moved the request to another
            // category.
            int spawnCategory = info.Category;

            // spawn a coroutine if not exist
            if (!mLoadQueues.ContainsKey(spawnCategory))
            {
                // The new queue is registered before its coroutine starts, so the enqueue below
                // finds it.
                bool isSuccessSpawned = SpawnCoroutine(spawnCategory);
                if(!isSuccessSpawned)
                {
                    return null;
                }
            }

            ManageInfo manageInfo;
            // already loaded
            if (mManageDict.TryGetValue(info.Url, out manageInfo)) {
                return manageInfo.data;
            }

            LoadInfoQueue queue =  mLoadQueues[spawnCategory];
            string url = info.Url;
            // the current downloading info was repeatted.
            if (queue.Contains(url))
            {
                List<LoadInfo> restInfos = null;
                if (queue.RestLoadInfo.TryGetValue(url, out restInfos))
                {
                    restInfos.Add(info);
                }
                else
                {
                    restInfos = new List<LoadInfo>();
                    restInfos.Add(info);
                    queue.RestLoadInfo.Add(url, restInfos);
                }
            }
            else {
                queue.Enqueue(info);
            }

            // Queued requests get null here; their data arrives later through Callback.
            return null;
        }

        public void ClearQueue(int category)
        {
            LoadInfoQueue loadInfoQueue = null;
            // Clearing a category also clears its remote twin, since Load may have moved its
            // requests there.
            int ncategory = -(category + 1);
            if (mLoadQueues.TryGetValue(category, out loadInfoQueue))
            {
                loadInfoQueue.Clear();
                // Only duplicates marked ClearStillCallback stay attached; emptied lists remain in
                // the dictionary under their url.
                this.ClearRestLoadInfo(loadInfoQueue.RestLoadInfo);
            }
            if(mLoadQueues.TryGetValue(ncategory, out loadInfoQueue))
            {
                loadInfoQueue.Clear();
                this.ClearRestLoadInfo(loadInfoQueue.RestLoadInfo);
            }
        }

        private void ClearRestLoadInfo(Dictionary<string, List<LoadInfo>> restLoadInfo)
        {
            List<LoadInfo> removeInfoList;
            // For each url, collects the duplicates to drop first, then removes them, so the scan
            // never runs over a list that is changing.
            foreach(List<LoadInfo> infos in restLoadInfo.Values)
            {
                removeInfoList = new List<LoadInfo>();
                for (int i = 0; i < infos.Count; i++)
                {
                    if (!infos[i].ClearStillCallback)
                    {
                        removeInfoList.Add(infos[i]);
                    }
                }
                // remove
                for (int j = 0; j < removeInfoList.Count; j++)
                {
                    infos.Remove(removeInfoList[j]);
                }
            }
        }

        public void ClearAllQueues()
        {
            foreach (LoadInfoQueue queue in mLoadQueues.Values)
            {
                queue.Clear();
                this.ClearRestLoadInfo(queue.RestLoadInfo);
            }
        }

        public void ClearManagedByTag(string tag, bool isCleanDontDestroy)
        {
            List<string> removeKeyList = new List<string>();
            foreach (KeyValuePair<string, ManageInfo> kv in mManageDict)
            {
                // With isCleanDontDestroy set, entries with the tag are removed even when marked
                // dontDestroy.
                if (isCleanDontDestroy)
                {
                    if (kv.Value.manageTag == tag)
                    {
                        removeKeyList.Add(kv.Key);
                    }
                }
                else
                {
                    if (kv.Value.manageTag == tag && !kv.Value.dontDestroy)
                    {
                        removeKeyList.Add(kv.Key);
                    }
                }
            }
            // Keys are removed after the scan because a Dictionary cannot change during foreach.
            for (int i = 0; i < removeKeyList.Count; ++i)
            {
                mManageDict.Remove(removeKeyList[i]);
            }
        }

        /// <summary>
        /// clear all manage
        /// </summary>
        /// <param name="isCleanDontDestroy"></param>
        public void ClearAllManaged(bool isCleanDontDestroy)
        {
            if (isCleanDontDestroy)
            {
                mManageDict.Clear();
            }
            else
            {
                List<string> removeKeyList = new List<string>();
                foreach (KeyValuePair<string, ManageInfo> kv in mManageDict)
                {
                    if (!kv.Value.dontDestroy)
                    {
                        removeKeyList.Add(kv.Key);
                    }
                }
                for (int i = 0; i < removeKeyList.Count; ++i)
                {
                    mManageDict.Remove(removeKeyList[i]);
                }
            }
        }
        /// <summary>
        /// Cached wait objects so each restart of RoutineUpdate allocates no new wait.
        /// </summary>
        private WaitForSeconds mNoWaitTime = new WaitForSeconds(0f);
        private WaitForSeconds mMoreWaitTime = new WaitForSeconds(0.2f);

        /// <summary>
        /// Each run handles at most one request, then starts a fresh copy of itself and ends.
        /// delaytime carries how the previous run ended: 0.2 after idle polling, otherwise 0.
        /// </summary>
        IEnumerator RoutineUpdate(int category, float delaytime = 0.0f)
        {
            // An exact float compare works here because delaytime only ever receives the literals
            // 0 and 0.2f.
            if (delaytime == 0.2f)
            {
                yield return mMoreWaitTime;
            }
            else
            {
                yield return mNoWaitTime;
            }
            while (true)
            {
                // if not found the queue
                if (!mLoadQueues.ContainsKey(category))
                {
                    // Without its queue the coroutine stops and does not restart.
                    Debug.Log("!!! RoutineUpdate Error category = " + category);
                    yield break;
                }

                LoadInfoQueue queue = mLoadQueues[category];
                // IsLoadDone guards against taking a new request while one is still being handled.
                if (queue.Count() > 0 && queue.IsLoadDone)
                {
                    queue.IsLoadDone = false;
                    LoadInfo info = queue.Dequeue();
                    string url = info.Url;

                    // is already loaded
                    ManageInfo manageInfo;
                    // The url may have been cached by an earlier request since this one was
                    // queued; its callback then gets the cached data only if the requested type
                    // matches, and no download starts.
                    if (mManageDict.TryGetValue(url, out manageInfo))
                    {
                        if (info.Callback != null)
                        {
                            if (manageInfo.type == info.Type)
                            {
                                InvokeCallback(info.Callback, manageInfo.data, info.Param);
                            }
                        }
                        queue.IsLoadDone = true;
                        break;
                    }
                    // not be loaded, load the file

                    queue.IsCancelled = false;
                    queue.IsInMiddleWWW = true;
                    // Set before the download so Contains still matches this url while it is off
                    // the queue.
                    queue.CurrentWWWUrl = url;
                    WWW www = null;
                    if (info.Form != null)
                    {
                        www = new WWW(url, info.Form);
                    }
                    else
                    {
                        www = new WWW(url);
                    }
                    // Suspends the coroutine until the download finishes or fails.
                    yield return www;
                    // if cancelled
                    queue.IsInMiddleWWW = false;
                    // A clear during the download drops the result without any callback, unless
                    // the request asked to be called back anyway.
                    if (queue.IsCancelled && !info.ClearStillCallback)
                    {
                        www.Dispose();
                        www = null;
                        queue.IsLoadDone = true;
                        queue.CurrentWWWUrl = null;
                        delaytime = 0.0f;
                    }
                    else if (!string.IsNullOrEmpty(www.error) || Is3GLoadFail(www))
                    {
                        www.Dispose();
                        www = null;
                        InvokeCallback(info.Callback, null, info.Param);
                        List<LoadInfo> restInfos = null;
                        if (queue.RestLoadInfo.TryGetValue(url, out restInfos))
                        {
                            foreach (LoadInfo restInfo in restInfos)
                            {
                                InvokeCallback(restInfo.Callback, null, restInfo.Param);
                            }
                            restInfos.Clear();
                            queue.RestLoadInfo.Remove(url);
                        }
                        queue.IsLoadDone = true;
                        queue.CurrentWWWUrl = null;
                        delaytime = 0.0f;
                    }
                    else
                    {

                        object the_data = null;
                        string tmp_text = null;
                        byte[] tmp_bytes = null;
                        AssetBundle tmp_mainassetbundle = null;
                        // Each needed field is read before Dispose, after which the WWW can no
                        // longer be used.
                        if (info.Type == WWWEnum.TEXT) {
                            tmp_text = www.text;
                        }
                        // Raw bytes are also kept when the file is to be saved or decoded,
                        // whatever the requested type.
                        if (info.IsSaveFile || info.NeedDecode || info.Type == WWWEnum.BYTES) {
                            tmp_bytes = www.bytes;
                        }
                        if (info.Type == WWWEnum.ASSETBUNDLE || info.Type == WWWEnum.MAIN_ASSET) {
                            if (!info.NeedDecode) {
                                tmp_mainassetbundle = www.assetBundle;
                            }
                        }
                        if (info.Type == WWWEnum.TEXTURE && !info.NeedDecode) {
                            the_data = www.texture;
                        }

                        www.Dispose();
                        www = null;
                        // save file
                        if (info.IsSaveFile) {
                            // The file is saved as downloaded, before any decoding, so cached
                            // copies are later read back and decoded again.
                            SaveFile(url, tmp_bytes);
                        }

                        // decrypt and recreate data
                        if (info.NeedDecode) {
                            if (info.Type == WWWEnum.TEXT) {
                                the_data = tmp_text;
                            } else if (info.Type == WWWEnum.BYTES) {
                                // Decoded in place, so the array handed to callbacks is the
                                // decoded one.
                                DecryptDataNoAlloc(tmp_bytes);
                                the_data = tmp_bytes;
                            } else if (info.Type == WWWEnum.ASSETBUNDLE || info.Type == WWWEnum.MAIN_ASSET ||
                                       info.Type == WWWEnum.TEXTURE) {
                                DecryptDataNoAlloc(tmp_bytes);
                                // Decoded bytes for bundles and textures are rebuilt into an
                                // AssetBundle asynchronously, so the coroutine yields until it is
                                // ready.
                                AssetBundleCreateRequest createAsync = AssetBundle.CreateFromMemory(tmp_bytes);
                                yield return createAsync;
                                tmp_mainassetbundle = createAsync.assetBundle;
                                if (info.Type == WWWEnum.ASSETBUNDLE) {
                                    the_data = tmp_mainassetbundle;
                                }
                                else if ((info.Type == WWWEnum.MAIN_ASSET || info.Type == WWWEnum.TEXTURE) &&
                                         tmp_mainassetbundle != null) {
                                    // For MAIN_ASSET and TEXTURE the first of the bundle's loaded
                                    // assets becomes the result.
                                    AssetBundleRequest requestAsset = tmp_mainassetbundle.LoadAllAssetsAsync();
                                    yield return requestAsset;
                                    UnityEngine.Object[] allAssets = requestAsset.allAssets;
                                    if (allAssets != null && allAssets.Length > 0) {
                                        the_data = allAssets[0];
                                    }
                                }
                            }
                        }
                        else {
                            if (info.Type == WWWEnum.TEXT) {
                                the_data = tmp_text;
                            } else if (info.Type == WWWEnum.BYTES) {
                                the_data = tmp_bytes;
                            } else if (info.Type == WWWEnum.ASSETBUNDLE) {
                                the_data = tmp_mainassetbundle;
                            } else if (info.Type == WWWEnum.MAIN_ASSET && tmp_mainassetbundle != null) {
                                the_data = tmp_mainassetbundle.mainAsset;
                            }
                        }

                        // first callback which send the data
                        InvokeCallback(info.Callback, the_data, info.Param);
                        // The first request is called back before its duplicates, and all of them
                        // receive the same object.
                        List<LoadInfo> restInfos = null;
                        if (queue.RestLoadInfo.TryGetValue(url, out restInfos))
                        {
                            foreach (LoadInfo restInfo in restInfos)
                            {
                                InvokeCallback(restInfo.Callback, the_data, restInfo.Param);
                            }
                            restInfos.Clear();
                            queue.RestLoadInfo.Remove(url);
                        }

                        // release memory
                        if (tmp_mainassetbundle != null && info.Type != WWWEnum.ASSETBUNDLE) {
                            // Unload(false) frees the bundle's memory but leaves assets already
                            // loaded from it alive. An ASSETBUNDLE result is the bundle itself,
                            // so it stays loaded for its callers and the managed cache.
                            tmp_mainassetbundle.Unload(false);
                            tmp_mainassetbundle = null;
                        }

                        // manage by self
                        if (string.IsNullOrEmpty(info.ManageTag) == false && the_data != null) {
                            ManageInfo newInfo = new ManageInfo();
                            newInfo.manageTag = info.ManageTag;
                            newInfo.data = the_data;
                            newInfo.type = info.Type;
                            newInfo.dontDestroy = info.DontDestroy;
                            string managedKey = url;
                            // A saved http download is keyed by its cache file path, matching the
                            // url that ProcessLocalExist gives later requests for the same file.
                            if (info.IsSaveFile && url.IndexOf("http") == 0) {
                                managedKey = "file://" + UrlToCachePath(url);
                            }
                            mManageDict[managedKey] = newInfo;
                        }

                        queue.IsLoadDone = true;
                        queue.CurrentWWWUrl = null;
                        tmp_mainassetbundle = null;
                        tmp_bytes = null;
                        tmp_text = null;
                        the_data = null;
                    }
                    // After one request the loop ends and the coroutine restarts with delaytime 0,
                    // unless the idle branch set it earlier.
                    break;
                }
                else {
                    // Nothing to do or a request in progress: poll again next frame, and have the
                    // next restart wait 0.2 seconds.
                    delaytime = 0.2f;
                    yield return null;
                }
            }

            // Restarting as a new coroutine instead of looping keeps each run's locals and yields
            // short-lived.
            StartCoroutine(RoutineUpdate(category, delaytime));
        }

        /// <summary>
        /// The queue is stored before the coroutine starts, since RoutineUpdate stops if it cannot
        /// find its queue.
        /// </summary>
        private bool SpawnCoroutine(int category)
        {
            try
            {
                LoadInfoQueue queue = new LoadInfoQueue();
                mLoadQueues[category] = queue;
                StartCoroutine(RoutineUpdate(category));
                return true;
            }
            catch (Exception)
            {

            }
            return false;
        }

        private void InvokeCallback(LoadCallback callback, object obj, object param)
        {
            // Skips callbacks whose target has been destroyed and requests whose Param is a
            // destroyed Unity object.
            if (callback != null && ShouldCallbackBeCalled(callback) && ShouldParamNotBeDestroyed(param)) {
                callback(obj, param);
            }
        }

        private bool mInitialed;

        /// <summary>
        /// whether exist local file
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private void ProcessLocalExist(LoadInfo info, bool isHandled, int containCategory)
        {
            // if exsit return
            if (isHandled)
            {
                info.Category = containCategory;
                return;
            }

            string url = info.Url;
            // Only urls starting with "http" are checked against the disk cache.
            if (url.IndexOf("http") == 0) {
                string savePath = UrlToCachePath(url);
                if (File.Exists(savePath)) {
                    // A cached copy is read from disk instead; IsSaveFile is cleared so the file
                    // is not written again, and the request stays in its local category.
                    info.Url = "file://" + savePath;
                    info.IsSaveFile = false;
                } else if (info.IsChangeCategory) {
                    // No cached copy: the download runs in the remote twin queue, e.g. 0 becomes
                    // -1, unless IsChangeCategory is off.
                    info.Category = -(info.Category + 1);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when no cached file exists for the url.
        /// </summary>
        public string GetLocalPathFromUrl(string url)
        {
            string path = UrlToCachePath(url);
            if (File.Exists(path)) {
                return path;
            }
            return "";
        }

        private string UrlToCachePath(string url)
        {
            // Non-http urls map to a file named after the url's hash code.
            if (url.IndexOf("http") != 0) {
                return mSavePath + url.GetHashCode();
            }
            try {
                // Searching from index 8 passes the scheme's double slash for both http and https,
                // so the part after the host's first slash is appended to mSavePath; with no slash
                // there IndexOf gives -1 and the whole url is appended.
                int startIndex = url.IndexOf('/', 8) + 1;
                string path = mSavePath + url.Substring(startIndex);
                // A path that resolves outside mSavePath, for example through ".." segments, is
                // not used; the hash-based name is used instead.
                if (IsInsideSavePath(path)) {
                    return path;
                }
            } catch {
                // ignored
            }
            return mSavePath + url.GetHashCode();
        }

        private bool IsInsideSavePath(string path)
        {
            string root = Path.GetFullPath(mSavePath);
            // Adding a trailing separator to the root stops a sibling folder such as "cache2" from
            // matching a root of "cache".
            char last = root[root.Length - 1];
            if (last != Path.DirectorySeparatorChar && last != Path.AltDirectorySeparatorChar) {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.Ordinal);
        }


        private bool Is3GLoadFail(WWW www)
        {
            bool isFail = false;
            // Only on a carrier data network: a reply whose text has "<html>" before "</html>" is
            // treated as a failed load.
            if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
            {
                if (www.text != null)
                {
                    if (www.text.Contains("<html>") && www.text.Contains("</html>")
                        && www.text.IndexOf("<html>") < www.text.IndexOf("</html>"))
                    {
                        isFail = true;
                    }
                }
            }
            return isFail;
        }

        private void SaveFile(string url, byte[] bytes)
        {
            string filepath = UrlToCachePath(url);
            // The directory part is taken up to the last '/', which UrlToCachePath keeps since
            // mSavePath ends with one.
            string dir = filepath.Substring(0, filepath.LastIndexOf('/'));
            if(!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllBytes(filepath, bytes);
        }

        private bool ShouldCallbackBeCalled(LoadCallback callback)
        {
            if (callback.Method.IsStatic) {
                return true;
            }
            // Unity objects override Equals, so a destroyed target compares equal to null and its
            // callback is skipped.
            if (callback.Target != null && callback.Target.Equals(null) == false) {
                return true;
            }
            return false;
        }

        private bool ShouldParamNotBeDestroyed(object param)
        {
            if (param is UnityEngine.Object) {
                UnityEngine.Object obj = param as UnityEngine.Object;
                // A destroyed Unity object compares equal to null, so its request gets no
                // callback.
                if (obj == null || (obj != null && obj.Equals(null) == true)) {
                    return false;
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// Like DecryptDataNoAlloc, but writes the result into a new array and leaves the input
        /// untouched.
        /// </summary>
        private static byte[] DecryptData(byte[] input) {
            byte amount = 0;
            byte[] output = new byte[input.Length];
            for (int i = input.Length - 1; i >= 0; i--)
            {
                amount = (byte)((i >> 9)+1);
                output[i] = (byte)(input[i] - amount);
            }
            return output;
        }

        /// <summary>
        /// Subtracts (i &gt;&gt; 9) + 1 from each byte, wrapping modulo 256: bytes 0 to 511 lose 1,
        /// bytes 512 to 1023 lose 2, and so on.
        /// </summary>
        private static void DecryptDataNoAlloc(byte[] input)
        {
            byte amount = 0;
            for (int i = input.Length - 1; i >= 0; i--)
            {
                amount = (byte)((i >> 9) + 1);
                input[i] = (byte)(input[i] - amount);
            }
        }
    }
}
