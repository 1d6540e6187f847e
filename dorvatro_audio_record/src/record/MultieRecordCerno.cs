using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// The cerno call device: its two sides captured as the two channels of MultieRecordDefault2L
    /// (channel 0 mic id 1, channel 1 mic id 2).
    /// </summary>
    public class MultieRecordCerno : MultieRecordDefault2L
    {
        public MultieRecordCerno(Settings settings) : base(settings)
        {
        }
    }
}
