/*
 * Serves the portal integration's HTTP endpoints: a health ping, storing the portal address,
 * starting the OAuth authorization redirect, an auth check, building a problem report, and logout.
 * Shared state lives in AppModel.State, and each handler that changes it calls AppModel.SaveState
 * right after. SetPortalUrl has to run before Login, because Login answers 400 while PortalDomain
 * is empty and builds the authorize address from the stored PortalUrl. NormalizePortalUrl makes
 * sure the stored URL ends with a slash, so Login can append "oauth/authorize/" to it directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalsaDex.Models;
using ZalsaDex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Web;

namespace ZalsaDex.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class MainController : PortalBaseController
    {
        /// <summary>
        /// Builds the diagnostic archive and tries to send it; ReportProblemAsync only interprets
        /// its three-part result.
        /// </summary>
        private readonly ReportProblemService _reportProblemService;

        public MainController(PortalClient portalClient, ILogger<MainController> logger, ReportProblemService reportProblemService) : base(portalClient, logger)
        {
            _reportProblemService = reportProblemService;
        }

        [HttpGet("ping")]
        public IActionResult Ping()
        {
            return Ok(new { status = "OK", timestamp = DateTime.UtcNow });
        }
        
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

                // Each login makes a new 32-hex-digit state value ("N" format has no hyphens) and
                // saves it before the redirect is returned.
                AppModel.State.AuthState = Guid.NewGuid().ToString("N");
                AppModel.SaveState();

                var queryParams = new Dictionary<string, string>
                {
                    { "client_id", AppModel.AppIds.ClientId },
                    { "state", AppModel.State.AuthState },
                    { "scope", "crm,task,disk,user_brief" }
                };

                // Each key and value is URL-encoded and the pairs are joined with '&', so the
                // scope becomes "scope=crm%2ctask%2cdisk%2cuser_brief".
                var queryString = string.Join("&", queryParams.Select(kvp =>
                    $"{HttpUtility.UrlEncode(kvp.Key)}={HttpUtility.UrlEncode(kvp.Value)}"));

                var url = $"{AppModel.State.Urls.PortalUrl}oauth/authorize/?{queryString}";
                _logger.LogInformation("Login: редирект на авторизацию");
                
                return Redirect(url);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Login исключение");
                // Any failure, including a failed SaveState, is returned as 400 with the exception
                // message, not as 500.
                return BadRequest(new { message = ex.Message });
            }
        }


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

                portalUrl = portalUrl.Trim();

                // Only absolute http or https addresses with a host pass; a bare "example.com"
                // without a scheme fails TryCreate and gets the 400 answer.
                if (!Uri.TryCreate(portalUrl, UriKind.Absolute, out var uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
                    string.IsNullOrEmpty(uri.Host))
                {
                    _logger.LogWarning("SetPortalUrl: некорректный URL {Url}", portalUrl);
                    return BadRequest(new { message = "Неверный URL: укажите полный адрес портала, например https://mycompany.bitrix24.ru" });
                }

                var normalizedUrl = NormalizePortalUrl(uri);

                // Both values come from the same parsed Uri; PortalDomain holds only the host
                // name, without scheme, port or path.
                AppModel.State.Urls.PortalUrl = normalizedUrl;
                AppModel.State.Urls.PortalDomain = uri.Host;

                AppModel.SaveState();

                _logger.LogInformation("SetPortalUrl: установлен {Url}", normalizedUrl);

                return Ok(new { message = "Успешно установлено" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SetPortalUrl исключение");
                return BadRequest(new { message = "Неверный URL: " + ex.Message });
            }
        }
        
        internal static string NormalizePortalUrl(Uri portalUri)
        {
            var builder = new UriBuilder(portalUri)
            {
                Query    = string.Empty,
                Fragment = string.Empty
            };

            if (!builder.Path.EndsWith('/'))
                builder.Path += "/";

            return builder.Uri.ToString();
        }
        
        [HttpGet("check-auth")]
        public Task<IActionResult> CheckAuthAsync()
        {
            // Delegates to the base helper as a GET of "profile", so a failed or unauthorized call
            // comes back as 400 rather than as an exception.
            return CallMethodAsync<object>(true, "profile");
        }
        
        [HttpPost("report-problem")]
        public async Task<IActionResult> ReportProblemAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The outcome is checked in order: a sent report wins, then an archive is returned
                // as a download, and otherwise a plain success is returned.
                var (archiveStream, archiveName, reportSent) = await _reportProblemService.BuildAndSendReportAsync(cancellationToken);

                if (reportSent)
                {
                    return Ok(new { success = true, reportSent = true, message = "Отчёт отправлен на support@reports.example" });
                }

                if (archiveStream != null)
                {
                    // The file result takes ownership of the stream and writes it to the response
                    // as a zip download.
                    return File(archiveStream, "application/zip", archiveName);
                }

                return Ok(new { success = true, reportSent = false, message = "Архив создан." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReportProblem исключение");
                return StatusCode(500, new { success = false, error = ex.Message });
            }
        }

        [HttpPost("logout")]
        public IActionResult Logout()
        {
            try
            {
                // Logout only clears local state by replacing the auth result with an empty one;
                // nothing is sent to the portal.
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
}
