/*
 * Checks SyncArguments on its own: which argument sets ValidArguments accepts for each command,
 * and that WriteUsage names every key.
 */
using System;
using System.IO;
using GoogleInterface;
using Xunit;

public class SyncArgumentsTests
{
    /// <summary>
    /// From the data: command=4 alone passes; commands 0 and 3 pass with file, email and
    /// appointmentid; leaving any of those three out of command 0 is refused; command 1 or 2
    /// lacking appstart or append is refused; so is a set without command.
    /// </summary>
    [Theory]
    [InlineData(true, "command=4")]
    [InlineData(true, "command=0 file=tokens email=doctor@gmail.com appointmentid=1")]
    [InlineData(true, "command=3 file=tokens email=doctor@gmail.com appointmentid=1")]
    [InlineData(true, "command=1 file=tokens email=doctor@gmail.com appointmentid=1 appstart=2026-12-20T09:00 append=2026-12-20T09:30")]
    [InlineData(false, "command=1 file=tokens email=doctor@gmail.com appointmentid=1 append=2026-12-20T09:30")]
    [InlineData(false, "command=2 file=tokens email=doctor@gmail.com appointmentid=1 appstart=2026-12-20T09:00")]
    [InlineData(false, "command=0 email=doctor@gmail.com appointmentid=1")]
    [InlineData(false, "file=tokens email=doctor@gmail.com appointmentid=1")]
    [InlineData(false, "command=0 file=tokens appointmentid=1")]
    [InlineData(false, "command=0 file=tokens email=doctor@gmail.com")]
    public void EachCommandNeedsItsArguments(bool valid, string arguments)
    {
        SyncArguments syncArguments = new SyncArguments();
        syncArguments.ParseArguments(arguments.Split(' '));
        Assert.Equal(valid, syncArguments.ValidArguments());
    }

    [Fact]
    public void RefusedArgumentsGetTheUsage()
    {
        SyncArguments syncArguments = new SyncArguments();
        syncArguments.ParseArguments(new[] { "command=1", "file=tokens" });
        Assert.False(syncArguments.ValidArguments());

        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        // WriteUsage writes to Console.Out, so Console.Out is swapped for a StringWriter and put
        // back in finally, even if the call throws.
        Console.SetOut(output);
        try { syncArguments.WriteUsage(); }
        finally { Console.SetOut(console); }
        foreach (string key in new[] { "command=", "file=", "email=", "appointmentid=", "appstart=", "append=", "externalid=", "syncid=", "debug=" })
            Assert.Contains(key, output.ToString());
    }
}
