using System.IO.Compression;
using System.Net;
using System.Net.Mail;

namespace ZalsaDex.Services;

// Собирает zip-архив с последними логами и состоянием приложения и отправляет его
// на фиксированный email поддержки. Если SMTP не настроен или отправка не удалась —
// отдаёт zip напрямую для скачивания (ленивый запасной вариант).
public class ReportProblemService(IConfiguration configuration, ILogger<ReportProblemService> logger)
{
    private const string ReportEmail = "problem-reports@support.example";

    // Сколько последних файлов логов класть в отчёт.
    internal const int ReportedLogDays = 3;

    // Создаёт zip во временном файле и пытается отправить его по почте.
    // Если отправка не удалась (не настроен SMTP, ошибка сети и т.п.) — возвращает поток для
    // скачивания, который удаляется после перекачки; иначе поток равен null.
    public async Task<(Stream? DownloadStream, string FileName, bool EmailSent)> BuildAndSendReportAsync(CancellationToken cancellationToken = default)
    {
        var logDir = Models.AppModel.Paths.LogsDir;
        var zipFileName = $"report-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip";
        // DeleteOnClose не годится: zip может понадобиться после отправки по почте (как
        // запасной вариант — для скачивания), поэтому временный файл удаляем явно после отправки.
        var tempZipPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}-{zipFileName}");

        try
        {
            // Closing this using block makes ZipArchive write the central directory. The file is a
            // complete zip only after the block ends, and the mail attachment and download stream
            // both read it after that.
            using (var zipStream = new FileStream(tempZipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
            {
                if (Directory.Exists(logDir))
                {
                    foreach (var file in RecentLogFiles(logDir))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var entryName = "logs/" + Path.GetFileName(file);
                        try
                        {
                            // FileShare.ReadWrite allows reading a log file that the logger still
                            // has open for writing.
                            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
                            using var entryStream = entry.Open();
                            await fs.CopyToAsync(entryStream, cancellationToken);
                        }
                        catch (IOException ex)
                        {
                            // An unreadable log file is skipped and the report is built from the
                            // rest. Cancellation is not an IOException, so it is not caught here.
                            logger.LogWarning(ex, "Не удалось добавить в отчёт файл {File}", file);
                        }
                    }
                }

                // Информация о состоянии приложения.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Дата: {DateTime.UtcNow:O}");
                sb.AppendLine($"Портал: {Models.AppModel.State.Urls?.PortalUrl ?? "(не задан)"}");
                sb.AppendLine($"Тип сущности: {Models.AppModel.State.EntityType}");
                sb.AppendLine($"Авторизован: {Models.AppModel.State.IsAuthorized}");
                try
                {
                    // If serialization fails, only this line is lost and info.txt is still
                    // written.
                    sb.AppendLine("State.Urls: " + System.Text.Json.JsonSerializer.Serialize(Models.AppModel.State.Urls));
                }
                catch { }

                var infoEntry = archive.CreateEntry("info.txt", CompressionLevel.Fastest);
                await using (var entryStream = infoEntry.Open())
                await using (var writer = new StreamWriter(entryStream, System.Text.Encoding.UTF8))
                    await writer.WriteAsync(sb.ToString());
            }

            // Пробуем отправить.
            bool emailSent = false;
            // Every exception from sending, but the caller's cancellation, leaves emailSent false,
            // so the caller gets the zip for download instead.
            try
            {
                emailSent = await SendReportEmailAsync(tempZipPath, zipFileName, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                logger.LogWarning(ex, "Не удалось отправить отчёт по email, zip будет выдан для скачивания");
            }

            // The stream stays null when the mail went out. Otherwise the caller owns it, and
            // disposing it deletes the temp file through DeleteOnClose.
            Stream? downloadStream = null;
            if (emailSent)
            {
                // Отчёт ушёл по почте — временный файл больше не нужен.
                try { File.Delete(tempZipPath); } catch { }
            }
            else
            {
                // Не отправлено — отдаём файл для скачивания; поток удаляет файл сам по закрытию.
                downloadStream = new FileStream(tempZipPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, FileOptions.DeleteOnClose);
            }

            return (downloadStream, zipFileName, emailSent);
        }
        catch
        {
            // A failure while building or sending removes any partial zip and rethrows the
            // original exception.
            try { if (File.Exists(tempZipPath)) File.Delete(tempZipPath); } catch { }
            throw;
        }
    }

    // Последние файлы логов (по времени записи), не больше ReportedLogDays штук.
    internal static IEnumerable<string> RecentLogFiles(string logDir) => Directory.GetFiles(logDir, "*.txt")
    .OrderByDescending(File.GetLastWriteTimeUtc)
    .Take(ReportedLogDays);

    private async Task<bool> SendReportEmailAsync(string zipPath, string zipFileName, CancellationToken cancellationToken)
    {
        var host = configuration["ReportProblem:SmtpHost"];
        var portStr = configuration["ReportProblem:SmtpPort"];
        var user = configuration["ReportProblem:SmtpUser"];
        var password = configuration["ReportProblem:SmtpPassword"];
        var from = configuration["ReportProblem:From"] ?? ReportEmail;

        // Host, user and password are all required. If any is blank, the method returns false
        // without throwing, which leads to the download fallback.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password))
        {
            logger.LogDebug("ReportProblem: SMTP не настроен (SmtpHost/User/Password)");
            return false;
        }

        // A missing or non-numeric port falls back to 587. A missing SmtpUseSsl reads as false.
        var port = int.TryParse(portStr, out var p) ? p : 587;
        var useSsl = configuration.GetValue<bool>("ReportProblem:SmtpUseSsl");

        using var client = new SmtpClient(host, port)
        {
            EnableSsl = useSsl,
            Credentials = new NetworkCredential(user, password),
        };
        using var message = new MailMessage
        {
            From = new MailAddress(from, "ZalsaDex"),
            Subject = $"[ZalsaDex] Сообщение о проблеме {DateTime.UtcNow:yyyy-MM-dd HH:mm}",
            Body = "Во вложении — архив с логами и информацией о состоянии приложения.",
        };
        message.To.Add(ReportEmail);
        // The attachment holds the zip file open. Disposing it before the method returns lets the
        // caller delete or reopen the file.
        using var attachment = new Attachment(zipPath, "application/zip") { Name = zipFileName };
        message.Attachments.Add(attachment);

        await client.SendMailAsync(message, cancellationToken);
        logger.LogInformation("Отчёт отправлен на {Email}", ReportEmail);
        return true;
    }
}
