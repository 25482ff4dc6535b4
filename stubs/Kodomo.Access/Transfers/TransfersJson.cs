// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
using System;
using System.Runtime.Serialization;

namespace Kodomo.Access.Transfers
{
    /// <summary>UTF-8 JSON for the transfer requests and replies (same format as Kodomo.Access.WireJson).</summary>
    public static class TransfersJson
    {
        public static byte[] Encode<T>(T value) { return JsonCodec.Encode(value); }

        /// <summary>
        /// Refuses payloads longer than <paramref name="maxBytes"/> with <see cref="FormatException"/>;
        /// malformed JSON throws <see cref="SerializationException"/> or <see cref="FormatException"/>.
        /// </summary>
        public static T Decode<T>(byte[] payload, int maxBytes)
        {
            if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
            return JsonCodec.Decode<T>(payload, maxBytes);
        }
    }
}
