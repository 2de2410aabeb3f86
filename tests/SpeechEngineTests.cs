/*
 * Tests VVTTSPlaybackQueue, which is given a speak delegate and a still-speaking probe and must
 * start queued texts in order, one at a time. Also tests VVTTSParameters over the native VVTTS
 * calls. The queue tests share one lock between the speak delegate and the probe, so both see the
 * same speakingUntil or speaking value.
 */
using System.Threading;
using MireRia.API_Speech;

namespace RenlaBex.Tests;

public class SpeechEngineTests
{
    [Fact]
    public void VVTTSPlaybackQueueStartsEachTextOnlyAfterThePreviousOneStoppedSpeaking()
    {
        var started = new List<string>();
        var speakingUntil = DateTime.MinValue;
        var overlapped = false;
        using var done = new CountdownEvent(3);
        var queue = new VVTTSPlaybackQueue((text, token) =>
        {
            lock (started)
            {
                // Each text claims 60 ms of speaking. A start inside the previous window sets
                // overlapped, which must stay false, so the queue has to wait on the probe.
                overlapped |= DateTime.UtcNow < speakingUntil;
                started.Add(text);
                speakingUntil = DateTime.UtcNow.AddMilliseconds(60);
            }
            done.Signal();
            return VVTTSResult.Success;
        }, () => { lock (started) return DateTime.UtcNow < speakingUntil; });

        Assert.True(queue.Enqueue("一"));
        Assert.True(queue.Enqueue("二"));
        Assert.True(queue.Enqueue("三"));

        Assert.True(done.Wait(5000));
        Assert.Equal(new[] { "一", "二", "三" }, started);
        Assert.False(overlapped);
        queue.Dispose();
        // Once disposed, the queue refuses new text with false.
        Assert.False(queue.Enqueue("四"));
    }

    [Fact]
    public void VVTTSPlaybackQueueStopDropsPendingTextsCancelsTheCurrentOneAndStopsTheEngine()
    {
        var started = new List<string>();
        var speaking = false;
        var firstToken = CancellationToken.None;
        using var first = new ManualResetEventSlim();
        var queue = new VVTTSPlaybackQueue((text, token) =>
        {
            lock (started) { started.Add(text); speaking = true; }
            firstToken = token;
            first.Set();
            return VVTTSResult.Success;
        }, () => { lock (started) return speaking; });
        queue.Enqueue("一");
        queue.Enqueue("二");
        Assert.True(first.Wait(5000));

        // Stop runs the given engine stop, which here clears speaking, and returns that call's
        // result.
        var result = queue.Stop(() => { lock (started) speaking = false; return VVTTSResult.Success; });

        Assert.Equal(VVTTSResult.Success, result);
        Assert.True(firstToken.IsCancellationRequested);
        Thread.Sleep(200);
        // After 200 ms only the first text has started, so the pending text was dropped rather
        // than spoken after the stop.
        Assert.Equal(new[] { "一" }, started);
        queue.Dispose();
    }

    // VVTTS itself refuses this 64-bit process (Ensure32BitProcess), so its parameters are driven
    // as VVTTS builds them, over the ViaVoiceTTS stand-in.
    [Fact]
    public void VVTTSParametersMapTheRateAndReplaySetValuesAfterAVoiceChange()
    {
        Assert.True(VVTTS.InvokeNative(() => VVTTSNative.Initialize(null)) >= 0);
        var parameters = new VVTTSParameters(result => (VVTTSResult)result, () => "", () => { }, new object());

        parameters.Speed = 40;
        // Speed 40 maps to native rate 100.
        Assert.Equal(100, VVTTS.InvokeNative(VVTTSNative.GetRate));
        parameters.Voice = VVTTSVoice.Female1;

        // After the voice change, the native rate is still 100 and Speed still 40, so set values
        // are replayed onto the new voice.
        Assert.Equal(100, VVTTS.InvokeNative(VVTTSNative.GetRate));
        Assert.Equal(40u, parameters.Speed);
        Assert.Equal("Female1", parameters.VoiceName);
        // 101 is out of range for Volume, and an unknown voice name is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => parameters.Volume = 101);
        Assert.Throws<ArgumentException>(() => parameters.VoiceName = "Nobody");
    }
}
