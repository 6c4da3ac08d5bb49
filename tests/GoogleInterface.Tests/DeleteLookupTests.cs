/*
 * Deletes calendar events through googleinterface.exe with command=3, either by an explicit
 * externalid or by the event an earlier insert recorded, and checks what each run writes to its
 * google_sync_queue row's status. Other tests pass an empty externalid, or email=XXX so that the
 * provider's address is taken from the database.
 */
using Xunit;

public class DeleteLookupTests
{
    const string Insert = "command=1 file=../tokens email=doctor@gmail.com appointmentid=1 appstart=\"2026-12-20 09:00\" append=\"2026-12-20 09:30\"";
    const string Delete = "command=3 file=../tokens email=doctor@gmail.com appointmentid=1";

    [Fact]
    public void DeleteByExternalIdAndAFailedDeleteLeavesItsRow()
    {
        using Chirowrite chirowrite = new Chirowrite();
        chirowrite.Sql("insert into google_sync_queue values (2, 3, 1, 'command=3', NULL, NULL); insert into google_sync_queue values (3, 3, 1, 'command=3', NULL, NULL);");
        chirowrite.Run(Insert);
        string id = (string)chirowrite.Events()[0]["Id"];

        chirowrite.Run(Delete + " externalid=" + id + " syncid=2");
        Assert.Empty(chirowrite.Events());
        Assert.Equal("complete", chirowrite.Sql("select status from google_sync_queue where sync_id = 2"));

        var (_, output) = chirowrite.Run(Delete + " externalid=" + id + " syncid=3 debug=on");
        // Row 2's run already removed the event, so deleting the same id again fails.
        Assert.Contains("ERROR: Not Found", output);
        // The failed delete leaves the status NULL, which Sql turns into an empty string.
        Assert.Equal("", chirowrite.Sql("select status from google_sync_queue where sync_id = 3"));
    }

    [Fact]
    public void DeleteWithoutExternalIdFindsTheInsertRowsEvent()
    {
        using Chirowrite chirowrite = new Chirowrite();
        chirowrite.Sql("insert into google_sync_queue values (1, 1, 1, 'command=1', NULL, NULL); insert into google_sync_queue values (2, 3, 1, 'command=3', NULL, NULL);");
        chirowrite.Run(Insert + " syncid=1");
        Assert.Single(chirowrite.Events());

        // There is no externalid here, so the event can only be found through the id that the
        // syncid=1 insert recorded.
        chirowrite.Run(Delete + " syncid=2");

        Assert.Empty(chirowrite.Events());
        Assert.Equal("complete", chirowrite.Sql("select status from google_sync_queue where sync_id = 2"));
    }

    [Fact]
    public void DeleteWithNoEventIdCountsTheAttempts()
    {
        using Chirowrite chirowrite = new Chirowrite();
        chirowrite.Sql("insert into google_sync_queue values (5, 3, 1, 'command=3', NULL, NULL);");

        chirowrite.Run(Delete + " externalid= syncid=5");
        // With no event id to delete, each run marks the row as one more attempt: attempt1, then
        // attempt2.
        Assert.Equal("attempt1", chirowrite.Sql("select status from google_sync_queue where sync_id = 5"));
        chirowrite.Run(Delete + " externalid= syncid=5");
        Assert.Equal("attempt2", chirowrite.Sql("select status from google_sync_queue where sync_id = 5"));
    }

    [Fact]
    public void ProviderLookupGoesOnAsTheGmailProvider()
    {
        using Chirowrite chirowrite = new Chirowrite();

        chirowrite.Run(Insert.Replace("email=doctor@gmail.com", "email=XXX"));

        Assert.Single(chirowrite.Events("doctor@gmail.com"));
    }

    [Fact]
    public void ProviderLookupStopsForAnAddressThatIsNotGmail()
    {
        using Chirowrite chirowrite = new Chirowrite();
        chirowrite.Sql("update providers set email_address = 'front@office.com'; insert into google_sync_queue values (4, 1, 1, 'command=1', NULL, NULL);");

        var (exitCode, output) = chirowrite.Run(Insert.Replace("email=doctor@gmail.com", "email=XXX") + " syncid=4");

        Assert.Equal(0, exitCode);
        Assert.Contains("This email is not a google calendar email. Exiting...", output);
        Assert.Equal("attempt1", chirowrite.Sql("select status from google_sync_queue where sync_id = 4"));
        Assert.Empty(chirowrite.Events());
    }
}
