/*
 * Serves the browser API for connecting to a Bitrix24 portal: it stores the portal address, starts
 * the OAuth sign-in, checks the session, logs out and sends a problem report. These handlers share
 * AppModel.State, and every handler that changes it calls AppModel.SaveState right after. Calls
 * need an order: set-portal-url fills PortalUrl and PortalDomain, and login answers 400 until
 * PortalDomain is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalsaDex.Models;
using ZalsaDex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace ZalsaDex.Controllers;

[ApiController]
[Route("api/[controller]")]
public class MainController(PortalClient portalClient, ILogger<MainController> logger, ReportProblemService reportProblemService) : PortalBaseController(portalClient, logger)
{
    private readonly ReportProblemService _reportProblemService = reportProblemService;

    // Cheap liveness check: touches no auth or portal state.
    [HttpGet("ping")]
    public IActionResult Ping()
    {
        return Ok(new { status = "OK", timestamp = DateTime.UtcNow });
    }

    /// <summary>
    /// Starts the OAuth sign-in by redirecting the browser to the portal's authorize page; any
    /// exception comes back as 400 with its message instead of a redirect.
    /// </summary>
    [HttpGet("login")]
    public IActionResult Login()
    {
        try
        {
            if (string.IsNullOrEmpty(AppModel.State.Urls.PortalDomain))
            {
                _logger.LogWarning("Login: домен портала не указан");
                return BadRequest("Не указан домен портала Bitrix24");
            }
            // Each attempt gets a fresh 32-hex-digit state value (format N drops the hyphens),
            // which is saved before the redirect is returned.
            AppModel.State.AuthState = Guid.NewGuid().ToString("N");
            AppModel.SaveState();
            var queryParameters = new Dictionary<string, string>
            {
                ["client_id"] = AppModel.AppIds.ClientId,
                ["state"] = AppModel.State.AuthState,
                ["scope"] = "crm,task,disk,user_brief,im",
            };

            // Each key and value is form-encoded, so the scope list goes out as
            // crm%2ctask%2cdisk%2cuser_brief%2cim.
            var clientQuery = string.Join("&", queryParameters
                .Select(kvp => $"{System.Web.HttpUtility.UrlEncode(kvp.Key)}={System.Web.HttpUtility.UrlEncode(kvp.Value)}"));

            var url = AppModel.State.Urls.PortalUrl + "oauth/authorize/?" + clientQuery;
            _logger.LogInformation("Login: редирект на авторизацию");
            return Redirect(url);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Login исключение");
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Takes a link to any page of the portal as a JSON string body, keeps only the portal root,
    /// and echoes the normalized address back.
    /// </summary>
    [HttpPost("set-portal-url")]
    public IActionResult SetPortalUrl([FromBody] string portalUrl)
    {
        try
        {
            if (string.IsNullOrEmpty(portalUrl))
            {
                _logger.LogWarning("SetPortalUrl: пустой URL");
                return BadRequest("Адрес портала Bitrix24 не может быть пустым");
            }

            // Ссылка может вести на любую страницу портала — сохраняется адрес портала
            // без пути раздела.
            portalUrl = portalUrl.Trim();
            // Relative links, schemes other than http and https, and URIs without a host are
            // rejected with 400 before anything is stored.
            if (!Uri.TryCreate(portalUrl, UriKind.Absolute, out var portalUri)
                || (portalUri.Scheme != Uri.UriSchemeHttp && portalUri.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrEmpty(portalUri.Host))
            {
                _logger.LogWarning("SetPortalUrl: некорректный URL {Url}", portalUrl);
                return BadRequest(new { message = "Неверный URL: укажите полный адрес портала, например https://mycompany.bitrix24.ru" });
            }

            var normalized = NormalizePortalUrl(portalUri);

            AppModel.State.Urls.PortalUrl = normalized;
            // PortalDomain holds only the host, without scheme, port or path, and Login checks
            // this field rather than PortalUrl.
            AppModel.State.Urls.PortalDomain = portalUri.Host;
            AppModel.SaveState();
            _logger.LogInformation("SetPortalUrl: установлен {Url}", normalized);
            return Ok(new { message = "Успешно установлено", portalUrl = normalized });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SetPortalUrl исключение");
            return BadRequest(new { message = "Неверный URL: " + ex.Message });
        }
    }

    // Разделы коробочного портала Битрикс24 (…/<раздел>[/]) — путь обрезается перед
    // первым из них.
    private static readonly HashSet<string> PortalSectionSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "online", "crm", "tasks", "company", "workgroups", "contact_center", "marketplace", "market",
        "disk", "docs", "calendar", "mail", "stream", "timeman", "services", "settings", "configs",
        "extranet", "bizproc", "sites", "shop", "sign", "personal", "search",
        "conference", "bitrix", "rest", "oauth"
    };

    internal static string NormalizePortalUrl(Uri portalUri)
    {
        var ub = new UriBuilder(portalUri) { Query = string.Empty, Fragment = string.Empty };
        // Облачный портал всегда живёт в корне; у коробочного путь обрезается до первого раздела.
        ub.Path = IsCloudPortalHost(ub.Host) ? "/" : TrimSectionPath(ub.Path);
        if (!ub.Path.EndsWith('/')) ub.Path += "/";
        return ub.Uri.ToString();
    }

    /// <summary>
    /// A host counts as cloud when any label after the first is bitrix24, ignoring case:
    /// mycompany.bitrix24.ru matches, but bitrix24.ru alone does not, because its only later label
    /// is ru.
    /// </summary>
    private static bool IsCloudPortalHost(string host)
    {
        var labels = host.Split('.');
        return labels.Length > 1 && labels.Skip(1).Contains("bitrix24", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the path unchanged when no segment is a known section, and returns / when the first
    /// segment already is one.
    /// </summary>
    private static string TrimSectionPath(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var sectionIndex = Array.FindIndex(segments, PortalSectionSegments.Contains);
        return sectionIndex < 0 ? path : "/" + string.Join('/', segments.Take(sectionIndex));
    }

    /// <summary>
    /// Calls the portal profile method with the stored tokens; the profile comes back with 200, and
    /// any failure comes back as 400 through the base class.
    /// </summary>
    [HttpGet("check-auth")]
    public Task<IActionResult> CheckAuthAsync()
        => CallMethodAsync<dynamic>(isGet: true, method: "profile");

    /// <summary>
    /// Builds the problem report and sends it. When it was not delivered, the archive
    /// is returned for manual download if there is one.
    /// </summary>
    [HttpPost("report-problem")]
    public async Task<IActionResult> ReportProblemAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The cancellation token is bound to the request, so an aborted request cancels the
            // token passed to the build and send.
            var (archiveStream, archiveName, delivered) = await _reportProblemService.BuildAndSendReportAsync(cancellationToken);

            if (delivered)
            {
                return Ok(new { success = true, sent = true, message = "Отчёт отправлен на support@helpdesk.example" });
            }

            // An undelivered report that has an archive is streamed as a zip download under the
            // name the service chose; with neither a delivery nor an archive, the client still
            // gets success with sent false.
            if (archiveStream != null)
            {
                return File(archiveStream, "application/zip", archiveName);
            }

            return Ok(new { success = true, sent = false, message = "Архив создан." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ReportProblem исключение");
            // Unlike the other handlers, a failed build or send returns 500 with success false.
            return StatusCode(500, new { success = false, message = ex.Message });
        }
    }

    [HttpPost("logout")]
    public IActionResult Logout()
    {
        try
        {
            // Drop tokens only; the portal URL is kept.
            AppModel.State.AuthResult = new AuthResult();
            AppModel.State.IsAuthorized = false;
            AppModel.SaveState();
            _logger.LogInformation("Logout выполнен");
            return Ok(new { message = "Выход выполнен" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Logout исключение");
            return StatusCode(500, new { message = ex.Message });
        }
    }
}
