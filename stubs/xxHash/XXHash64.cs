// Stand-in for the xxHash library's XXHash64 HashAlgorithm (not served): hands on to K4os.Hash.xxHash's XXH64 and
// gives the 8 hash bytes big-endian, so the hex reads as the usual xxh64 value.
using System;
using System.Security.Cryptography;
using K4os.Hash.xxHash;

namespace xxHash
{
    public class XXHash64 : HashAlgorithm
    {
        private XXH64 m_State = new XXH64();

        public XXHash64()
        {
            HashSizeValue = 64;
        }

        public static new XXHash64 Create()
        {
            return new XXHash64();
        }

        public override void Initialize()
        {
            m_State = new XXH64();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            m_State.Update(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            var bytes = BitConverter.GetBytes(m_State.Digest());
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }
    }
}
