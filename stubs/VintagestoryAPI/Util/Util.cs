// Stand-in for the engine's utility helpers.
using System;
using System.IO;

namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        public static T[] Append<T>(this T[] array, T value)
        {
            var copy = new T[(array?.Length ?? 0) + 1];
            array?.CopyTo(copy, 0);
            copy[copy.Length - 1] = value;
            return copy;
        }

        public static T[] Remove<T>(this T[] array, T value)
        {
            int index = Array.IndexOf(array, value);
            if (index < 0) return array;
            var copy = new T[array.Length - 1];
            Array.Copy(array, copy, index);
            Array.Copy(array, index + 1, copy, index, array.Length - index - 1);
            return copy;
        }
    }

    public static class ArrayShuffleExtensions
    {
        /// <summary>Shuffles the array in place (Fisher-Yates) with the given random.</summary>
        public static T[] Shuffle<T>(this T[] array, Random rand)
        {
            for (int i = array.Length - 1; i > 0; i--)
            {
                int j = rand.Next(i + 1);
                (array[i], array[j]) = (array[j], array[i]);
            }
            return array;
        }
    }

    /// <summary>Binary serialization with protobuf-net, as the engine's packets and mod data use.</summary>
    public static class SerializerUtil
    {
        public static byte[] Serialize<T>(T data)
        {
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, data);
            return ms.ToArray();
        }

        public static T Deserialize<T>(byte[] data)
        {
            using var ms = new MemoryStream(data);
            return ProtoBuf.Serializer.Deserialize<T>(ms);
        }

        public static T Deserialize<T>(byte[] data, T defaultValue) => data == null ? defaultValue : Deserialize<T>(data);
    }
}
