/*
 * Holds the pending requests of one Loader category along with flags that the category's coroutine
 * and the clear calls use to coordinate. IsLoadDone is false while the coroutine is handling a
 * request, IsInMiddleWWW and CurrentWWWUrl mark the one download in progress, and IsCancelled
 * tells the coroutine to drop that download's result. RestLoadInfo holds later requests for a url
 * that was already queued or downloading, so they receive the same result instead of loading
 * again.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace AFEngine
{
    public class LoadInfoQueue
    {
        public LoadInfoQueue()
        {
            // A new queue is idle, so its coroutine may take the first request at once.
            this.IsLoadDone = true;
            this.IsCancelled = false;
            this.IsInMiddleWWW = false;
        }

        public bool IsLoadDone { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsInMiddleWWW { get; set; }

        /// <summary>
        /// the current WWW url
        /// </summary>
        public string CurrentWWWUrl { get; set; }

        private Queue<LoadInfo> mQueue = new Queue<LoadInfo>();
        /// <summary>
        /// Keyed by url; each list collects the duplicate requests that wait on that url's one
        /// download.
        /// </summary>
        public Dictionary<string, List<LoadInfo>> RestLoadInfo = new Dictionary<string, List<LoadInfo>>();

        public void Enqueue(LoadInfo info)
        {
            mQueue.Enqueue(info);
        }

        public LoadInfo Dequeue()
        {
            // Dequeue and Peek throw on an empty queue, so callers check Count first.
            return mQueue.Dequeue();
        }

        public LoadInfo Peek()
        {
            return mQueue.Peek();
        }

        public void Clear()
        {
            // Cancelling only matters while a download is in progress; the coroutine reads the
            // flag when it resumes.
            if (IsInMiddleWWW) {
                IsCancelled = true;
            }

            // store clear STILL messages
            List<LoadInfo> clearStillInfoList = new List<LoadInfo>();
            // Requests marked ClearStillCallback survive a clear in their order: queued A,
            // B(still), C leaves just B.
            while (mQueue.Count > 0)
            {
                LoadInfo info = mQueue.Dequeue();
                if (info.ClearStillCallback)
                {
                    clearStillInfoList.Add(info);
                }
            }
            mQueue.Clear();

            // re-add clear STILL messages
            for (int index = 0; index < clearStillInfoList.Count; index++)
            {
                mQueue.Enqueue(clearStillInfoList[index]);
            }

            clearStillInfoList.Clear();
            clearStillInfoList = null;
        }

        public int Count()
        {
            return this.mQueue.Count;
        }

        /// <summary>
        /// whether the url is downloading or waiting in the queue
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public bool Contains(string url)
        {
            if (url == null)
            {
                return false;
            }

            // URL same to the current download url? 
            if (url == CurrentWWWUrl)
            {
                return true;
            }

            Queue<LoadInfo>.Enumerator itr = mQueue.GetEnumerator();
            while (itr.MoveNext())
            {
                LoadInfo info =itr.Current;
                if (info.Url == url)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Like Clear, but drops ClearStillCallback requests and every waiting duplicate too.
        /// </summary>
        public void ClearNotCallback() {
            if (IsInMiddleWWW) {
                IsCancelled = true;
            }
            // Unlike Clear, nothing is kept and the waiting duplicates are discarded as well.
            mQueue.Clear();
            RestLoadInfo.Clear();
        }
    }
}
