/*
 * Holds one CHDU block as a long ID, a ChduBlockIndex and its data bytes. The first two
 * constructors build the index from a number or from raw bytes and pass it to the third. The
 * properties can only be set inside the class.
 */
namespace PrireTia.CHDU
{
    public class ChduBlockData
    {
        /// <summary>
        /// The long is cast to uint without a check, so values outside the uint range wrap around;
        /// for example, -1 becomes 4294967295.
        /// </summary>
        public ChduBlockData(long id, long blockIndex, byte[] data)
            :
            this(id, new ChduBlockIndex((uint)blockIndex), data)
        {
        }

        public ChduBlockData(long id, byte[] blockIndex, byte[] data)
            :
            this(id, new ChduBlockIndex(blockIndex), data)
        {
        }

        public ChduBlockData(long id, ChduBlockIndex blockIndex, byte[] data)
        {
            ID = id;
            BlockIndex = blockIndex;
            Data = data;
        }

        public long ID
        {
            get;
            private set;
        }

        public ChduBlockIndex BlockIndex
        {
            get;
            private set;
        }

        public byte[] Data
        {
            get;
            private set;
        }
    }
}
