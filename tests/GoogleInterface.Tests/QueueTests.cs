/*
 * Runs the queue (command=4), which works through the google_sync_queue rows using the arguments
 * stored in each one. One test checks that rows already complete are skipped and the others run.
 * The other checks that a row whose stored arguments are refused does not stop the rows after it
 * when the program runs in a console.
 */
using System.Text.Json.Nodes;
using Xunit;

public class QueueTests
{
    [Fact]
    public void QueueRunRunsEachRowThatIsNotComplete()
    {
        using Chirowrite chirowrite = new Chirowrite();
        chirowrite.Sql("insert into appointments values (2, 1, 1, 1, 1, 'Follow Up', '', '2099-12-21 09:00', NULL);");
        chirowrite.Run("command=1 file=../tokens email=doctor@gmail.com appointmentid=2 appstart=\"2026-12-21 09:00\" append=\"2026-12-21 09:30\"");
        // A real event for appointment 2 is made first so that row 2 below has something to
        // delete; the appointment itself is then removed.
        string deleted = (string)chirowrite.Events()[0]["Id"];
        const string insert = "command=1 file=\"../tokens\" email=\"doctor@gmail.com\" appointmentid=\"1\" appstart=\"2026-12-20 09:00\" append=\"2026-12-20 09:30\" externalid=\"\"";
        chirowrite.Sql($@"delete from appointments where appointment_id = 2;
            insert into google_sync_queue values (1, 1, 1, '{insert}', NULL, NULL);
            insert into google_sync_queue values (2, 3, 2, 'command=3 file=""../tokens"" email=""doctor@gmail.com"" appointmentid=""2"" externalid=""{deleted}""', NULL, NULL);
            insert into google_sync_queue values (3, 1, 1, '{insert}', 'complete', NULL);");

        var (exitCode, _) = chirowrite.Run("command=4");

        Assert.Equal(0, exitCode);
        Assert.Equal("2", chirowrite.Sql("select count(*) from google_sync_queue where sync_id in (1, 2) and status = 'complete'"));
        // Row 3 is already complete and is not run; had it run, a second event for appointment 1
        // would be in the calendar.
        JsonNode calendarEvent = Assert.Single(chirowrite.Events());
        Assert.Equal(chirowrite.Sql("select ext_event_id from appointments where appointment_id = 1"), (string)calendarEvent["Id"]);
    }

    [Fact]
    public void QueueRunGoesPastARowWithRefusedArgumentsInAConsole()
    {
        using Chirowrite chirowrite = new Chirowrite();
        chirowrite.Sql(@"insert into google_sync_queue values (1, 2, 1, 'command=2 file=""../tokens"" email=""doctor@gmail.com"" appointmentid=""1""', NULL, NULL);
            insert into google_sync_queue values (2, 1, 1, 'command=1 file=""../tokens"" email=""doctor@gmail.com"" appointmentid=""1"" appstart=""2026-12-20 09:00"" append=""2026-12-20 09:30""', NULL, NULL);");

        // Row 1 lacks appstart and append, which command=2 needs, so its usage is printed in the
        // pseudo-terminal and row 2 still runs.
        var (exitCode, output) = chirowrite.Run("command=4", terminal: true);

        Assert.Equal(0, exitCode);
        Assert.Contains("Usage: googleinterface.exe", output);
        Assert.DoesNotContain("Unhandled exception", output);
        Assert.Equal("complete", chirowrite.Sql("select status from google_sync_queue where sync_id = 2"));
    }
}
