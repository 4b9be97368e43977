/*
 * Gives portal-facing controllers one way to call a PortalClient method and turn the outcome into
 * an HTTP result: the method's result becomes 200, and any exception becomes 400 after it is
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalsaDex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace ZalsaDex.Controllers;

/// <summary>
/// Базовый контроллер: вызывает метод портала через PortalClient и возвращает
/// ошибки ответом 400.
/// </summary>
[ApiController]
[Route("api/[controller]")]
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
    /// An InvalidOperationException is logged as a warning and its message is returned as it is.
    /// Any other exception is logged as an error and its message gets an internal-error prefix, but
    /// the status is still 400 rather than 500.
    /// </summary>
    protected async Task<IActionResult> CallMethodAsync<T>(bool isGet, string method,
        Dictionary<string, object>? queryParameters = null, object? bodyParameter = null)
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
