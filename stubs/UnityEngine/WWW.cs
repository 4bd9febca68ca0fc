// Stand-in for Unity's WWW and WWWForm, not Unity itself: a real load of a file:// or http(s) url.
// A file is read at once; http runs on HttpClient in the background while frames run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }
    }

    public class WWW : IDisposable
    {
        private static readonly HttpClient mClient = new HttpClient();
        private readonly Task mTask;
        private byte[] mBytes;

        public WWW(string url) : this(url, null)
        {
        }

        public WWW(string url, WWWForm form)
        {
            if (url.StartsWith("file://")) {
                try {
                    mBytes = File.ReadAllBytes(url.Substring("file://".Length));
                } catch (Exception e) {
                    error = e.Message;
                }
            } else if (url.StartsWith("http://") || url.StartsWith("https://")) {
                mTask = Fetch(url, form);
            } else {
                error = "unsupported url: " + url;
            }
        }

        private async Task Fetch(string url, WWWForm form)
        {
            try {
                HttpResponseMessage response = form == null ? await mClient.GetAsync(url).ConfigureAwait(false)
                    : await mClient.PostAsync(url, new FormUrlEncodedContent(form.fields)).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) {
                    error = (int)response.StatusCode + " " + response.ReasonPhrase;
                } else {
                    mBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            } catch (Exception e) {
                error = e.Message;
            }
        }

        public bool isDone { get { return mTask == null || mTask.IsCompleted; } }
        public string error { get; private set; }
        public byte[] bytes { get { return mBytes; } }
        public string text { get { return mBytes == null ? "" : Encoding.UTF8.GetString(mBytes); } }
        public Texture2D texture { get { return Texture2D.FromPng(mBytes); } }
        public AssetBundle assetBundle { get { return AssetBundle.FromBytes(mBytes); } }

        /// <summary>
        /// Leaves a running http fetch going, where Unity's Dispose aborts a download still in
        /// progress.
        /// </summary>
        public void Dispose()
        {
            mBytes = null;
        }
    }
}
