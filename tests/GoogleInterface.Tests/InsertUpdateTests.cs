using System.Text.Json.Nodes;
using Xunit;

public class InsertUpdateTests
{
    const string Insert = "command=1 file=../tokens email=doctor@gmail.com appointmentid=1 appstart=\"2026-12-20 09:00\" append=\"2026-12-20 09:30\"";

    [Fact]
    public void InsertBuildsTheEventFromTheOfficeSettings()
    {
        using Chirowrite chirowrite = new Chirowrite();
        // With the fixture rows, Patient Name gives John Doe, Phone Number gives 555-0101, Visit
        // Type gives New Patient, First Initial Last Name gives J. Doe and First Name Last Initial
        // gives John D.
        chirowrite.Sql(@"insert into scheduler_settings values (1, 'Patient Name', 'Phone Number', 'Visit Type',
                             'Provider Name', 'Service Type', NULL, 'First Initial Last Name', 'First Name Last Initial', 'Appointment Note');
                         insert into google_sync_queue values (7, 1, 1, 'command=1', NULL, NULL);");

        var (exitCode, _) = chirowrite.Run(Insert + " externalid= syncid=7");

        Assert.Equal(0, exitCode);
        JsonNode calendarEvent = Assert.Single(chirowrite.Events());
        Assert.Equal("John Doe; 555-0101; New Patient", (string)calendarEvent["Summary"]);
        Assert.Equal("Ann Smith; Adjustment", (string)calendarEvent["Location"]);
        Assert.Equal("J. Doe; John D.; Bring x-rays", (string)calendarEvent["Description"]);
        // The times come from appstart and append, not from the 2099 date stored on the
        // appointment. StartsWith leaves out any zone suffix the stored time carries.
        Assert.StartsWith("2026-12-20T09:00:00", (string)calendarEvent["Start"]["DateTime"]);
        Assert.StartsWith("2026-12-20T09:30:00", (string)calendarEvent["End"]["DateTime"]);
        string id = (string)calendarEvent["Id"];
        Assert.Equal(id, chirowrite.Sql("select ext_event_id from appointments where appointment_id = 1"));
        Assert.Equal("complete " + id, chirowrite.Sql("select status || ' ' || ext_event_id from google_sync_queue where sync_id = 7"));
    }

    [Fact]
    public void InsertWithNoSettingsUsesVisitTypeAndProvider()
    {
        using Chirowrite chirowrite = new Chirowrite();

        chirowrite.Run(Insert);

        JsonNode calendarEvent = Assert.Single(chirowrite.Events());
        // Without settings, the summary is the visit type alone and the location is In Office
        // followed by the provider.
        Assert.Equal("New Patient", (string)calendarEvent["Summary"]);
        Assert.Equal("In Office; Ann Smith", (string)calendarEvent["Location"]);
    }

    [Fact]
    public void InsertOfAnEventThatExistsInsertsNothing()
    {
        using Chirowrite chirowrite = new Chirowrite();
        chirowrite.Run(Insert);
        string id = (string)chirowrite.Events()[0]["Id"];

        // The id of the event already in the calendar is passed as externalid, so the insert stops
        // and adds no second event.
        var (_, output) = chirowrite.Run(Insert + " externalid=" + id);

        Assert.Contains("Appointment Exists Already", output);
        Assert.Single(chirowrite.Events());
    }

    [Fact]
    public void UpdateMovesTheEventTheInsertRowRecorded()
    {
        using Chirowrite chirowrite = new Chirowrite();
        chirowrite.Sql("insert into google_sync_queue values (1, 1, 1, 'command=1', NULL, NULL); insert into google_sync_queue values (2, 2, 1, 'command=2', NULL, NULL);");
        chirowrite.Run(Insert + " syncid=1");

        // There is no externalid, so the event to move is the one row 1 recorded. Its times change
        // to 14:00 to 15:00 on the 21st while the summary stays the same.
        chirowrite.Run("command=2 file=../tokens email=doctor@gmail.com appointmentid=1 appstart=\"2026-12-21 14:00\" append=\"2026-12-21 15:00\" syncid=2");

        JsonNode calendarEvent = Assert.Single(chirowrite.Events());
        Assert.Equal("New Patient", (string)calendarEvent["Summary"]);
        Assert.StartsWith("2026-12-21T14:00:00", (string)calendarEvent["Start"]["DateTime"]);
        Assert.StartsWith("2026-12-21T15:00:00", (string)calendarEvent["End"]["DateTime"]);
        Assert.Equal("complete " + calendarEvent["Id"], chirowrite.Sql("select status || ' ' || ext_event_id from google_sync_queue where sync_id = 2"));
    }
}
