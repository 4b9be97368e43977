/*
 * Serves the main page and finishes an OAuth authorization-code callback from the same GET
 * handler. When the query has both code and state, the callback path checks state against the
 * pending value in AppModel.State and exchanges the code through PortalClient. It then stores the
 * outcome in that shared state and persists it with AppModel.SaveState. Every callback path ends
 * in a redirect back here, and that plain GET reads the stored authorization flag.
 */
using ZalsaDex.Models;
using ZalsaDex.Services;

namespace ZalsaDex.Pages;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

/// <summary>
/// Главная страница: URL портала и OAuth-callback (GET с code в query).
/// </summary>
public class IndexModel : PageModel
{
    private readonly PortalClient _portalClient;
    private readonly ILogger<IndexModel> _logger;

    public IndexModel(PortalClient portalClient, ILogger<IndexModel> logger)
    {
        _portalClient = portalClient;
        _logger = logger;
    }

    /// <summary>Флаг: пользователь авторизован.</summary>
    public bool IsAuthorized { get; set; }

    /// <summary>Обработчик GET: если в query есть code и state — завершаем OAuth; иначе показываем страницу.</summary>
    public async Task<IActionResult> OnGetAsync([FromQuery] string? code = null, [FromQuery] string? state = null, [FromQuery] string? error = null)
    {
        try
        {
            // Both values are required. A query with only error, or with code but no state, skips
            // the exchange and just renders the page, so that error is never stored.
            if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(state))
            {
                return await HandleAuthCallback(code, state, error);
            }
            IsAuthorized = AppModel.State.IsAuthorized;
            return Page();
        }
        catch (Exception ex)
        {
            // If reading the shared state throws, the page still renders and IsAuthorized keeps
            // its default of false.
            _logger.LogError(ex, "OnGetAsync исключение");
            return Page();
        }
    }

    private async Task<IActionResult> HandleAuthCallback(string code, string state, string? error)
    {
        try
        {
            if (state != AppModel.State.AuthState)
            {
                // Повторный заход по callback после успешной авторизации (например, обновили URL) — просто на главную, без ошибки.
                if (!string.IsNullOrEmpty(AppModel.State.AuthResult.AccessToken))
                {
                    _logger.LogInformation("HandleAuthCallback: повторный переход по callback-адресу при действующей авторизации — игнорируется");
                    return RedirectToPage();
                }
                _logger.LogWarning("HandleAuthCallback: не совпадает state");
                AppModel.State.AuthResult.Error = "Сессия авторизации устарела. Нажмите «Авторизоваться» ещё раз.";
                AppModel.SaveState();
                return RedirectToPage();
            }

            // The pending state is cleared first, so it works only once: a second callback with
            // the same state takes the mismatch branch. The next SaveState call on any path
            // persists the cleared value.
            AppModel.State.AuthState = string.Empty;
            if (!string.IsNullOrEmpty(error))
            {
                _logger.LogWarning("HandleAuthCallback: ошибка от провайдера {Error}", error);
                AppModel.State.AuthResult.Error = error;
                AppModel.SaveState();
                return RedirectToPage();
            }

            var result = await _portalClient.HandleCallbackAsync(code, state, error);
            // On failure only Error and ErrorDescription are overwritten, so other AuthResult
            // fields from earlier, including a previous token, stay in place.
            if (!result.Success)
            {
                _logger.LogWarning("HandleAuthCallback: неуспешный результат. {Desc}", result.ErrorDescription);
                AppModel.State.AuthResult.Error = result.Error;
                AppModel.State.AuthResult.ErrorDescription = result.ErrorDescription;
                AppModel.SaveState();
                return RedirectToPage();
            }
            // On success the whole AuthResult object is replaced, so no field of an earlier
            // attempt carries over.
            AppModel.State.AuthResult = result;
            AppModel.State.IsAuthorized = true;
            AppModel.SaveState();
            _logger.LogInformation("HandleAuthCallback: авторизация завершена успешно");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HandleAuthCallback исключение");
            // Saving is wrapped on its own, so a failure to persist the error is only logged and
            // the handler still redirects.
            try
            {
                AppModel.State.AuthResult.Error = "Не удалось завершить авторизацию. Попробуйте ещё раз.";
                AppModel.State.AuthResult.ErrorDescription = ex.Message;
                AppModel.SaveState();
            }
            catch (Exception saveEx)
            {
                _logger.LogError(saveEx, "HandleAuthCallback: не удалось сохранить состояние после ошибки");
            }
        }
        // A redirect with no route values returns to this page without the callback query.
        return RedirectToPage();
    }
}
