/*
 * Declares P/Invoke entry points in sglw32.dll and uses them to run a challenge–response check
 * against the chip. AuthenticateChip draws a random 64-bit challenge and lets SglAuthentA process
 * it with the first eight key words. It then compares the words that call returns against a local
 * decryption of the challenge under the last four key words. Finally it decrypts the chip's
 * response and passes it to SglAuthentB. EncryptBlock and DecryptBlock are the two directions of a
 * 64-bit block cipher with a 128-bit key, run for 32 rounds.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Security.Cryptography;

namespace SglSecurity {
    public class SglChipInterop 
    {

        /// <summary>
        /// Named values for indices 0..10; the BankSlot and PairSlot series reuse the same numbers
        /// and differ only by name.
        /// </summary>
        public const int Slot0 = 0;
        public const int Slot1 = 1;
        public const int Slot2 = 2;
        public const int Slot3 = 3;
        public const int Slot4 = 4;
        public const int Slot5 = 5;
        public const int Slot6 = 6;
        public const int Slot7 = 7;
        public const int Slot8 = 8;
        public const int Slot9 = 9;
        public const int Slot10 = 10;
        public const int BankSlot0 = 0; 
        public const int BankSlot1 = 1;
        public const int BankSlot2 = 2;
        public const int BankSlot3 = 3;
        public const int PairSlot0 = 0;
        public const int PairSlot1 = 1;


        /// <summary>
        /// Each entry point returns a uint; AuthenticateChip treats a nonzero result from
        /// SglAuthentA or SglAuthentB as failure.
        /// </summary>
        [DllImport("sglw32.dll")]
        public static extern uint SglAuthentA(
            [Out]
           uint[] key1,  /* 8 Longs  */
            [In]
           [Out]
           uint[] random, /* 2 Longs */
            [In]
           uint[] key2
            );


        [DllImport("sglw32.dll")]
        public static extern uint SglAuthentB(
        [Out]
            uint[] key);

        [DllImport("sglw32.dll")]
        public static extern uint SglSearchLock([Out]uint seconds);

        [DllImport("sglw32.dll")]
        public static extern uint SglReadSerialNumber(
             [Out]
            uint index,
            [System.Runtime.InteropServices.In]

            uint[] serialNr);




        [DllImport("sglw32.dll")]
        public static extern uint SglReadProductId([System.Runtime.InteropServices.In]
            uint[] prodID);


        [DllImport("sglw32.dll")]
        public static extern uint SglWriteProductId([Out]
            uint lowValue,
            [Out]uint highValue);

 
        [DllImport("sglw32.dll")]
        public static extern uint SglReadConfig(
            [Out]
            uint versionNrs,
            [Out]
            uint bits,
            [System.Runtime.InteropServices.In]
            uint[] customDataTag);


        [DllImport("sglw32.dll")]
        public static extern uint SglReadData(
            [Out]
            uint index,
            [Out]
            uint typ,
            [Out]
            uint count,
            [System.Runtime.InteropServices.In]
            uint[] data);

        [DllImport("sglw32.dll")]
        public static extern uint SglWriteData(
            [Out]
            uint index,
            [Out]
            uint typ,
            [Out]
            uint count,
            [System.Runtime.InteropServices.In]
            uint[] data);

        [DllImport("sglw32.dll")]
        public static extern uint SglReadCounter(
            [Out]
            uint cnt,
            [Out]
            uint inc,
            [System.Runtime.InteropServices.In]
            uint[] value);


        [DllImport("sglw32.dll")]
        public static extern uint SglWriteCounter(
            [Out]
            uint cnt,
            [Out]
            uint value,
            [Out]
            uint inc);



        [DllImport("sglw32.dll")]
        public static extern uint SglCryptLock(
            [Out]
            uint action,
            [Out]
            uint ind,
            [Out]
            uint seed,
            [Out]
            uint param,
            [System.Runtime.InteropServices.In]
            uint[] data);


        [DllImport("sglw32.dll")]
        public static extern uint SglWriteKey(
                    [Out]
            uint index,
            [Out]
            uint cntrl,
            [System.Runtime.InteropServices.In]
            uint[] key);





        /// <summary>
        /// keys must hold at least 12 words: words 0..7 go to SglAuthentA and words 8..11 form the
        /// cipher key, and keys is only read. Returns 0 on success and 6 at whichever of the three
        /// checks fails first.
        /// </summary>
        public static uint AuthenticateChip([Out] uint[] keys)
        {
            // The challenge comes from a cryptographic random source, so each run sends a fresh
            // value.
            byte[] randomBytes = new byte[8];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(randomBytes);
            }
            uint[] challenge = new uint[2];
            uint[] challengeCopy = new uint[2];
            uint[] response = new uint[2];
            uint[] authKey = new uint[8];
            uint[] cryptKey = new uint[4];
            uint i = 0;
            while (i < 8)
            {
                authKey[i] = keys[i];
                i++;
            }
            i = 0;
            while (i < 4)
            {
                cryptKey[i] = keys[i + 8];
                i++;
            }
            challenge[0] = BitConverter.ToUInt32(randomBytes, 0);
            challenge[1] = BitConverter.ToUInt32(randomBytes, 4);
            // The native call gets a copy, so the original challenge survives whatever SglAuthentA
            // writes back.
            challengeCopy[0] = challenge[0];
            challengeCopy[1] = challenge[1];
            if (SglAuthentA(authKey, challengeCopy, response) != 0)
            {
                return 6;
            }
            // Decrypting in place works because DecryptBlock reads both input words before writing
            // the output. The result must equal the words SglAuthentA left in challengeCopy.
            DecryptBlock(challenge, challenge, cryptKey);
            if (challenge[0] != challengeCopy[0] || challenge[1] != challengeCopy[1])
            {
                return 6;
            }
            // response, passed to SglAuthentA as key2, is decrypted in place and then sent on to
            // SglAuthentB.
            DecryptBlock(response, response, cryptKey);
            if (SglAuthentB(response) != 0)
            {
                return 6;
            }
            return 0;
        }

        /// <summary>
        /// Same round structure as the TEA cipher: 32 rounds, each adding delta to sum, then
        /// updating v0 from v1 with keys 0–1, then v1 from the new v0 with keys 2–3. input and
        /// output may be the same array.
        /// </summary>
        public static void EncryptBlock([In]
        uint[] input, [Out]
        uint[] output, [In]
        uint[] key)
        {
            uint v0 = input[0];
            uint v1 = input[1];
            uint sum = 0;
            // Additions and shifts wrap modulo 2^32, since C# uint arithmetic is unchecked by
            // default.
            const uint delta = 2654435769;
            uint key0 = key[0];
            uint key1 = key[1];
            uint key2 = key[2];
            uint key3 = key[3];
            uint rounds = 32;
            while (rounds-- > 0)
            {
                sum += delta;
                v0 = v0 + (((v1 << 4) + key0) ^ (v1 + sum) ^ ((v1 >> 5) + key1));
                v1 = v1 + (((v0 << 4) + key2) ^ (v0 + sum) ^ ((v0 >> 5) + key3));
            }
            output[0] = v0;
            output[1] = v1;
        }

        public static void DecryptBlock([In]
        uint[] input, [Out]
        uint[] output, [In]
        uint[] key)
        {
            uint v0 = input[0];
            uint v1 = input[1];
            // The starting sum is 32 × delta modulo 2^32: 32 × 2654435769 = 0x13C6EF3720, which
            // wraps to 0xC6EF3720, the value sum reaches after EncryptBlock's last round.
            uint sum = 0xc6ef3720;
            const uint delta = 2654435769;
            uint key0 = key[0];
            uint key1 = key[1];
            uint key2 = key[2];
            uint key3 = key[3];
            uint rounds = 32;
            while (rounds-- > 0)
            {
                // Undoes EncryptBlock's rounds in reverse order (v1 first, then v0, then sum steps
                // back), so DecryptBlock(EncryptBlock(x)) returns x under the same key.
                v1 = v1 - (((v0 << 4) + key2) ^ (v0 + sum) ^ ((v0 >> 5) + key3));
                v0 = v0 - (((v1 << 4) + key0) ^ (v1 + sum) ^ ((v1 >> 5) + key1));
                sum -= delta;
            }
            output[0] = v0;
            output[1] = v1;
        }
    }
}
