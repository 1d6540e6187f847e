/*
 * Attaches to an IAudioRecorder, starts monitoring the given device and keeps the largest absolute
 * sample of each aggregated block as the current input level. MicrophoneLevel and userControl pass
 * straight through to the recorder.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace com.milefen.dorvatro.util
{
    public class RecorderModel
    {
        private readonly IAudioRecorder recorder;
        private float lastPeak;

        public RecorderModel(IAudioRecorder recorder,int deviceNum)
        {
            this.recorder = recorder;
            // The handler is subscribed before init starts monitoring, so the first computed peaks
            // are already seen.
            recorder.SampleAggregator.MaximumCalculated += OnRecorderMaximumCalculated;
            init(deviceNum);
        }

        void OnRecorderMaximumCalculated(object sender, MaxSampleEventArgs e)
        {
            // A max of 0.3 and a min of -0.6 give a peak of 0.6, which is printed because it is at
            // least 0.5.
            lastPeak = Math.Max(e.MaxSample, Math.Abs(e.MinSample));
            if (lastPeak >= 0.5f)
            {
                Console.WriteLine(lastPeak);
            }

        }

        public void init(int deviceNum)
        {
            recorder.BeginMonitoring(deviceNum);
        }

        public int MicrophoneLevel
        {
            get { return recorder.MicrophoneLevel; }
            set { recorder.MicrophoneLevel = value; }
        }
         
        public bool userControl
        {
            get { return recorder.userControl; }
            set { recorder.userControl = value; }
        }

        public float CurrentInputLevel
        {
            // A stored peak of 0.6 reads as 60.
            get { return lastPeak * 100; }
        }

        public SampleAggregator SampleAggregator
        {
            get { return recorder.SampleAggregator; }
        }
    }

    public class MaxSampleEventArgs : EventArgs
    {
        [DebuggerStepThrough]
        public MaxSampleEventArgs(float minValue, float maxValue)
        {
            this.MaxSample = maxValue;
            this.MinSample = minValue;
        }

        public float MaxSample { get; private set; }
        public float MinSample { get; private set; }
    }
}
