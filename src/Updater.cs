/*
 * Updates an installed copy by hand from a release feed. CheckAsync fetches latest.yml, Parse
 * extracts version, file name, sha512 and size from it line by line, and IsNewer compares the feed
 * version with the running assembly's version. DownloadAndStartAsync streams the installer into a
 * temp folder while reporting progress, checks its base64 SHA-512 against the feed and its signer
 * through Handtekening.Probleem, and deletes the file if either check fails. The installer runs
 * only after both checks pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Zip;

/// <summary>
/// Handmatig bijwerken van de geïnstalleerde Zip aan de hand van `latest.yml` in de updatemap.
/// De installer start pas nadat het controlegetal (sha512) en de ondertekenaar (Handtekening.cs) zijn gecontroleerd.
/// </summary>
public static class Updater
{
    /// <summary>Updatemap — standaard https://updates.example/zip/; ZIP_UPDATES overschrijft dit bij uitgeven en testen.</summary>
    public static readonly string FeedUrl = Environment.GetEnvironmentVariable("ZIP_UPDATES") is { Length: > 0 } u ? u.TrimEnd('/') + "/" : "https://updates.example/zip/";

    /// <summary>
    /// Build metadata after '+' is dropped, so "1.4.0+abc" becomes "1.4.0"; without the attribute
    /// the version is "0.0.0".
    /// </summary>
    public static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>Alleen met een geïnstalleerde Zip (portable heeft deze update niet).</summary>
    public static bool RunningInstalled =>
        string.Equals(Environment.ProcessPath, Installatie.Exe, StringComparison.OrdinalIgnoreCase);

    static HttpClient Client()
    {
        // A ten-minute timeout, because the same client also downloads the whole installer.
        HttpClient c = new() { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Zip/" + CurrentVersion);
        return c;
    }

    /// <summary>De nieuwste beschikbare versie, of null als dit al de nieuwste is. Gooit bij netwerk/bestandsfouten.</summary>
    public static async Task<Release?> CheckAsync(CancellationToken ct = default)
    {
        using HttpClient http = Client();
        using var r = await http.GetAsync(FeedUrl + "latest.yml", ct);
        r.EnsureSuccessStatusCode();
        Release rel = Parse(await r.Content.ReadAsStringAsync(ct));
        return IsNewer(rel.Version, CurrentVersion) ? rel : null;
    }

    /// <summary>Leest latest.yml uit → versie · setup-bestandsnaam · sha512 · grootte.</summary>
    public static Release Parse(string yml)
    {
        // Returns the value of the first line whose key matches, after stripping list dashes and
        // quotes. Indented lines are skipped unless indented is true, so top-level keys are not
        // taken from nested entries.
        string? Get(string key, bool indented = false)
        {
            foreach (string rauw in yml.Split('\n'))
            {
                string lijn = rauw.TrimEnd('\r');
                if (!indented && lijn.StartsWith(' ')) continue;
                string t = lijn.Trim().TrimStart('-').Trim();
                if (!t.StartsWith(key + ":", StringComparison.Ordinal)) continue;
                return t[(key.Length + 1)..].Trim().Trim('\'', '"');
            }
            return null;
        }

        string versie = Get("version") ?? throw new InvalidDataException("latest.yml heeft geen versie");
        string bestand = Get("path") ?? throw new InvalidDataException("latest.yml heeft geen bestand");
        string sha = Get("sha512") ?? throw new InvalidDataException("latest.yml heeft geen sha512");
        // size may come from a nested entry; if it is missing or not a number, grootte stays 0.
        long.TryParse(Get("size", true), out long grootte);
        // Rejects separators and "..", so Path.Combine with the temp folder cannot point outside
        // it.
        if (bestand.Contains('/') || bestand.Contains('\\') || bestand.Contains(".."))
            throw new InvalidDataException("latest.yml noemt een vreemde bestandsnaam");
        return new Release(versie, bestand, sha, grootte);
    }

    /// <summary>
    /// Compares numerically, so "1.10.0" is newer than "1.9.0"; a version that does not parse, such
    /// as "1.2.0-beta", never counts as newer.
    /// </summary>
    public static bool IsNewer(string candidate, string current) =>
        Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b) && a > b;

    /// <summary>
    /// Downloadt naar %TEMP%\Zip-update, controleert het controlegetal en de ondertekenaar, en start de installer
    /// met <paramref name="setupArgs"/>.
    /// </summary>
    public static async Task DownloadAndStartAsync(Release rel, IProgress<int> percent, CancellationToken ct = default, string setupArgs = "/bijwerken")
    {
        string map = Path.Combine(Path.GetTempPath(), "Zip-update");
        Directory.CreateDirectory(map);
        string pad = Path.Combine(map, rel.File);

        using (HttpClient http = Client())
        using (HttpResponseMessage r = await http.GetAsync(FeedUrl + Uri.EscapeDataString(rel.File), HttpCompletionOption.ResponseHeadersRead, ct))
        {
            r.EnsureSuccessStatusCode();
            // Content-Length is preferred, with the size from the feed as a fallback; if both are
            // 0, no progress is reported.
            long totaal = r.Content.Headers.ContentLength ?? rel.Size;
            using var src = await r.Content.ReadAsStreamAsync(ct);
            using var dst = File.Create(pad);
            byte[] buf = new byte[65536];
            long klaar = 0;
            for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                klaar += n;
                // After 32768 of 65536 bytes this reports 50.
                if (totaal > 0) percent.Report((int)(klaar * 100 / totaal));
            }
        }

        // The whole file is read again after the download stream is closed; the base64 digest must
        // match the feed text exactly, case included.
        string digest = Convert.ToBase64String(SHA512.HashData(await File.ReadAllBytesAsync(pad, ct)));
        if (digest != rel.Sha512)
        {
            File.Delete(pad);
            throw new InvalidDataException("De gedownloade installer klopt niet (controlegetal wijkt af). Niets geïnstalleerd.");
        }

        string? probleem = Handtekening.Probleem(pad);
        if (probleem != null)
        {
            File.Delete(pad);
            throw new InvalidDataException(probleem + " Niets geïnstalleerd.");
        }

        // Shell execute starts the installer as a separate process, and this method returns
        // without waiting for it.
        Process.Start(new ProcessStartInfo(pad, setupArgs) { UseShellExecute = true });
    }

    /// <summary>Een publicatie uit de update-map: versie · bestandsnaam · sha512 · grootte.</summary>
    public sealed record Release(string Version, string File, string Sha512, long Size);
}
