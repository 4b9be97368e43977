/*
 * Base for controllers that talk to the portal: it holds the shared PortalClient and logger, and
 * its CallMethodAsync turns one portal call into an HTTP result so derived actions need no error
 * handling of their own.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using ZalsaDex.Services;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace ZalsaDex.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public abstract class PortalBaseController : ControllerBase
    {
        protected readonly PortalClient _portalClient;
        protected readonly ILogger _logger;

        protected PortalBaseController(PortalClient portalClient, ILogger logger)
        {
            _portalClient = portalClient;
            _logger = logger;
        }

        /// <summary>
        /// A successful call returns 200 with the deserialized result. An InvalidOperationException
        /// returns 400 with its own message, and any other exception returns 400 with a prefixed
        /// message, so callers never receive 500 from this path.
        /// </summary>
        protected async Task<IActionResult> CallMethodAsync<T>(bool isGet, string method, Dictionary<string, object> queryParameters = null, object bodyParameter = null)
        {
            try
            {
                var result = await _portalClient.CallMethodAsync<T>(isGet, method, queryParameters, bodyParameter);
                return Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning(ex, "CallMethodAsync {Method}: InvalidOperation", method);
                return BadRequest(new { message = ex.Message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CallMethodAsync {Method}: необработанное исключение", method);
                return BadRequest(new { message = "Внутренняя ошибка сервера: " + ex.Message });
            }
        }
    }
}
