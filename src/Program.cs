using System.Text.Encodings.Web;
using System.Text.Unicode;
using Microsoft.Extensions.WebEncoders;
using Serilog;
using Serilog.Events;
using ZalsaDex.Models;
using ZalsaDex.Services;

var builder = WebApplication.CreateBuilder(args);

// Настройки App:* задают client_id, сервер токенов и папку данных; состояние читается отсюда же.
AppModel.Configure(builder.Configuration);

// Логи: консоль и ежедневные файлы *.txt в папке логов (их упаковывает отчёт о проблеме).
builder.Host.UseSerilog((_, logger) => logger
    .MinimumLevel.Information()
    .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(AppModel.Paths.LogsDir, "log-.txt"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14));

builder.Services.AddControllers();
builder.Services.AddRazorPages();
// Русский текст страницы выводится как есть, без HTML-сущностей.
builder.Services.Configure<WebEncoderOptions>(options => options.TextEncoderSettings = new TextEncoderSettings(UnicodeRanges.All));
builder.Services.AddSingleton<PortalClient>();
builder.Services.AddSingleton<FileListProgress>();
builder.Services.AddSingleton<FileExportService>();
builder.Services.AddSingleton<ReportProblemService>();
builder.Services.AddSingleton<UpdateService>();

var app = builder.Build();
app.MapControllers();
app.MapRazorPages();
app.Run();

public partial class Program;
