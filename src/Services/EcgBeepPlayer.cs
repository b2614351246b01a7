/*
 * Plays a short synthesized beep through NAudio each time Play is called, and several beeps can
 * overlap. The tone is computed once into a shared 16-bit mono PCM buffer. Each call wraps that
 * buffer in its own stream and WaveOutEvent, tracks the bundle in a locked list, and disposes it
 * when playback stops. Dispose marks the player closed and disposes whatever is still playing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;

namespace Goaheadinator.Services;

public sealed class EcgBeepPlayer : IDisposable
{
    private const int SampleRate = 44100;
    private const short MaxAmplitude = 32767;
    private const double FrequencyHz = 880d;
    private const double DurationSeconds = 0.08;
    private const double Volume = 0.7;
    private const double DecaySeconds = 0.06;

    /// <summary>
    /// Built once and shared by all instances: round(44100 × 0.08) = 3528 samples, or 7056 bytes.
    /// </summary>
    private static readonly byte[] TonePcm = BuildTonePcm();
    private readonly List<PlaybackInstance> _activePlaybacks = [];
    private readonly object _syncRoot = new();
    private bool _disposed;

    public void Play()
    {
        if (_disposed)
        {
            return;
        }

        // Each call gets its own read-only stream over the shared buffer, so overlapping beeps
        // keep separate read positions.
        var stream = new MemoryStream(TonePcm, false);
        var source = new RawSourceWaveStream(stream, new WaveFormat(SampleRate, 16, 1));
        var output = new WaveOutEvent
        {
            DesiredLatency = 80
        };
        var instance = new PlaybackInstance(output, source, stream);

        // Subscribed before Play so the stop event reaches cleanup, which removes the instance
        // from the list and releases its output device.
        output.PlaybackStopped += (_, _) => DisposeInstance(instance);
        lock (_syncRoot)
        {
            // Checked again under the lock because Dispose may have run since the first check; in
            // that case the instance is released without ever playing.
            if (_disposed)
            {
                instance.Dispose();
                return;
            }

            _activePlaybacks.Add(instance);
        }

        output.Init(source);
        output.Play();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        PlaybackInstance[] activePlaybacks;
        lock (_syncRoot)
        {
            _disposed = true;
            // The list is copied and cleared under the lock and the instances are disposed outside
            // it, so stop handlers that call DisposeInstance can still take the lock.
            activePlaybacks = [.. _activePlaybacks];
            _activePlaybacks.Clear();
        }

        foreach (var instance in activePlaybacks)
        {
            instance.Dispose();
        }
    }

    private void DisposeInstance(PlaybackInstance instance)
    {
        lock (_syncRoot)
        {
            _activePlaybacks.Remove(instance);
        }
        instance.Dispose();
    }

    private static byte[] BuildTonePcm()
    {
        var sampleCount = (int)Math.Round(SampleRate * DurationSeconds);
        var bytes = new byte[sampleCount * sizeof(short)];

        for (var sample = 0; sample < sampleCount; sample++)
        {
            var time = sample / (double)SampleRate;
            var envelope = GetEnvelope(time);
            var wave = Math.Sin(2 * Math.PI * FrequencyHz * time) * envelope * Volume;
            // Clamped to [-1, 1] before scaling; with Volume 0.7 the peak sample is about 0.7 ×
            // 32767 ≈ 22936.
            var amplitude = (short)(Math.Clamp(wave, -1d, 1d) * MaxAmplitude);
            // Little-endian order for 16-bit PCM, low byte first, so -2 (0xFFFE) is stored as 0xFE
            // then 0xFF.
            bytes[sample * 2] = (byte)(amplitude & 0xFF);
            bytes[sample * 2 + 1] = (byte)(amplitude >> 8);
        }

        return bytes;
    }

    private static double GetEnvelope(double time)
    {
        // Full level until 0.08 − 0.06 = 0.02 s, then a linear fall to zero at 0.08 s; at 0.05 s
        // the progress is 0.03 / 0.06 = 0.5, so the envelope is 0.5.
        var releaseTime = Math.Max(0, DurationSeconds - DecaySeconds);
        if (time < releaseTime)
        {
            return 1;
        }

        var decayProgress = (time - releaseTime) / DecaySeconds;
        return Math.Max(0, 1 - decayProgress);
    }

    private sealed record PlaybackInstance(WaveOutEvent Output, RawSourceWaveStream Source, MemoryStream Stream) : IDisposable
    {
        public void Dispose()
        {
            Output.Dispose();
            Source.Dispose();
            Stream.Dispose();
        }
    }
}
