/*
 * Tests the problem report endpoint in three cases. With no SMTP settings, it downloads a zip of
 * the newest logs and an info.txt describing the app state. With SMTP configured and answering, it
 * mails that zip as an attachment. With SMTP configured but not answering, it falls back to the
 * zip download. FreePort and Smtp build the mail settings that the second and third tests pass to
 * the host.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using ZalsaDex.Models;

namespace ZalsaDex.Tests;

public class ReportTests
{
    private static int FreePort()
    {
        // Binding to port 0 lets the operating system choose a free port. The listener is stopped
        // at once, so only the port number is kept.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// These are ReportProblem settings pointing at loopback on the given port, with the user and
    /// password the session also receives.
    /// </summary>
    private static Dictionary<string, string?> Smtp(int port) => new()
    {
        ["ReportProblem:SmtpHost"] = "127.0.0.1",
        ["ReportProblem:SmtpPort"] = port.ToString(),
        ["ReportProblem:SmtpUser"] = "reports",
        ["ReportProblem:SmtpPassword"] = "secret"
    };

    [Fact]
    public async Task Report_WithoutSmtpIsAZipOfTheNewestLogsAndTheAppState()
    {
        var session = new PortalSession();
        await session.InitializeAsync();
        try
        {
            await session.SignInAsync();
            // Listing leads sets the entity type, which info.txt must then report.
            await session.PostAsync("api/exporter/get-entities", new { source = "lead" });
            for (var day = 1; day <= 3; day++)
            {
                // Three logs are backdated to the first three days of January 2024. Together with
                // today's log, only the three newest go into the zip, newest first: today's, then
                // the logs for the 3rd and the 2nd. The log for the 1st is left out, and info.txt
                // comes last.
                var old = Path.Combine(AppModel.Paths.LogsDir, $"log-2024010{day}.txt");
                File.WriteAllText(old, "old log " + day);
                File.SetLastWriteTimeUtc(old, new DateTime(2024, 1, day));
            }

            var response = await session.Client.PostAsync("api/main/report-problem", null);

            Assert.Equal("application/zip", response.Content.Headers.ContentType?.MediaType);
            using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
            Assert.Equal([$"logs/log-{DateTime.Now:yyyyMMdd}.txt", "logs/log-20240103.txt", "logs/log-20240102.txt", "info.txt"],
                zip.Entries.Select(e => e.FullName));
            using var ownLog = new StreamReader(zip.Entries[0].Open());
            // Today's log is the first entry, and it must contain the sign-in success line written
            // during SignInAsync.
            Assert.Contains("HandleAuthCallback: авторизация завершена успешно", ownLog.ReadToEnd());
            using var info = new StreamReader(zip.GetEntry("info.txt")!.Open());
            var text = info.ReadToEnd();
            Assert.Contains("Портал: " + session.PortalUrl, text);
            Assert.Contains("Тип сущности: lead", text);
            Assert.Contains("Авторизован: True", text);
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    [Fact]
    public async Task Report_WithSmtpIsMailedWithTheZipAttached()
    {
        var port = FreePort();
        var mailDir = Directory.CreateTempSubdirectory().FullName;
        // The same port is given both to the session's mail receiver and to the app's
        // ReportProblem settings. The receiver writes each message as an .eml file into mailDir.
        var session = new PortalSession("--Smtp:Port", port.ToString(), "--Smtp:Dir", mailDir, "--Smtp:User", "reports", "--Smtp:Password", "secret")
        {
            AppSettings = Smtp(port)
        };
        await session.InitializeAsync();
        try
        {
            var result = await session.PostAsync("api/main/report-problem", new { });

            Assert.True(result.GetProperty("sent").GetBoolean());
            var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(mailDir, "*.eml")));
            Assert.Contains("To: problem-reports@support.example", mail);
            // The attachment is named report-, then eight digits, a dash, six digits, and .zip.
            Assert.Matches(@"Content-Type: application/zip; name=report-\d{8}-\d{6}\.zip", mail);
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    [Fact]
    public async Task Report_WithSmtpNotAnsweringIsAZipDownload()
    {
        // Nothing listens on the free port, so the send fails. The endpoint must still answer 200
        // with the zip.
        using var app = new AppFactory(Smtp(FreePort()));

        var response = await app.Client().PostAsync("api/main/report-problem", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/zip", response.Content.Headers.ContentType?.MediaType);
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        Assert.Contains(zip.Entries, e => e.FullName == "info.txt");
    }
}
