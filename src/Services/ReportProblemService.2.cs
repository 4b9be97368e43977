/*
 * Packs the log text files and a short state summary into a temporary zip, then tries to mail it
 * over SMTP configured in the ReportProblem section. The zip is fully written and closed before
 * sending. After a successful send the temp file is deleted; otherwise the caller gets a read
 * stream that deletes the file when it is closed. Mail errors other than the caller's cancellation
 * fall back to download, and any other failure removes the temp file and rethrows.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace ZalsaDex.Services;

using ZalsaDex.Models;

/// <summary>
/// Сервис для отправки отчёта о проблеме.
/// </summary>
public class ReportProblemService
{
    /// <summary>
    /// Fixed recipient of every report, also used as the sender when ReportProblem:From is unset.
    /// </summary>
    private const string ReportEmail = "reports@fileexporter.example";
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly Microsoft.Extensions.Logging.ILogger<ReportProblemService> _logger;

    public ReportProblemService(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Microsoft.Extensions.Logging.ILogger<ReportProblemService> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Собирает ZIP с логами и состоянием, отправляет (если настроен SMTP), иначе возвращает поток zip для скачивания.
    /// </summary>
    public async Task<(Stream stream, string fileName, bool sentByEmail)> BuildAndSendReportAsync(CancellationToken cancellationToken = default)
    {
        var logsDir = AppModel.Paths.LogsDir;
        // The UTC timestamp has one-second resolution, so the temp path takes a unique prefix:
        // two reports built in the same second do not share it.
        var fileName = $"report-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip";
        var zipPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}-{fileName}");
        try
        {
            await using (var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
            {
                // Логи
                if (Directory.Exists(logsDir))
                {
                    // Only *.txt files directly in the logs folder are taken; subfolders are not
                    // searched.
                    var logFiles = Directory.GetFiles(logsDir, "*.txt");
                    foreach (var file in logFiles)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var entryName = "logs/" + Path.GetFileName(file);
                        try
                        {
                            // The log is opened before its entry is created, so a file that can't
                            // be opened leaves no empty entry. FileShare.ReadWrite lets it be read
                            // while the logger still holds it for writing.
                            await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
                            await using var dest = entry.Open();
                            await source.CopyToAsync(dest, cancellationToken);
                        }
                        catch (IOException ex)
                        {
                            // A log that fails with an IOException is logged and skipped, so one
                            // locked file does not stop the report.
                            _logger.LogWarning(ex, "Не удалось добавить в отчёт файл {File}", file);
                        }
                    }
                }

                // Состояние
                var statePayload = new StringBuilder();
                statePayload.AppendLine($"Дата: {DateTime.UtcNow:O}");
                statePayload.AppendLine($"Портал: {AppModel.State.Urls?.PortalUrl ?? "(не задан)"}");
                statePayload.AppendLine($"Тип сущности: {AppModel.State.EntityType}");
                statePayload.AppendLine($"Авторизован: {AppModel.State.IsAuthorized}");
                // The Urls dump is optional; if serialization throws, the summary is written
                // without that line.
                try
                {
                    statePayload.AppendLine("State.Urls: " + JsonSerializer.Serialize(AppModel.State.Urls));
                }
                catch { }
                var stateEntry = archive.CreateEntry("info.txt", CompressionLevel.Fastest);
                await using (var stateStream = stateEntry.Open())
                await using (var writer = new StreamWriter(stateStream, Encoding.UTF8))
                    await writer.WriteAsync(statePayload.ToString());
            }

            // Leaving the using block above disposes the archive, which writes the zip's central
            // directory. That has to happen before the file is attached or reopened.
            var emailSent = false;
            try
            {
                emailSent = await SendReportEmailAsync(zipPath, fileName, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Any mail failure but the caller's cancellation falls back to download instead of
                // failing the whole report.
                _logger.LogWarning(ex, "Не удалось отправить отчёт по email, zip будет выдан для скачивания");
            }

            // When the report was mailed, the returned stream is null, so callers check
            // sentByEmail before using it.
            Stream? streamToReturn = null;
            if (emailSent)
            {
                try
                {
                    File.Delete(zipPath);
                }
                catch { /* ignore */ }
            }
            else
            {
                // The caller owns this stream; disposing it deletes the temp zip because of
                // DeleteOnClose.
                streamToReturn = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, bufferSize: 4096, FileOptions.DeleteOnClose);
            }

            return (streamToReturn!, fileName, emailSent);
        }
        catch
        {
            // Covers failures while building, cancellation during sending and failure to reopen
            // the file. The partial zip is removed before the exception propagates.
            if (File.Exists(zipPath))
            {
                try { File.Delete(zipPath); } catch { /* ignore */ }
            }
            throw;
        }
    }

    private async Task<bool> SendReportEmailAsync(string zipPath, string zipFileName, CancellationToken cancellationToken)
    {
        var host = _configuration["ReportProblem:SmtpHost"];
        var portStr = _configuration["ReportProblem:SmtpPort"];
        var user = _configuration["ReportProblem:SmtpUser"];
        var password = _configuration["ReportProblem:SmtpPassword"];
        var from = _configuration["ReportProblem:From"] ?? ReportEmail;

        // Without host, user and password no mail is sent, and returning false sends the caller to
        // the download path.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password))
        {
            _logger.LogDebug("ReportProblem: SMTP не настроен (SmtpHost/User/Password)");
            return false;
        }

        // A missing or non-numeric port, such as "abc", becomes 587. SmtpUseSsl reads as false
        // when absent, and an unconvertible value throws, which the caller treats as a mail
        // failure.
        var port = int.TryParse(portStr, out var p) ? p : 587;
        var useSsl = _configuration.GetValue<bool>("ReportProblem:SmtpUseSsl");

        using var client = new System.Net.Mail.SmtpClient(host, port)
        {
            EnableSsl = useSsl,
            Credentials = new System.Net.NetworkCredential(user, password)
        };
        using var message = new System.Net.Mail.MailMessage
        {
            From = new System.Net.Mail.MailAddress(from, "ZalsaDex"),
            Subject = $"[ZalsaDex] Сообщение о проблеме {DateTime.UtcNow:yyyy-MM-dd HH:mm}",
            Body = "Во вложении — архив с логами и информацией о состоянии приложения."
        };
        message.To.Add(ReportEmail);
        // Name makes the attachment show the timestamped report name instead of the Guid-prefixed
        // temp file name.
        var attachment = new System.Net.Mail.Attachment(zipPath, "application/zip") { Name = zipFileName };
        message.Attachments.Add(attachment);
        try
        {
            await client.SendMailAsync(message, cancellationToken);
        }
        finally
        {
            // Disposing here releases the attachment's handle on the zip even when sending throws,
            // before the caller deletes or reopens the file.
            attachment.Dispose();
        }
        _logger.LogInformation("Отчёт отправлен на {Email}", ReportEmail);
        // True is returned only after SendMailAsync completed without throwing.
        return true;
    }
}
