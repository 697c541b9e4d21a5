/*
 * Builds a 256-entry byte permutation from a token, plus its inverse table. Permute maps a byte
 * forward and Invert maps it back, and the same token always yields the same tables.
 */
namespace Solsarix.Network.Booster.Server
{
    public class Sbox
    {
        private byte[] permuteTable = new byte[256];
        private byte[] invertTable = new byte[256];

        public Sbox(uint token)
        {
            for (int i = 0; i <= 0xFF; i++)
            {
                // The sum wraps modulo 256, e.g. i = 0x34 gives 0x00, so each byte value appears
                // exactly once.
                permuteTable[i] = (byte)(0xCC + i);
            }


            ulong state = token;
            for (uint i = 0; i <= 0xFF; i += 8) 
            {
                state *= 0x9E3779B97F4A7C15;

                // Each byte of state, lowest first, names the swap partner k ^ byte (e.g. k = 8
                // with low byte 0x03 swaps with 11); swaps keep the table a permutation.
                ulong bits = state;
                for (uint k = i; k < i + 8; k++)
                {
                    byte temp = permuteTable[k];
                    permuteTable[k] = permuteTable[(byte)(k ^ (bits & 0xFF))];
                    permuteTable[(byte)(k ^ (bits & 0xFF))] = temp;
                    bits = bits >> 8;
                }
            }

            for (uint i = 0; i <= 0xFF; i++)
            {
                // Because the table is a permutation, every slot here is written exactly once,
                // giving Invert(Permute(b)) == b.
                invertTable[permuteTable[i]] = (byte)i;
            }
        }

        public byte Permute(byte b)
        {
            return permuteTable[b];
        }
        public byte Invert(byte b)
        {
            return invertTable[b];
        }
    }
}
