using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZalsaDex.Controllers;
using ZalsaDex.Services;

namespace ZalsaDex.Tests;

public class ExportTests : PortalSession
{
    /// <summary>
    /// Every Selection saves here, and Saved reads relative paths from here, so the file paths in
    /// the assertions are relative to this folder.
    /// </summary>
    private string Folder => Path.Combine(App.DataDir, "export");

    /// <summary>
    /// Posts the source, the comma-separated record ids and the comma-separated field names, and
    /// returns the files array of the answer; the ids go under dealIds even for tasks and smart
    /// processes.
    /// </summary>
    private async Task<JsonElement[]> GetFilesAsync(string source, string ids, string fields) =>
        (await PostAsync("api/exporter/get-files", new { entityType = source, dealIds = ids, fields })).GetProperty("files").EnumerateArray().ToArray();

    /// <summary>
    /// JsonElement.ToString gives the raw text of numbers and the value of strings, so a fileId of
    /// 10 becomes "10".
    /// </summary>
    private static string[] Column(IEnumerable<JsonElement> files, string property) => files.Select(f => f.GetProperty(property).ToString()).ToArray();

    /// <summary>The selection the page fills from get-files' result.</summary>
    private object Selection(JsonElement[] files, string source, Dictionary<string, string> titles, bool groupByRecord = false,
        Func<JsonElement, string>? urlOf = null) => new
    {
        fileIds = Column(files, "fileId"),
        urls = files.Select(urlOf ?? (f => f.GetProperty("downloadUrl").GetString()!)).ToArray(),
        diskFileIds = files.Select(f => f.GetProperty("diskFileId").GetInt32()).ToArray(),
        fileNames = Column(files, "fileName"),
        documentIds = Column(files, "documentId"),
        documentTitles = files.Select(f => titles.GetValueOrDefault(f.GetProperty("documentId").GetString()!, "")).ToArray(),
        fieldLabels = Column(files, "fieldId"),
        sourceLabels = files.Select(_ => source).ToArray(),
        savePath = Folder,
        groupByRecord
    };

    /// <summary>
    /// Starts the export and expects 200, then polls get-save-status every 100 ms up to 300 times,
    /// about 30 seconds, and returns the first status whose finished is true; if none is, a
    /// TimeoutException fails the test.
    /// </summary>
    private async Task<JsonElement> SaveAsync(object selection)
    {
        Assert.Equal(HttpStatusCode.OK, (await Client.PostAsJsonAsync("api/exporter/save-files", selection)).StatusCode);
        for (var i = 0; i < 300; i++)
        {
            var status = await Client.GetFromJsonAsync<JsonElement>("api/exporter/get-save-status");
            if (status.GetProperty("finished").GetBoolean())
                return status;
            await Task.Delay(100);
        }
        throw new TimeoutException("export did not finish");
    }

    /// <summary>
    /// Reads as UTF-8 so that the Cyrillic contents compare as they are written in the assertions.
    /// </summary>
    private string Saved(string relativePath) => File.ReadAllText(Path.Combine(Folder, relativePath), Encoding.UTF8);

    [Fact]
    public async Task Fields_OfEachKindOfSourceComeWithItsPseudoFields()
    {
        await SignInAsync();
        async Task<string[]> Names(string source) => Strings((await Client.GetFromJsonAsync<JsonElement>("api/exporter/get-fields?entityType=" + source)).GetProperty("fields"), "name");

        // Order matters: the record's own file fields come first, then the pseudo fields beginning
        // with __. A deal gets timeline, activity, documents and both text kinds, a task gets
        // comments and comment texts, and a smart process (dynamic_128) gets only activity and
        // documents.
        Assert.Equal(["UF_CRM_CONTRACT", "UF_CRM_SCANS", "__timeline", "__activity", "__documents", "__timeline_text", "__activity_text"], await Names("deal"));
        Assert.Equal(["UF_TASK_WEBDAV_FILES", "__comments", "__comments_text"], await Names("task"));
        Assert.Equal(["ufCrm5Files", "__activity", "__documents"], await Names("dynamic_128"));
    }

    [Fact]
    public async Task Files_OfDealFieldsTimelineActivitiesAndDocumentsAreListed()
    {
        await SignInAsync();

        var files = await GetFilesAsync("deal", "1,2", "UF_CRM_CONTRACT,UF_CRM_SCANS,__timeline,__activity,__documents");

        // Entries from the record's file fields come first for every record, then timeline,
        // activity and document files, so a change in how get-files orders entries breaks this. A
        // field holding several files, such as UF_CRM_SCANS, gives one entry per file.
        Assert.Equal(["1:UF_CRM_CONTRACT:10", "1:UF_CRM_SCANS:11", "1:UF_CRM_SCANS:99", "2:UF_CRM_CONTRACT:12",
            "1:Таймлайн (комментарий):13", "1:Таймлайн (комментарий):502", "1:Дело (активность):15", "1:Дело (активность):16",
            "1:Дело (активность):17", "1:Документ (генератор):1"],
            files.Select(f => $"{f.GetProperty("documentId")}:{f.GetProperty("fieldId")}:{f.GetProperty("fileId")}"));
        Assert.All(files, f => Assert.StartsWith(PortalUrl + "download/", f.GetProperty("downloadUrl").GetString()));
        // files[^3..] is the last three entries: the two later activity files and the generated
        // document.
        Assert.Equal(["Предложение.xlsx", "Счёт.pdf", "Счёт №1.pdf"], Column(files[^3..], "fileName"));
        // get-files also leaves the chosen source in the static AppModel.State.
        Assert.Equal("deal", ZalsaDex.Models.AppModel.State.EntityType);
    }

    [Fact]
    public async Task Files_OfTaskFieldsCommentsAndChatsAreListed()
    {
        await SignInAsync();

        var files = await GetFilesAsync("task", "1,2,3", "UF_TASK_WEBDAV_FILES,__comments");

        // Three task ids are asked for, but only tasks 1 and 2 give files.
        Assert.Equal(["1:ТЗ.docx", "1:Схема.pdf", "1:Фото объекта.jpg", "2:Смета.xlsx"],
            files.Select(f => $"{f.GetProperty("documentId")}:{f.GetProperty("fileName")}"));
    }

    [Fact]
    public async Task Files_OfSmartProcessFieldsAreListed()
    {
        await SignInAsync();

        var files = await GetFilesAsync("dynamic_128", "1,2", "ufCrm5Files");
        var unknown = await Client.PostAsJsonAsync("api/exporter/get-files", new { entityType = "dynamic_", dealIds = "1", fields = "x" });

        var file = Assert.Single(files);
        Assert.Equal("Макет.png", file.GetProperty("fileName").GetString());
        // dynamic_ with no number is not a known source and is refused with 400 instead of being
        // listed.
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    [Fact]
    public async Task Progress_IsReportedWhileFilesAreListed()
    {
        // A separate app started with the --RateLimit 1 argument pair; it is disposed in finally
        // because it is not the shared session.
        var session = new PortalSession("--RateLimit", "1");
        await session.InitializeAsync();
        try
        {
            await session.SignInAsync();
            var progress = session.App.Services.GetRequiredService<FileListProgress>();
            var seen = new List<FileListProgressSnapshot>();
            // Replacing PortalClient.DelayAsync lets the test take a progress snapshot at every
            // pause while still waiting the time asked for; at least one snapshot must show a
            // running job with a named stage.
            session.App.Services.GetRequiredService<PortalClient>().DelayAsync = pause => { seen.Add(progress.Snapshot()); return Task.Delay(pause); };

            await session.PostAsync("api/exporter/get-files", new { entityType = "deal", dealIds = "1", fields = "__activity" });

            Assert.Contains(seen, s => s.Running && s.Stage.Length > 0);
            var after = await session.Client.GetFromJsonAsync<JsonElement>("api/exporter/get-files-progress");
            // Once get-files has returned, the progress endpoint must no longer report running.
            Assert.False(after.GetProperty("running").GetBoolean());
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    [Fact]
    public async Task SaveFiles_WritesFilesTextsAndTheFileListIntoTheFolder()
    {
        await SignInAsync();
        var files = await GetFilesAsync("deal", "1,2", "UF_CRM_CONTRACT,UF_CRM_SCANS,__timeline,__activity,__documents,__timeline_text,__activity_text");

        // The photo's link was saved earlier and no longer works: the portal answers with its HTML page.
        var status = await SaveAsync(Selection(files, "Сделки", new() { ["1"] = "Поставка оборудования", ["2"] = "Монтаж" },
            urlOf: f => f.GetProperty("fileId").GetInt32() == 13 ? PortalUrl + "download/1300" : f.GetProperty("downloadUrl").GetString()!));

        Assert.Equal(["99"], status.GetProperty("failedFileIds").EnumerateArray().Select(e => e.GetString()));
        // Only file 99 may fail, even though the link of file 13 was swapped for one that answers
        // with an HTML page.
        Assert.Equal(10, status.GetProperty("saved").GetInt32());
        Assert.Equal("%PDF договор поставки", Saved("Договор.pdf"));
        // Both deals have a contract named Договор.pdf; the second is saved as Договор (1).pdf
        // instead of overwriting the first.
        Assert.Equal("%PDF договор монтажа", Saved("Договор (1).pdf"));
        Assert.Equal("%PDF акт", Saved("Акт.pdf"));
        Assert.Equal("фото склада", Saved("Фото склада.png"));
        Assert.Equal("%PDF счёт 1", Saved("Счёт №1.pdf"));
        // No temporary .part file may be left once the job reports finished, and no saved file may
        // hold the HTML page.
        Assert.Empty(Directory.GetFiles(Folder, "*.part"));
        Assert.DoesNotContain(Directory.GetFiles(Folder), f => File.ReadAllText(f).Contains("<html>"));
        var list = Saved("Список файлов.csv");
        // The row for the failed file 99 has an empty file name and the state "не загружен".
        Assert.Contains("\"Сделки\";\"1\";\"Поставка оборудования\";\"UF_CRM_SCANS\";\"\";\"не загружен\"", list);
        Assert.Contains("\"Таймлайн (комментарий)\";\"Акт.pdf\";\"сохранён\"", list);
        // The name of the texts file has a varying part after the source name, so it is found with
        // a wildcard and must be the only match.
        var texts = Saved(Path.GetFileName(Directory.GetFiles(Folder, "Тексты - Сделки - *.csv").Single()));
        Assert.Contains("\"Сделки\";\"1\";\"Поставка оборудования\";\"Комментарий\";\"06.03.2024 12:00\";\"Анна Смирнова\";\"Клиент подтвердил заказ\"", texts);
        // Line ends are turned into \n first, so the multi-line activity text matches whether it
        // was written with CRLF or LF.
        Assert.Contains("\"Звонок (входящий)\";\"06.03.2024 09:00\";\"Анна Смирнова\";\"Звонок клиента\nОбсудили сроки\"", texts.Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task SaveFiles_GroupsFilesByRecordAndCollectsTaskTexts()
    {
        await SignInAsync();
        var files = await GetFilesAsync("task", "1,2,3", "UF_TASK_WEBDAV_FILES,__comments,__comments_text");

        // With groupByRecord, each record's files go under <source>/<id> - <title>/, with the
        // title taken from the map passed to Selection.
        var status = await SaveAsync(Selection(files, "Задачи", new() { ["1"] = "Подготовить ТЗ", ["2"] = "Согласовать смету" }, groupByRecord: true));

        Assert.Equal(0, status.GetProperty("failed").GetInt32());
        Assert.Equal("техническое задание", Saved("Задачи/1 - Подготовить ТЗ/ТЗ.docx"));
        Assert.Equal("фото объекта", Saved("Задачи/1 - Подготовить ТЗ/Фото объекта.jpg"));
        Assert.Equal("смета", Saved("Задачи/2 - Согласовать смету/Смета.xlsx"));
        var texts = Saved(Path.GetFileName(Directory.GetFiles(Folder, "Тексты - Задачи - *.csv").Single()));
        Assert.Contains("\"Задачи\";\"1\";\"Подготовить ТЗ\";\"Комментарий\";\"10.03.2024 10:00\";\"Анна Смирнова\";\"Черновик ТЗ готов\"", texts);
        Assert.Contains("\"Задачи\";\"2\";\"Согласовать смету\";\"Комментарий\";\"02.04.2024 10:00\";\"Анна Смирнова\";\"Смета во вложении\"", texts);
        // The text "Задача создана" must not appear in the texts file.
        Assert.DoesNotContain("Задача создана", texts);
    }

    [Fact]
    public async Task SaveFiles_AndInstall_AreRefusedWhileAnExportRuns()
    {
        await SignInAsync();
        var files = await GetFilesAsync("deal", "1,2", "UF_CRM_CONTRACT,UF_CRM_SCANS,__activity");
        // save-files answers before the export is done, so the job is still running when the
        // second save and the install request arrive.
        await Client.PostAsJsonAsync("api/exporter/save-files", Selection(files, "Сделки", []));

        var again = await Client.PostAsJsonAsync("api/exporter/save-files", Selection(files, "Сделки", []));
        var install = await Client.PostAsync("api/update/install", null);

        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Contains("Экспорт уже выполняется", await again.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Conflict, install.StatusCode);
        // Waits for the running job so that it finishes before the test ends.
        await App.Services.GetRequiredService<FileExportService>().CurrentJob!;
    }

    [Fact]
    public async Task Downloads_RefusedWith429AreRetried()
    {
        var session = new PortalSession("--RateLimit", "1");
        await session.InitializeAsync();
        try
        {
            var export = session.App.Services.GetRequiredService<FileExportService>();
            var pauses = new List<TimeSpan>();
            // Records every pause the export asks for, while still waiting it out.
            export.DelayAsync = pause => { pauses.Add(pause); return Task.Delay(pause); };
            var folder = Path.Combine(session.App.DataDir, "out");

            // Only ids, links and a folder are sent; the file list still has to appear in the
            // folder next to the two files.
            await session.Client.PostAsJsonAsync("api/exporter/save-files", new
            {
                fileIds = new[] { "13", "14" },
                urls = new[] { session.PortalUrl + "download/13", session.PortalUrl + "download/14" },
                savePath = folder
            });
            // CurrentJob is awaited directly instead of polling the status endpoint.
            await export.CurrentJob!;

            Assert.Equal(["Акт.pdf", "Список файлов.csv", "Фото склада.png"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
            // A pause of exactly one second must have been asked for during the downloads.
            Assert.Contains(TimeSpan.FromSeconds(1), pauses);
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    [Fact]
    public void FileElements_AreReadFromIdsLinksAndObjects()
    {
        JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

        // A bare number is an id with an empty link, and a string is a link with id 0. An object
        // gives the id from ID, the link from urlDownload and the name from name. An object with
        // neither an id nor a link is rejected, and so is the number 0.
        Assert.True(ExporterController.TryParseFileElement(Json("15"), out var id, out var url, out _));
        Assert.Equal((15, ""), (id, url));
        Assert.True(ExporterController.TryParseFileElement(Json("\"/disk/file.pdf\""), out id, out url, out _));
        Assert.Equal((0, "/disk/file.pdf"), (id, url));
        Assert.True(ExporterController.TryParseFileElement(Json("{\"ID\":\"7\",\"urlDownload\":\"u\",\"name\":\"a.pdf\"}"), out id, out url, out var name));
        Assert.Equal((7, "u", "a.pdf"), (id, url, name));
        Assert.False(ExporterController.TryParseFileElement(Json("{\"size\":5}"), out _, out _, out _));
        Assert.False(ExporterController.TryParseFileElement(Json("0"), out _, out _, out _));
    }

    [Fact]
    public void FileNames_AreMadeSafeAndUnique()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "a.pdf"), "");
        File.WriteAllText(Path.Combine(folder, "a (1).pdf"), "");

        // Spaces and dots are trimmed at both ends, and :, / and the angle brackets each become an
        // underscore, so " Счёт: 1/2 <x>.pdf. " becomes "Счёт_ 1_2 _x_.pdf"; ".." becomes empty.
        Assert.Equal("Счёт_ 1_2 _x_.pdf", ExporterController.SanitizeFileName(" Счёт: 1/2 <x>.pdf. "));
        Assert.Equal("", ExporterController.SanitizeFileName(".."));
        // a.pdf and a (1).pdf already exist, so the next free name is a (2).pdf; b.pdf is free and
        // comes back unchanged.
        Assert.Equal(Path.Combine(folder, "a (2).pdf"), ExporterController.GetUniqueFilePath(Path.Combine(folder, "a.pdf")));
        Assert.Equal(Path.Combine(folder, "b.pdf"), ExporterController.GetUniqueFilePath(Path.Combine(folder, "b.pdf")));
    }
}
