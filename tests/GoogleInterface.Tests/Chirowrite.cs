using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

// Lays Chirowrite out in a temporary folder as the README does: its config, GoogleInterface's build in GoogleInterface/,
// the stand-in Google token in tokens/, and the SQL Server stand-in on a port it finds free, with a fresh database.
sealed class Chirowrite : IDisposable
{
    static readonly string Build = AppContext.BaseDirectory;
    /// <summary>
    /// Build is tests/GoogleInterface.Tests/bin/&lt;configuration&gt;/net10.0/, so five levels up
    /// is the repository root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Build, "../../../../../"));
    /// <summary>
    /// The configuration folder name (e.g. Debug) is the output folder's parent, so the other
    /// builds are taken from that same configuration.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(Path.Combine(Build, "..")).Name;

    public readonly string Folder = Directory.CreateTempSubdirectory("chirowrite").FullName;
    readonly Process server;

    public Chirowrite(bool startServer = true)
    {
        Copy(Path.Combine(Root, "src/GoogleInterface/GoogleInterface/bin", Configuration, "net10.0"), Path.Combine(Folder, "GoogleInterface"));
        Copy(Path.Combine(Root, "stubs/google"), Path.Combine(Folder, "tokens"));
        string address = "127.0.0.1,1"; // nothing listens there
        if (startServer)
        {
            string serverDll = Path.Combine(Root, "stubs/SqlServer/bin", Configuration, "net10.0/SqlServer.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{serverDll}\" 0 \"{Folder}/chirowrite.db\"") { RedirectStandardOutput = true });
            address = server.StandardOutput.ReadLine().Split(' ')[2];
            // Every started test has this provider, patient, service type and appointment 1, and
            // the assertions below rely on its values.
            Sql(@"insert into providers values (1, 'Ann', 'Smith', 'doctor@gmail.com');
                  insert into patient values (1, 'John', 'Doe', '555-0101', '(___) ___-____');
                  insert into service_type values (1, 'Adjustment');
                  insert into appointments values (1, 1, 1, 1, 1, 'New Patient', 'Bring x-rays', '2099-12-20 09:00', NULL);");
        }
        File.WriteAllText(Path.Combine(Folder, "chirowrite.exe.config"),
            File.ReadAllText(Path.Combine(Root, "stubs/chirowrite/chirowrite.exe.config")).Replace("127.0.0.1", address));
    }

    // Runs SQL on the stand-in's database file; gives the first value of the first row, if any.
    public string Sql(string sql)
    {
        using SqliteConnection db = new SqliteConnection($"Data Source={Folder}/chirowrite.db;Pooling=False");
        // Pooling is off so no pooled connection keeps the file open when Dispose deletes the
        // folder.
        db.Open();
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = sql;
        // Convert.ToString gives "" for no row or a NULL value, which the tests compare against.
        return Convert.ToString(command.ExecuteScalar());
    }

    // Runs googleinterface.exe from its install folder, as Chirowrite does; the token folder is "../tokens".
    // With terminal, its input and output are a pseudo-terminal (script's) that nobody types into, like a console
    // nobody watches. A run still going after a minute is killed.
    public (int ExitCode, string Output) Run(string arguments, bool terminal = false)
    {
        string program = Path.Combine(Folder, "GoogleInterface/googleinterface.exe");
        // script -e passes the program's exit code through, and the typescript goes to /dev/null.
        ProcessStartInfo start = new ProcessStartInfo(terminal ? "script" : program, terminal ? $"-qec \"{program} {arguments}\" /dev/null" : arguments)
        {
            WorkingDirectory = Path.Combine(Folder, "GoogleInterface"),
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
        };
        using Process process = Process.Start(start);
        // Output is read before waiting, so a full pipe cannot stall the program.
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(60000))
            process.Kill(true);
        // Also waits for a killed run to finish exiting before ExitCode is read.
        process.WaitForExit();
        return (process.ExitCode, output.Result);
    }

    // The provider's calendar as the Calendar stand-in keeps it in the token folder.
    public JsonArray Events(string user = "doctor@gmail.com")
    {
        string file = Path.Combine(Folder, "tokens", "Google.Apis.Calendar.v3.Data.Event[]-" + user);
        // No file means nothing was stored yet: an empty calendar.
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsArray() : new JsonArray();
    }

    public void Dispose()
    {
        // server is null when no server was started. Waiting releases the database file before the
        // folder is deleted.
        server?.Kill(true);
        server?.WaitForExit();
        Directory.Delete(Folder, true);
    }

    static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }
}
