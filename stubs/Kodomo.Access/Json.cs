// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace Kodomo.Access
{
    /// <summary>
    /// UTF-8 JSON for the [DataContract] types of this library (camelCase member names).
    /// </summary>
    public static class WireJson
    {
        /// <summary>UTF-8 JSON, no byte order mark.</summary>
        public static byte[] Encode<T>(T value) { return JsonCodec.Encode(value); }

        /// <summary>
        /// Reads UTF-8 JSON written by <see cref="Encode{T}"/>. Bad input throws
        /// <see cref="SerializationException"/> or <see cref="FormatException"/>.
        /// </summary>
        public static T Decode<T>(byte[] utf8) { return JsonCodec.Decode<T>(utf8, int.MaxValue); }
    }

    /// <summary>Shared encoder and decoder for WireJson and Transfers.TransfersJson.</summary>
    internal static class JsonCodec
    {
        static readonly ConcurrentDictionary<Type, DataContractJsonSerializer> Serializers = new ConcurrentDictionary<Type, DataContractJsonSerializer>();
        static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        static DataContractJsonSerializer For(Type type)
        {
            return Serializers.GetOrAdd(type, t => new DataContractJsonSerializer(t, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }));
        }

        internal static byte[] Encode<T>(T value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value), "No hay contenido para codificar.");
            using (var stream = new MemoryStream())
            {
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, new UTF8Encoding(false), false))
                {
                    For(typeof(T)).WriteObject(writer, value);
                    writer.Flush();
                }
                return stream.ToArray();
            }
        }

        internal static T Decode<T>(byte[] payload, int maxBytes)
        {
            if (payload == null || payload.Length == 0) throw new FormatException("El contenido JSON está vacío.");
            if (payload.Length > maxBytes) throw new FormatException("El contenido JSON supera el tamaño permitido.");
            try { StrictUtf8.GetCharCount(payload); }
            catch (ArgumentException) { throw new FormatException("El contenido JSON no es UTF-8 válido."); }
            int start;
            char root = Scan(payload, out start);
            // A [DataContract] class must come as a JSON object (or null); anything else is refused
            // here because some serializer versions would quietly return an empty object.
            if (root != '{' && root != 'n' && typeof(T).IsDefined(typeof(DataContractAttribute), false))
                throw new SerializationException("El contenido JSON no es un objeto " + typeof(T).Name + ".");
            try
            {
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(payload, start, payload.Length - start, Encoding.UTF8, XmlDictionaryReaderQuotas.Max, null))
                    return (T)For(typeof(T)).ReadObject(reader);
            }
            catch (Exception ex) when (!(ex is SerializationException) && !(ex is FormatException) && !(ex is InvalidDataContractException) && !(ex is OutOfMemoryException))
            {
                // Some runtimes wrap a bad value (e.g. "abc" for a number) in TargetInvocationException.
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                throw new SerializationException("El contenido JSON no es válido: " + inner.Message, ex);
            }
        }

        /// <summary>
        /// Checks that the text is exactly one JSON value (strings, nesting and brackets balanced,
        /// only whitespace after it) and returns its first character ('{', '[', '"', 'n', ...).
        /// A leading UTF-8 byte order mark is skipped (<paramref name="start"/>). Detailed syntax
        /// is left to the serializer.
        /// </summary>
        static char Scan(byte[] p, out int start)
        {
            int i = 0, n = p.Length;
            if (n >= 3 && p[0] == 0xEF && p[1] == 0xBB && p[2] == 0xBF) i = 3;
            start = i;
            while (i < n && IsSpace(p[i])) i++;
            if (i == n) throw new FormatException("El contenido JSON está vacío.");
            char root = (char)p[i];
            var stack = new System.Collections.Generic.Stack<byte>();
            do
            {
                byte c = p[i];
                if (c == '"')
                {
                    for (i++; ; i++)
                    {
                        if (i >= n) throw new SerializationException("El contenido JSON tiene un texto sin cerrar.");
                        if (p[i] == '\\') { i++; continue; }
                        if (p[i] == '"') break;
                        if (p[i] < 0x20) throw new SerializationException("El contenido JSON tiene un carácter de control en un texto.");
                    }
                    i++;
                }
                else if (c == '{' || c == '[') { stack.Push(c); i++; }
                else if (c == '}' || c == ']')
                {
                    if (stack.Count == 0 || stack.Pop() != (c == '}' ? '{' : '[')) throw new SerializationException("El contenido JSON tiene llaves o corchetes sin pareja.");
                    i++;
                }
                else i++;
                if (stack.Count == 0)
                {
                    // A bare scalar at the root runs until whitespace.
                    if (c != '"' && c != '}' && c != ']') while (i < n && !IsSpace(p[i])) { if (p[i] == '{' || p[i] == '[' || p[i] == '"') throw new SerializationException("El contenido JSON tiene datos de más."); i++; }
                    break;
                }
            } while (i < n);
            if (stack.Count != 0) throw new SerializationException("El contenido JSON está incompleto.");
            while (i < n && IsSpace(p[i])) i++;
            if (i != n) throw new SerializationException("El contenido JSON tiene datos de más.");
            return root;
        }

        static bool IsSpace(byte b) { return b == ' ' || b == '\t' || b == '\r' || b == '\n'; }
    }
}
