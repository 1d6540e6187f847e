using com.milefen.dorvatro.util;

namespace com.milefen.dorvatro.record
{
    /// <summary>
    /// The M1 call microphone: captured the SimpleRecord way, mono 16-bit frames of the chosen device.
    /// </summary>
    public class MultieRecordM1 : SimpleRecord
    {
        public MultieRecordM1(Settings settings) : base(settings)
        {
        }
    }
}
