/*
 * Dictionary from byte-array keys to byte-array values that can be saved and restored as a CBOR
 * map. ByteArrayComparer takes over key equality from the default reference comparison on arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Common.Utils;
using PeterO.Cbor;

namespace Common.Models
{
    [Serializable]
    public class BinaryCache : Dictionary<byte[], byte[]>
    {
        public BinaryCache() : base(new ByteArrayComparer()) { }
        public BinaryCache(byte[] encoded) : base(new ByteArrayComparer())
        {
            // Reads a single CBOR object. Every key and value must be a byte string, and a
            // duplicate key under the comparer makes Add throw.
            using (var stream = new MemoryStream(encoded))
            {
                var cbor = CBORObject.Read(stream);
                foreach (var entry in cbor.Entries)
                {
                    Add(entry.Key.GetByteString(), entry.Value.GetByteString());
                }
            }
        }

        protected BinaryCache(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public byte[] GetEncoded()
        {
            var cbor = CBORObject.NewMap();
            foreach (var entry in this)
            {
                cbor.Add(entry.Key, entry.Value);
            }

            // Produces the CBOR map form that the encoded constructor reads back.
            return cbor.EncodeToBytes();
        }
    }
}
