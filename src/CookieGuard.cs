/*
 * Watches one folder for new or renamed .exe files, uploads each to the VirusTotal v3 API, and
 * ends any running process started from that file when an engine verdict contains a listed
 * keyword. Main attaches the watcher events to OnCreated, which passes the path to ScanFile.
 * ScanFile waits until the file is released, posts it, waits, reads the analysis, and on a match
 * calls KillByFilePath. Settings come from environment variables that the static fields read once.
 * The sleeps and HTTP calls in ScanFile block the thread that raised the event.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using RestSharp;
using Newtonsoft.Json.Linq;

class CookieGuard
{
    /// <summary>
    /// The key is read once at type initialization and is sent as the x-apikey header on both the
    /// upload and the report request.
    /// </summary>
    private static readonly string apiKey = Environment.GetEnvironmentVariable("VIRUSTOTAL_API_KEY") ?? "APIKEY";
    /// <summary>
    /// Base URL with no trailing slash, because ScanFile appends /files and /analyses/{id} to it.
    /// </summary>
    private static readonly string apiUrl = Environment.GetEnvironmentVariable("VIRUSTOTAL_API_URL") ?? "https://www.virustotal.com/api/v3";

    /// <summary>
    /// Entries are matched as substrings of each engine's lowercased verdict, in array order, so
    /// the first entry found is the one reported. For example, "Trojan.GenericKD.123" lowercases to
    /// "trojan.generickd.123", and "trojan.generic" is reported for it because that entry comes
    /// before "trojan.generickd".
    /// </summary>
    private static readonly string[] DangerousKeywords = new string[]
        {
    // Основные стиллеры
        "redline", "trojan.redline", "w64.redline", "tr.redline", "stealer.redline", 
        "redlinestealer", "redline-infostealer", "trojan:win32/wacatac.b!ml", 

        // Generic-вирусы (часто используются в стиллерах)
        "trojan.generic", "trojan.generickd", "trojan.generickdz", 
        "trojan.psw.agent", "trojan.psw.win32.stealer.gen", 

        // Стиллер Meta
        "meta", "meta stealer", "infostealer.meta", "trojan.meta", "stealer.meta", 

        // Стиллер Blank
        "blank", "blankgrabber", "grabber.blank", "blank stealer", 
        "W64/PyInstaller.L!tr", "W64/PyInstaller.L!",

        // Стиллер Phoenix
        "phoenix", "phoenixstealer", "stealer.phoenix", 
        "trojan:script/phonzy.a!ml", "trojan.psw.win32.stealer.gen", 
        "win32:malwarex-gen", "trojan.generickdz",

        // Стиллер Lumma
        "lumma", "lummagrabber", "grabber.lumma", "lumma stealer", "stealer.lumma", 
        "win.lumma", "lummac",

        // Панель управления
        "empirian", "novasentiel", "empire",

        // Стиллер Trap
        "trap", "trapstealer", "stealer.trap", "trapgrabber",

        // Стиллер Psylon
        "psylon",

        // Стиллер Thunder Kitty
        "thunderkitty", "thunder.stealer", "kittystealer",

        // Стиллер Exela
        "exela", "exela stealer", "stealer.exela", 
        "trojan.generickd.69347606", "trojan.msil.tasker.gen",

        "win.lumma", "trojan:win32/wacatac.b!ml",

        // Стиллер Ghost
        "ghost", "ghoststealer",
        
        // Стиллер Muck
        "muck", "muckstealer",

        // Стиллер Vare
        "vare", "varestealer",

        // Стиллер Pryn
        "pryn", "prynstealer",

        // Стиллер 44Caliber (44Cal)
        "44caliber", "44cal", "44 caliber", "caliber44", "caliber44stealer", "44stealer", "44 steal",

        // Стиллер Tesla (Agent Tesla)
        "tesla", "agenttesla", "agent.tesla", "agent_tesla", "agent-tesla",
        "teslac", "teslastealer", "teslagrabber", "teslarecord",

        // Стиллер Hazard
        "hazard", "hazardgrabber", "hazard grabber", "hazardtoken", 
        "hazard.token", "hazard_token", "hazard-token", "tokenhazard",

        // Drainer
        "zerotrace", "sryxen",

        // Phemedrone
        "phemedrone", "phemdrone", "medrone"

    };

    static void Main()
    {
        // Only this one folder is watched. A path that does not exist makes the Path assignment
        // below throw before watching starts.
        string downloadsFolder = Environment.GetEnvironmentVariable("COOKIEGUARD_FOLDER") ?? @"C:\Users\ExampleUser\Downloads";

        FileSystemWatcher watcher = new FileSystemWatcher();
        watcher.Path = downloadsFolder;
        // Only .exe files in the top folder are seen. A download renamed to .exe on completion
        // raises Renamed, not Created, so a rename to an .exe name is scanned as well.
        watcher.Filter = "*.exe";
        watcher.IncludeSubdirectories = false;
        watcher.Created += OnCreated;
        // RenamedEventArgs derives from FileSystemEventArgs, so the same handler accepts it.
        // FullPath is then the new name.
        watcher.Renamed += (sender, e) => { if (e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) OnCreated(sender, e); };
        // Events start only here, after both handlers are attached.
        watcher.EnableRaisingEvents = true;

        Console.WriteLine("🛡 CookieGuard активен. Ожидание новых файлов...");
        // Blocking on console input keeps the process, and with it the watcher, alive. Pressing
        // Enter ends monitoring.
        Console.ReadLine();
    }

    private static void OnCreated(object sender, FileSystemEventArgs e)
    {
        Console.WriteLine($"📦 Найден файл: {e.FullPath}");
        // Scanning runs inline, so this handler returns only after the upload, the wait and the
        // report check are done.
        ScanFile(e.FullPath);
    }

    private static void ScanFile(string filePath)
    {
        // A Created event can come while the writer is still copying the file. Such a file cannot
        // be opened exclusively, so the upload waits until the writer has closed it.
        while (File.Exists(filePath))
        {
            try
            {
                // Opening with FileShare.None succeeds only when no other handle is open. The
                // handle is released at once and the loop exits. If the file is deleted meanwhile,
                // the loop ends on File.Exists instead.
                using (File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None)) break;
            }
            catch (IOException)
            {
                Thread.Sleep(500);
            }
        }

        // Stops here when the file vanished during the wait, so nothing is uploaded.
        if (!File.Exists(filePath)) return;

        Console.WriteLine($"🚨 Отправка файла на VirusTotal: {filePath}");

        var client = new RestClient($"{apiUrl}/files");
        var request = new RestRequest();
        request.AddHeader("x-apikey", apiKey);
        // The file is sent as multipart form data in the field named file.
        request.AddFile("file", filePath);
        request.Method = Method.Post;

        var response = client.Execute(request);
        if (!response.IsSuccessful)
        {
            Console.WriteLine($"⚠️ Ошибка отправки файла на VirusTotal.");
            return;
        }

        var json = JObject.Parse(response.Content);
        // The id returned by the upload names the analysis, and it is placed in the analyses path
        // below.
        string analysisId = json["data"]?["id"]?.ToString();

        if (string.IsNullOrEmpty(analysisId))
        {
            Console.WriteLine($"⚠️ Не удалось получить ID файла.");
            return;
        }

        Console.WriteLine($"✅ Файл отправлен на VirusTotal. ID: {analysisId}");

        // The analysis is read once after 10 s. An analysis that is not completed by then is
        // reported as not found, not as free of threats.
        Thread.Sleep(10000); // Ждём завершения анализа

        var reportRequest = new RestRequest($"{apiUrl}/analyses/{analysisId}", Method.Get);
        reportRequest.AddHeader("x-apikey", apiKey);
        reportRequest.Method = Method.Get;

        var reportResponse = client.Execute(reportRequest);
        if (!reportResponse.IsSuccessful)
        {
            Console.WriteLine($"⚠️ Ошибка получения отчета.");
            return;
        }

        var reportJson = JObject.Parse(reportResponse.Content);
        var results = reportJson["data"]?["attributes"]?["results"];

        // A missing results object and any status other than completed both end the scan without a
        // verdict.
        if (results == null || reportJson["data"]?["attributes"]?["status"]?.ToString() != "completed")
        {
            Console.WriteLine("⚠️ Отчет о файле не найден.");
            return;
        }

        // results is an object keyed by engine name. Each child is a property, and First() yields
        // its value object, whose result field may be null or empty and is then skipped.
        foreach (var result in results.Children())
        {
            string verdict = result.First()["result"]?.ToString()?.ToLower();

            if (string.IsNullOrEmpty(verdict)) continue;

            foreach (var keyword in DangerousKeywords)
            {
                if (verdict.Contains(keyword.ToLower()))
                {
                    Console.WriteLine($"⚠️ Детектирован стиллер: {keyword} в файле {filePath}");
                    KillByFilePath(filePath);
                    // One match is enough. The first hit ends the scan, and later engines are not
                    // checked.
                    return;
                }
            }
        }

        // Reached only when no engine verdict contained any keyword.
        Console.WriteLine($"✅ Файл не содержит известных угроз.");
    }
    private static void KillByFilePath(string path)
    {
        // fileName is used only in the log lines.
        string fileName = Path.GetFileName(path).ToLower();
        string fullPath = Path.GetFullPath(path).ToLower();

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Processes are matched by exact full path, compared in lowercase, so a copy of
                // the file run from another folder is not matched. MainModule throws for processes
                // this one cannot inspect, and the outer catch skips those processes.
                if (!string.IsNullOrEmpty(process.MainModule?.FileName) &&
                    process.MainModule.FileName.ToLower() == fullPath)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                        Console.WriteLine($"⚠️ Не удалось заблокировать: {process.ProcessName} ({fileName})");
                        // continue skips the success message, and the finally still disposes the
                        // process.
                        continue;
                    }
                    Console.WriteLine($"❌ ЗАБЛОКИРОВАНО: {process.ProcessName} ({fileName})");
                }
            }
            catch { }
            finally { process.Dispose(); }
        }
    }
}
