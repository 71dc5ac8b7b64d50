/*
 * Holds one record made of four numbers, an 8-character product ID and a 32-character description,
 * and converts it to and from a block of 14 uints. The properties have private setters, so a
 * record's values are set only through its constructors.
 */
using System;
using ba;
using System.Text;

namespace SglSecurity
{ 
    class ChipRecord
    {
        /// <summary>
        /// Matches the 14 words that ToUInt32Array writes and the uint[] constructor reads, at
        /// indices 0..13.
        /// </summary>
        public const int FieldCount = 14;
        private uint memoryCapacity;
        private uint pageSize; 
        private uint lockState;
        private uint counterValue;
        private string productId = DefaultTextProvider.g();
        private string description = DefaultTextProvider.g();

        public ChipRecord()
        {
        }

        public ChipRecord(uint memoryCapacity, uint pageSize, uint lockState, uint counterValue, string productId, string description)
        {
            this.MemoryCapacity = memoryCapacity;
            this.PageSize = pageSize;
            this.LockState = lockState;
            this.CounterValue = counterValue;
            this.ProductId = productId;
            this.Description = description;
        }

        /// <summary>
        /// values needs at least 14 entries. Words are split into bytes in machine byte order and
        /// read as ASCII. Trim then removes the space padding that ToUInt32Array adds, along with
        /// any leading or trailing spaces of the original text.
        /// </summary>
        public ChipRecord(uint[] values)
        {
            this.MemoryCapacity = values[0];
            this.PageSize = values[1];
            this.LockState = values[2];
            this.CounterValue = values[3];
            byte[] lowBytes = BitConverter.GetBytes(values[4]);
            byte[] highBytes = BitConverter.GetBytes(values[5]);
            this.ProductId = Encoding.ASCII.GetString(lowBytes) + Encoding.ASCII.GetString(highBytes);
            this.ProductId = this.ProductId.Trim();
            for ( int i = 0; i < 8; i++)
            {
                byte[] chunk = BitConverter.GetBytes(values[6 + i]);
                // Each chunk is appended to whatever Description holds from its field initializer.
                this.Description = this.Description + Encoding.ASCII.GetString(chunk);
            }
            this.Description = this.Description.Trim();

        }

       
        /// <summary>
        /// Text fields are space-padded and cut to fit: ProductId to 8 characters in words 4–5, and
        /// Description to 32 characters in words 6–13, four ASCII bytes per word. For ProductId
        /// "AB" on a little-endian machine, word 4 is 0x20204241 and word 5 is 0x20202020. Both
        /// strings must be non-null here.
        /// </summary>
        public uint[] ToUInt32Array()
        {
            uint[] values = new uint[14];
            values[0] = this.MemoryCapacity;
            values[1] = this.PageSize;
            values[2] = this.LockState;
            values[3] = this.CounterValue;
            string id = this.ProductId;
            id = id.PadRight(8);
            values[4] = BitConverter.ToUInt32(Encoding.ASCII.GetBytes(id.Substring(0, 4)), 0);
            values[5] = BitConverter.ToUInt32(Encoding.ASCII.GetBytes(id.Substring(4, 4)), 0);
            string text = this.Description;
            text = text.PadRight(32);
            int index = 6;
            for(int offset = 0; offset < 32; offset += 4)
            {
               values[index] = BitConverter.ToUInt32(Encoding.ASCII.GetBytes(text.Substring(offset, 4)), 0);
               index++;
            }
            return values;
        }

        public uint MemoryCapacity
        {
            get { return this.memoryCapacity; }
            private set { this.memoryCapacity = value; }
        }

        public uint PageSize
        {
            get { return this.pageSize; }
            private set { this.pageSize = value; }
        }

        public uint LockState
        {
            get { return this.lockState; }
            private set { this.lockState = value; }
        }

        public uint CounterValue
        {
            get { return this.counterValue; }
            private set { this.counterValue = value; }
        }

        public string ProductId
        {
            get { return this.productId; }
            private set { this.productId = value; }
        }

        public string Description
        {
            get { return this.description; }
            private set { this.description = value; }
        }
    }
}
