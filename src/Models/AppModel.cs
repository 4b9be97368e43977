using System.Text.Json;
using ZalsaDex.Models.Exporter;

namespace ZalsaDex.Models;

/// <summary>
/// Состояние приложения (портал, авторизация, выбор полей и файлов) и его настройки.
/// Состояние хранится JSON-файлом в папке данных и читается при запуске.
/// </summary>
public static class AppModel
{
    private static readonly object StateLock = new();
    private static readonly JsonSerializerOptions StateJsonOptions = new() { WriteIndented = true };
    private static string _oauthUrl = string.Empty;

    public static string AppVersion { get; } = typeof(AppModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public static AppState State { get; private set; } = new();

    public static class AppIds
    {
        /// <summary>client_id приложения на портале (настройка App:ClientId).</summary>
        public static string ClientId { get; internal set; } = string.Empty;
    }

    public static class Paths
    {
        /// <summary>Папка данных (настройка App:DataDir): состояние и логи.</summary>
        public static string DataDir { get; internal set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalsaDex");

        public static string LogsDir => Path.Combine(DataDir, "logs");

        public static string StateFile => Path.Combine(DataDir, "state.json");
    }

    /// <summary>Читает настройки App:ClientId, App:OAuthUrl, App:DataDir и загружает сохранённое состояние.</summary>
    public static void Configure(IConfiguration configuration)
    {
        AppIds.ClientId = configuration["App:ClientId"] ?? string.Empty;
        _oauthUrl = configuration["App:OAuthUrl"] ?? string.Empty;
        var dataDir = configuration["App:DataDir"];
        if (!string.IsNullOrWhiteSpace(dataDir))
            Paths.DataDir = Path.GetFullPath(dataDir);
        LoadState();
    }

    public static void LoadState()
    {
        lock (StateLock)
        {
            var loaded = File.Exists(Paths.StateFile)
                ? JsonSerializer.Deserialize<AppState>(File.ReadAllText(Paths.StateFile))
                : null;
            State = loaded ?? new AppState();
            State.Urls ??= new PortalUrls();
            State.AuthResult ??= new AuthResult();
            State.DealFields ??= new DealFieldStoreModel();
            // Адрес сервера токенов всегда берётся из настроек, а не из сохранённого файла.
            State.Urls.OAuthUrl = _oauthUrl;
        }
    }

    public static void SaveState()
    {
        lock (StateLock)
        {
            Directory.CreateDirectory(Paths.DataDir);
            var tempFile = Paths.StateFile + ".tmp";
            File.WriteAllText(tempFile, JsonSerializer.Serialize(State, StateJsonOptions));
            File.Move(tempFile, Paths.StateFile, overwrite: true);
        }
    }
}

public sealed class AppState
{
    public PortalUrls Urls { get; set; } = new();

    /// <summary>state последнего запроса авторизации.</summary>
    public string AuthState { get; set; } = string.Empty;

    public AuthResult AuthResult { get; set; } = new();

    public bool IsAuthorized { get; set; }

    public DealFieldStoreModel DealFields { get; set; } = new();

    /// <summary>Активный источник данных (deal, lead, contact, company, task, dynamic_N).</summary>
    public string? EntityType { get; set; }

    public FileSelectionModel? Files { get; set; }

    /// <summary>Версия, обновление до которой пользователь пропустил.</summary>
    public string? SkippedVersion { get; set; }
}

public sealed class PortalUrls
{
    public string PortalUrl { get; set; } = string.Empty;

    public string PortalDomain { get; set; } = string.Empty;

    /// <summary>Сервер токенов приложения (настройка App:OAuthUrl).</summary>
    public string OAuthUrl { get; set; } = string.Empty;
}
