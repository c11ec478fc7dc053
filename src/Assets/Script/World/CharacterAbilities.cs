/*
 * Keeps abilities as a block of 16 bytes. Serialize returns a copy, so callers cannot change the
 * stored bytes. Deserialize reads 16 bytes starting at offset and throws ArgumentException if
 * fewer remain.
 */
using System;

namespace Room.World_
{
    public class CharacterAbilities
    {
        public const int DataSize = 16;
        private readonly byte[] data = new byte[DataSize];

        public byte[] Serialize()
        {
            return (byte[])data.Clone();
        }

        public static CharacterAbilities Deserialize(byte[] buffer, int offset)
        {
            CharacterAbilities abilities = new CharacterAbilities();
            Array.Copy(buffer, offset, abilities.data, 0, DataSize);
            return abilities;
        }
    }
}
