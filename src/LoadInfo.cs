/*
 * Describes one request handed to Loader.Load: where to load from, what kind of result to build,
 * which category queue runs it, and options for caching, saving to disk, decoding and which
 * callback receives the result. Loader may rewrite Url, Category and IsSaveFile before queuing.
 */
using System;
using UnityEngine;

namespace AFEngine
{
    /// <summary>
    /// define a type need to load.
    /// </summary>
    public class LoadInfo
    {
        /// <summary>
        /// url!!!
        /// </summary>
        private string url;
        /// <summary>
        /// type
        /// </summary>
        private WWWEnum type;
        /// <summary>
        /// category
        /// </summary>
        private int category;

        /// <summary>
        /// Every option starts off, except IsChangeCategory.
        /// </summary>
        public LoadInfo(string url, WWWEnum type, int category)
        {
            this.url = url;
            this.type = type;
            this.category = category;
            this.Callback = null;
            this.ManageTag = null;
            this.DontDestroy = false;
            this.IsSaveFile = false;
            this.Param = null;
            this.NeedDecode = false;
            this.Form = null;
            // On by default, so an http request with no cached file is moved to its category's
            // negative remote queue.
            this.IsChangeCategory = true;
            // Off by default, so clearing a queue drops this request and its callback.
            this.ClearStillCallback = false;
        }

        /// <summary>
        /// Loader may replace this with a file path when a cached copy of an http download exists.
        /// </summary>
        public string Url { get { return url; } set { url = value; } }
        public WWWEnum Type { get { return type; } set { type = value; } }
        /// <summary>
        /// Must be zero or more when passed to Load; Loader may change it to the queue already
        /// handling the url or to the remote twin -(Category + 1).
        /// </summary>
        public int Category { get { return category; } set { category = value; } }
        public LoadCallback Callback { get; set; }
        public string ManageTag { get; set; }
        public bool DontDestroy { get; set; }
        /// <summary>
        /// is to save http file
        /// </summary>
        public bool IsSaveFile { get; set; }
        public object Param { get; set; }
        public bool NeedDecode { get; set; }
        public WWWForm Form { get; set; }
        public bool IsChangeCategory { get; set; }
        public bool ClearStillCallback { get; set; }
    }
}
