/*
 * Lists wave-in devices and monitors one of them with NAudio. BeginMonitoring opens it as 16 kHz
 * mono 16-bit and turns each sample into a float for the SampleAggregator. That aggregator reports
 * a min/max pair ten times a second. The device's mixer-line volume control is looked up once
 * after recording starts; when none is found, MicrophoneLevel only stores and returns the last
 * value set.
 */
using System;
using System.Collections.ObjectModel;
using NAudio.Mixer;
using NAudio.Wave;

namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// Names of the wave-in (recording) devices, in device-number order.
    /// </summary>
    public class AudioDevices
    {
        public ObservableCollection<string> GetRecorderDevices()
        {
            ObservableCollection<string> names = new ObservableCollection<string>();
            for (int i = 0; i < WaveIn.DeviceCount; i++)
            {
                names.Add(WaveIn.GetCapabilities(i).ProductName);
            }
            return names;
        }
    }

    /// <summary>
    /// Monitors one wave-in device: its samples go to the SampleAggregator, and MicrophoneLevel
    /// (0-100) reads and sets the volume control of the device's mixer line.
    /// </summary>
    public class AudioRecorder : IAudioRecorder
    {
        private const int SAMPLE_RATE = 16000;
        private WaveInEvent waveIn;
        private readonly SampleAggregator sampleAggregator = new SampleAggregator();
        private UnsignedMixerControl volumeControl;
        private int microphoneLevel = 100;

        public AudioRecorder()
        {
            // 16000 / 10 = 1600 samples per report, that is one every 0.1 s of audio.
            sampleAggregator.NotificationCount = SAMPLE_RATE / 10;
        }

        public void BeginMonitoring(int recordingDevice)
        {
            waveIn = new WaveInEvent();
            waveIn.DeviceNumber = recordingDevice;
            waveIn.WaveFormat = new WaveFormat(SAMPLE_RATE, 1);
            waveIn.DataAvailable += OnDataAvailable;
            waveIn.StartRecording();
            // Any failure to reach the mixer line is logged and leaves volumeControl null.
            TryGetVolumeControl();
        }

        private void TryGetVolumeControl()
        {
            try
            {
                MixerLine mixerLine = waveIn.GetMixerLine();
                foreach (MixerControl control in mixerLine.Controls)
                {
                    if (control.ControlType == MixerControlType.Volume)
                    {
                        // Takes the first Volume control; if it is not an unsigned control, the
                        // cast gives null and the level falls back to the stored value.
                        volumeControl = control as UnsignedMixerControl;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("AudioRecorder get volume control error", e);
            }
        }

        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            // Steps two bytes per 16-bit little-endian sample and stops before an odd trailing
            // byte: 3200 bytes give 1600 samples.
            for (int index = 0; index + 1 < e.BytesRecorded; index += 2)
            {
                short sample = BitConverter.ToInt16(e.Buffer, index);
                // Dividing by 32768 maps -32768 to -1.0 and 32767 to about 0.99997.
                sampleAggregator.Add(sample / 32768f);
            }
        }

        public int MicrophoneLevel
        {
            get
            {
                if (volumeControl != null)
                {
                    // The mixer's percentage is rounded, so 49.6 reads as 50.
                    return (int)Math.Round(volumeControl.Percent);
                }
                return microphoneLevel;
            }
            set
            {
                // The value is kept even when the control takes it, but the getter reads the
                // control while one exists.
                microphoneLevel = value;
                if (volumeControl != null)
                {
                    volumeControl.Percent = value;
                }
            }
        }

        public bool userControl { get; set; }

        public SampleAggregator SampleAggregator
        {
            get { return sampleAggregator; }
        }
    }
}
