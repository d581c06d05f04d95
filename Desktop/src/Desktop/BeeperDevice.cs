/*
 * Generates mono 44.1 kHz float audio one sample per call by mixing a two-level beeper signal with
 * three square-wave tone channels, high-pass filtering the mix and queuing it for an output that
 * starts playing at construction. AddSample blocks while more than 80 ms of audio is queued, so
 * the caller is paced by playback. Phase and filter state persist across calls, so samples must be
 * added in order.
 */
using System;
using System.Threading;
using NAudio.Wave;
using Core.Interfaces;

namespace Desktop
{
    public class BeeperDevice : IAudioDevice
    {
        private WaveOutEvent _waveOut;
        private BufferedWaveProvider _buffer;
        private float _lastSample = 0;
        /// <summary>
        /// Previous raw and filtered samples, kept for the high-pass filter.
        /// </summary>
        private float _lastFiltered = 0;

        // Phase accumulators for the AY tone channels
        private float _phaseA = 0f;
        private float _phaseB = 0f;
        private float _phaseC = 0f;

        public BeeperDevice()
        {
            _waveOut = new WaveOutEvent();
            _waveOut.DesiredLatency = 50;

            _buffer = new BufferedWaveProvider(NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, 1));
            _buffer.BufferDuration = TimeSpan.FromSeconds(1.0);
            // When the one-second buffer is full, extra samples are dropped rather than raising an
            // error.
            _buffer.DiscardOnBufferOverflow = true;

            _waveOut.Init(_buffer);
            _waveOut.Play();
        }

        public void AddSample(bool isHigh, float freqA, float volA, float freqB, float volB, float freqC, float volC)
        {
            // Backpressure: Only sleep when we have significantly more audio than a frame
            while (_buffer.BufferedDuration.TotalMilliseconds > 80)
            {
                Thread.Sleep(1);
            }

            float beeperSample = isHigh ? 0.1f : -0.1f;

            // AY Square Wave Generation (0.1 or -0.1)
            float genA = 0f;
            if (freqA > 0)
            {
                // Phase advances by the cycle fraction per sample; at 441 Hz that is 0.01, so the
                // output is high for about 50 samples and low for 50.
                _phaseA += freqA / 44100f;
                if (_phaseA > 1f) _phaseA -= 1f;
                genA = (_phaseA < 0.5f ? 0.1f : -0.1f) * volA;
            }

            float genB = 0f;
            if (freqB > 0)
            {
                _phaseB += freqB / 44100f;
                if (_phaseB > 1f) _phaseB -= 1f;
                genB = (_phaseB < 0.5f ? 0.1f : -0.1f) * volB;
            }

            float genC = 0f;
            if (freqC > 0)
            {
                _phaseC += freqC / 44100f;
                if (_phaseC > 1f) _phaseC -= 1f;
                genC = (_phaseC < 0.5f ? 0.1f : -0.1f) * volC;
            }

            // Mix
            float raw = beeperSample + genA + genB + genC;

            // High-pass filter
            float filtered = raw - _lastSample + (0.995f * _lastFiltered);
            // The filter passes changes but lets a held level fade; a constant raw 0.1 gives 0.1
            // once, then decays by a factor of 0.995 per sample.
            _lastSample = raw;
            _lastFiltered = filtered;

            byte[] bytes = BitConverter.GetBytes(filtered);
            // Four bytes make one IEEE float sample.
            _buffer.AddSamples(bytes, 0, 4);
        }
    }
}
