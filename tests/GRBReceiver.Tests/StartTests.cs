/*
 * xUnit tests for starting a Receiver: a normal start writes a settings file with a 30.0 minimum
 * altitude and leaves one Observer project even after a second start, while a start with no
 * scheduler stops and shows a single message.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartWritesDefaultsAndFindsTheSameProjectEachTime()
    {
        using (Receiver r = new Receiver())
        {
            Assert.True(r.Drive.Started);
            Assert.Contains("<entry name=\"minimum altitude\">30.0</entry>", File.ReadAllText(Path.Combine(Receiver.Dir, "GRBReceiver.exe.xml")));
        }
        using (Receiver r = new Receiver(false))
            Assert.True(r.Drive.Started);
        // The query must return exactly one row, so the second start must not add a duplicate
        // project.
        Assert.Equal(new[] { "GRB Followups" }, Receiver.Query("SELECT Projects.Name FROM Projects JOIN Users ON Users.ID = UserID WHERE Users.Name = 'Observer'"));
    }

    [Fact]
    public void StartWithNoSchedulerSaysSoAndEnds()
    {
        Receiver.UseScheduler(null);
        using (Receiver r = new Receiver())
        {
            // The assertion requires Running to become false without the test stopping the
            // receiver.
            Assert.True(r.Until(() => !r.Running));
            Assert.False(r.Drive.Started);
            Assert.Equal(new[] { "GRB Receiver: The Scheduler is not running" }, r.Drive.Boxes);
        }
    }
}
