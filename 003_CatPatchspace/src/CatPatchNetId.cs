/*
 * Helpers for knetid values: a reserved "no id" value, comparison and conversion of the numeric
 * id, and LiteNetLib serialization as one ushort, so Write and Read must be paired at the same
 * stream position.
 */
using System.Collections.Generic;
using KrokoshaCasualtiesMP;
using LiteNetLib.Utils;

namespace CatPatchspace
{
    internal static class CatPatchNetId
    {
        /// <summary>
        /// The all-ones ushort is reserved as the empty id; IsNone checks for exactly this value.
        /// </summary>
        public static readonly knetid None = new knetid((ushort)0xFFFF);

        public static bool IsNone(knetid id)
        {
            return id.id == (ushort)0xFFFF;
        }

        public static bool Same(knetid a, knetid b)
        {
            return a.id == b.id;
        }

        public static ulong ToUlong(knetid id)
        {
            return id.id;
        }

        public static string ToDisplay(knetid id)
        {
            return id.id.ToString();
        }

        public static void Write(NetDataWriter writer, knetid id)
        {
            writer.Put(id.id);
        }

        public static knetid Read(NetDataReader reader)
        {
            return new knetid(reader.GetUShort());
        }

        /// <summary>
        /// A null sequence gives an empty set, and repeated ids collapse into one entry.
        /// </summary>
        public static HashSet<ulong> ToUlongSet(IEnumerable<knetid> ids)
        {
            HashSet<ulong> result = new HashSet<ulong>();
            if (ids == null)
                return result;

            foreach (knetid id in ids)
                result.Add(ToUlong(id));

            return result;
        }
    }
}
