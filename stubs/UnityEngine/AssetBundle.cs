// Stand-in for Unity's AssetBundle and its async requests, not Unity itself. Its bundle format:
// the ASCII signature "UnityFS", then the bytes of its one asset, a TextAsset.
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private const string Signature = "UnityFS";
        private TextAsset mAsset;

        internal static AssetBundle FromBytes(byte[] data)
        {
            if (data == null || data.Length < Signature.Length
                || Encoding.ASCII.GetString(data, 0, Signature.Length) != Signature) {
                return null;
            }
            byte[] assetBytes = new byte[data.Length - Signature.Length];
            System.Array.Copy(data, Signature.Length, assetBytes, 0, assetBytes.Length);
            AssetBundle bundle = new AssetBundle();
            bundle.mAsset = new TextAsset(assetBytes);
            return bundle;
        }

        public static AssetBundleCreateRequest CreateFromMemory(byte[] binary)
        {
            return new AssetBundleCreateRequest(FromBytes(binary));
        }

        public Object mainAsset { get { return mAsset; } }

        public AssetBundleRequest LoadAllAssetsAsync()
        {
            return new AssetBundleRequest(mAsset == null ? new Object[0] : new Object[] { mAsset });
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            mAsset = null;
        }
    }

    // the bundle is read in memory at once, so a request is done when it is made
    public class AsyncOperation
    {
        public bool isDone { get { return true; } }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle bundle)
        {
            assetBundle = bundle;
        }

        public AssetBundle assetBundle { get; private set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        internal AssetBundleRequest(Object[] assets)
        {
            allAssets = assets;
        }

        public Object[] allAssets { get; private set; }
    }
}
