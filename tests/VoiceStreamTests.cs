/*
 * Tests that remote voice packets come back as audio, for both Opus and raw 16-bit PCM. Each test
 * builds packets with a 12-byte prefix before the audio data. It skips one sequence number and
 * reads whole frames back from a RemoteVoiceStream. The Opus test expects the gap to be filled by
 * FEC or concealment. The PCM test expects exact samples and a silent gap.
 */
using System.Buffers.Binary;
using Concentus;
using Concentus.Enums;
using Elrator.Audio;
using Elrator.Core.Models;

namespace Elrator.Tests;

public class VoiceStreamTests
{
    private const int Frame = LabAudioEngine.FrameSamples;

    /// <summary>
    /// Sample n counts from frameIndex * Frame, so consecutive frames join into one continuous 440
    /// Hz sine at amplitude 12000.
    /// </summary>
    private static short[] Tone(int frameIndex) =>
        Enumerable.Range(frameIndex * Frame, Frame)
            .Select(n => (short)(12000 * Math.Sin(2 * Math.PI * 440 * n / LabAudioEngine.SampleRate)))
            .ToArray();

    private static float Rms(float[] f) => MathF.Sqrt(f.Sum(x => x * x) / f.Length);

    private static List<float[]> ReadFrames(LabAudioEngine.RemoteVoiceStream stream, int count)
    {
        var frames = new List<float[]>();
        for (int i = 0; i < count; i++)
        {
            var buf = new float[Frame];
            // Every read must return a full frame, including for missing packets.
            Assert.Equal(Frame, stream.Read(buf, 0, Frame));
            frames.Add(buf);
        }
        return frames;
    }

    [Fact]
    public void OpusFramesComeBackAsAudioAndALostFrameIsConcealed()
    {
        var encoder = OpusCodecFactory.CreateEncoder(LabAudioEngine.SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        // In-band FEC lets a later packet carry data for an earlier lost one.
        encoder.UseInbandFEC = true;
        encoder.PacketLossPercent = 20;
        var levels = new List<float>();
        var stream = new LabAudioEngine.RemoteVoiceStream(7, false, () => false, (_, level, _) => levels.Add(level));

        // Encoded first, so no pause between arrivals reaches the stream's 500 ms resync gap.
        var packets = Enumerable.Range(0, 12).Select(i =>
        {
            // Encoded audio starts at offset 12, and 256 bytes is the most the encoder may write.
            var packet = new byte[12 + 256];
            int len = encoder.Encode(Tone(i), Frame, packet.AsSpan(12), 256);
            return (packet, len);
        }).ToList();
        for (int seq = 0; seq < 12; seq++)
            if (seq != 5) stream.EnqueuePacket((uint)seq, AudioCodecMode.Opus, packets[seq].packet, 12, packets[seq].len);

        var frames = ReadFrames(stream, 11);

        // The one missing frame is counted once, either as recovered by FEC or as concealed.
        Assert.Equal(1, stream.FecRecoveredCount + stream.PlcConcealedCount);
        Assert.Equal(10, levels.Count);
        // The first two frames are not held to the level check.
        Assert.All(frames.Skip(2), f => Assert.True(Rms(f) > 0.05f));
        Assert.True(Rms(frames[5]) > 0.05f, "the lost frame is filled in, not silent");
    }

    [Fact]
    public void PcmFramesComeBackExactlyAndALostPcmFrameIsSilent()
    {
        var stream = new LabAudioEngine.RemoteVoiceStream(3, false, () => false, (_, _, _) => { });
        for (uint seq = 100; seq < 105; seq++)
        {
            var packet = new byte[12 + Frame * 2];
            var pcm = Tone((int)seq);
            // Samples are written little-endian after the 12-byte prefix.
            for (int i = 0; i < Frame; i++) BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(12 + i * 2), pcm[i]);
            if (seq != 102) stream.EnqueuePacket(seq, AudioCodecMode.Pcm16, packet, 12, Frame * 2);
        }

        var frames = ReadFrames(stream, 4);

        // Received samples equal the originals divided by 32768, so frames[0] matches sequence
        // 100.
        Assert.Equal(Tone(100).Select(s => s / 32768f), frames[0]);
        // frames[2] stands for the missing sequence 102, and it comes back as all zeros.
        Assert.Equal(0f, Rms(frames[2]));
        Assert.Equal(Tone(103).Select(s => s / 32768f), frames[3]);
        Assert.Equal(0, stream.PlcConcealedCount);
    }
}
