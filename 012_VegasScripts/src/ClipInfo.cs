/*
 * Stores data for one media file path: a 100-slot mediaSourceIDs array left null, a 20-slot
 * channels array filled with 1, and trackCount starting at 0.
 */
namespace VegasScripts
{
    public class ClipInfo
    {
        public string filePath;
        public string masterClipID;
        public string[] mediaSourceIDs;
        public int[] channels;
        public int trackCount;
        public bool is51surround;
        public ClipInfo(string filePath)
        {
            this.filePath = filePath;
            const int maxtracks = 100;
            mediaSourceIDs = new string[maxtracks];
            channels = new int[20];
            InitIntArray(channels);
        }
        private static void InitIntArray(int[] arr)
        {
            // Every slot is set to 1 rather than the int default of 0.
            for (int i = 0; i < arr.Length; i++) arr[i] = 1;
        }
    }
}
