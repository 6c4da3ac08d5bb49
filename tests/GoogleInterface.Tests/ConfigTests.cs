using Xunit;

public class ConfigTests
{
    [Fact]
    public void ConfigSignsInAndListsTheCalendars()
    {
        using Chirowrite chirowrite = new Chirowrite();
        var (exitCode, output) = chirowrite.Run("command=0 file=../tokens email=doctor@gmail.com appointmentid=1 debug=on");
        Assert.Equal(0, exitCode);
        Assert.Contains("Config Complete", output);
    }

    [Fact]
    public void NoDatabaseServerEndsWithExitCode1()
    {
        using Chirowrite chirowrite = new Chirowrite(startServer: false);
        var (exitCode, output) = chirowrite.Run("command=0 file=../tokens email=doctor@gmail.com appointmentid=1");
        // The output is the failure message, so a failing run shows what the program printed.
        Assert.True(exitCode == 1, output);
        Assert.DoesNotContain("Beginning Auth", output);
    }
}
