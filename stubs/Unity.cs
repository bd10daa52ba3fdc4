// Stand-in du moteur Unity : seuls les types et membres que le mod et le jeu appellent.
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name = "";
        public HideFlags hideFlags;

        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);

        /// <summary>Copie de l'original, rangée sous le parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // A shallow copy keeps the name and shares referenced objects, whereas Unity appends
            // (Clone) to the name and copies the object with its components and children.
            var copy = (T)original.MemberwiseClone();
            parent.children.Add(copy);
            return copy;
        }
    }

    public class Component : Object
    {
        private Transform? _transform;
        public Transform transform => this as Transform ?? (_transform ??= new Transform());
    }

    public class Transform : Component
    {
        public readonly List<Object> children = new();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Texture2D(int width, int height) : Object
    {
        public int width { get; internal set; } = width;
        public int height { get; internal set; } = height;
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Texture, rect and pivot are ignored: the sprite is blank and nameless, whereas Unity
        /// builds it from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

        /// <summary>Taille lue dans l'en-tête IHDR du PNG ; false si ce n'est pas un PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Signature))
                return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public record struct Rect(float x, float y, float width, float height);

    public record struct Vector2(float x, float y);

    public record struct Vector3Int(int x, int y, int z)
    {
        public static Vector3Int operator +(Vector3Int a, Vector3Int b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3Int operator *(Vector3Int a, int k) => new(a.x * k, a.y * k, a.z * k);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite? sprite;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}
