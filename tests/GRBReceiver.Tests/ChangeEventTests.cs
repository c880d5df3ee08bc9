/*
 * Runs the ChangeListener example as its own mono process and counts the change lines it prints
 * while the receiver schedules plans. Its first line is printed only after it has subscribed, so
 * waiting for that line ensures the later notifications have a subscriber.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class ChangeEventTests
{
    [Fact]
    public void EachScheduledPlanReachesTheExampleSinkOnceAndAGoneSubscriberDoesNotStopTheScheduler()
    {
        Process listener = Process.Start(new ProcessStartInfo("mono", Path.Combine(Receiver.Dir, "ChangeListener.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
        List<string> lines = new List<string>();
        listener.OutputDataReceived += (s, e) => { lock (lines) lines.Add(e.Data); };
        listener.BeginOutputReadLine();
        using (Receiver r = new Receiver())
        {
            Assert.True(r.Until(() => { lock (lines) return lines.Count > 0; }));
            JobTests.Fake(r, 1);
            JobTests.Fake(r, 1);
            // The banner plus two changes makes three lines, and the pause gives a stray third
            // notification time to show.
            r.Until(() => { lock (lines) return lines.Count > 2; });
            System.Threading.Thread.Sleep(1000);
            lock (lines)
                Assert.Equal(2, lines.Count(l => l.EndsWith("The scheduler's database has changed")));
            listener.Kill();
            listener.WaitForExit();
            JobTests.Fake(r, 1);
            Assert.Equal(3, JobTests.Plans().Length);
            Assert.Empty(r.Drive.Boxes);
        }
    }
}
