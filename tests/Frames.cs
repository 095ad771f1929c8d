using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

/// <summary>Runs the stand-in engine's frames for a test, from a clean scene.</summary>
public abstract class SceneTest : IDisposable
{
    protected SceneTest() => EngineLoop.Reset();

    public virtual void Dispose() => EngineLoop.Reset();

    protected static void Frames(int count, float dt = 1f / 60f)
    {
        for (int i = 0; i < count; i++) EngineLoop.Tick(dt);
    }

    /// <summary>Ticks at about 60 frames a second, in real time, until the condition holds.</summary>
    protected static void Until(Func<bool> condition, float seconds = 10f)
    {
        Stopwatch clock = Stopwatch.StartNew();
        double last = 0;
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met in time");
            Thread.Sleep(15);
            double now = clock.Elapsed.TotalSeconds;
            EngineLoop.Tick((float)(now - last));
            last = now;
        }
    }

    protected static void Play(float seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        Until(() => clock.Elapsed.TotalSeconds >= seconds, seconds + 1f);
    }
}
