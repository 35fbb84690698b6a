using System.Diagnostics;
using Xunit;

public class JobTests
{
    private const string RedLineMarker = "REDLINE-STEALER-SAMPLE";
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    /// <summary>
    /// The GUID in the name makes each call return a new, empty directory under the temp path.
    /// </summary>
    private static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cookieguard-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Writes the file outside the folder and moves it in whole.</summary>
    private static void Arrive(string folder, string name, string content)
    {
        var staged = Path.Combine(NewFolder(), name);
        File.WriteAllText(staged, content);
        File.Move(staged, Path.Combine(folder, name));
    }

    [Fact]
    public void Block_kills_the_running_process_of_a_file_with_a_stealer_verdict()
    {
        int port = Run.FreePort();
        using var standIn = Run.StandIn(port);
        var folder = NewFolder();
        using var guard = Run.Program(folder, port);

        var sample = Path.Combine(NewFolder(), $"sample-{Guid.NewGuid():N}.exe");
        File.Copy("/bin/sleep", sample);
        File.AppendAllText(sample, RedLineMarker);
        // This is a byte-identical copy with the same file name in another folder, and the test
        // expects it to survive, so the kill must target the moved file and not every process with
        // that name or content.
        var sameName = Path.Combine(NewFolder(), Path.GetFileName(sample));
        File.Copy(sample, sameName);
        // Both processes start before the move, so the program has to find a process that is
        // already running from the file it sees arrive.
        using var running = Process.Start(sample, "120");
        using var elsewhere = Process.Start(sameName, "120");
        File.Move(sample, Path.Combine(folder, Path.GetFileName(sample)));

        guard.WaitFor("ЗАБЛОКИРОВАНО");
        Assert.Contains("Детектирован стиллер", guard.Output);
        Assert.True(running.WaitForExit(5000));
        // This one-second wait is expected to time out, and the manual kill keeps the 120-second
        // sleep from outliving the test.
        Assert.False(elsewhere.WaitForExit(1000));
        elsewhere.Kill();

        // Written under an exclusive lock, with the marker only in its second half.
        using (var writer = new FileStream(Path.Combine(folder, "slow.exe"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            writer.Write("MZ first half "u8);
            writer.Flush();
            // The pause keeps the file open and half written, and the marker only lands
            // afterwards, so a redline report shows the program read the file after the writer
            // closed it.
            Thread.Sleep(3000);
            writer.Write(System.Text.Encoding.ASCII.GetBytes(RedLineMarker));
        }
        guard.WaitFor($"redline в файле {Path.Combine(folder, "slow.exe")}");
    }

    [Fact]
    public void Scan_reports_files_without_stealer_verdicts_as_clean_and_ignores_other_files()
    {
        int port = Run.FreePort();
        using var standIn = Run.StandIn(port);
        var folder = NewFolder();
        using var guard = Run.Program(folder, port);

        Arrive(folder, "notes.txt", "plain text");
        Arrive(folder, "clean.exe", "MZ clean program");
        Arrive(folder, "eicar.exe", Eicar);
        // This file is created inside the folder and then renamed to .exe, so renames must be
        // picked up as well.
        File.WriteAllText(Path.Combine(folder, "download.tmp"), "MZ downloaded");
        File.Move(Path.Combine(folder, "download.tmp"), Path.Combine(folder, "renamed.exe"));

        // clean.exe, eicar.exe and renamed.exe must all be reported clean, because the EICAR
        // verdict is not treated as a stealer.
        guard.WaitFor("Файл не содержит известных угроз.", 3);
        Assert.Contains($"Найден файл: {Path.Combine(folder, "renamed.exe")}", guard.Output);
        Assert.DoesNotContain("notes.txt", guard.Output);
        Assert.True(guard.EndsOnEnter());
    }

    [Fact]
    public void Upload_error_and_unfinished_analysis_are_reported_and_watching_goes_on()
    {
        var folder = NewFolder();
        // Nothing listens on this fresh port, so the upload fails.
        using var guard = Run.Program(folder, Run.FreePort());
        int port = Run.FreePort();
        // With a 600-second queue the analysis never completes during the test.
        using var queuingStandIn = Run.StandIn(port, queueSeconds: 600);
        var queuedFolder = NewFolder();
        using var queuedGuard = Run.Program(queuedFolder, port);

        Arrive(folder, "first.exe", "MZ");
        Arrive(queuedFolder, "queued.exe", "MZ");
        guard.WaitFor("Ошибка отправки файла на VirusTotal.");
        Arrive(folder, "second.exe", "MZ");
        guard.WaitFor($"Найден файл: {Path.Combine(folder, "second.exe")}");
        queuedGuard.WaitFor("Отчет о файле не найден.");
        // A queued analysis must not be mistaken for a clean file.
        Assert.DoesNotContain("Файл не содержит известных угроз.", queuedGuard.Output);
    }
}
