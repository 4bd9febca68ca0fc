// Stand-in for Unity's UnityEngine.Object family, not Unity itself: just what AFEngine calls.
// As in Unity, a destroyed object compares equal to null.
namespace UnityEngine
{
    public class Object
    {
        private bool mDestroyed;

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) {
                obj.mDestroyed = true;
            }
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.mDestroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            if (IsNull(x) || IsNull(y)) {
                return IsNull(x) && IsNull(y);
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return (other == null || other is Object) && this == (Object)other;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(System.Collections.IEnumerator routine)
        {
            FrameLoop.Start(routine);
        }
    }

    /// <summary>
    /// The one asset of a stand-in bundle: the bytes after its signature.
    /// </summary>
    public class TextAsset : Object
    {
        internal TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] bytes { get; private set; }
        public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }
    }

    /// <summary>
    /// A texture made from PNG bytes: only its size, read from the PNG header.
    /// </summary>
    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }

        internal static Texture2D FromPng(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24) {
                return null;
            }
            for (int i = 0; i < signature.Length; i++) {
                if (data[i] != signature[i]) {
                    return null;
                }
            }
            // the IHDR chunk comes first: width and height are big-endian at bytes 16 and 20
            Texture2D texture = new Texture2D();
            texture.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            texture.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return texture;
        }
    }
}
