/*
 * Gathers the paths from many launches that start at nearly the same moment into one list, handled
 * by a single process. Each launch tries a named mutex without waiting. The one that gets it runs
 * Luister, which takes its own paths plus the lines the other launches send over a named pipe,
 * stops once no path has arrived for Stilte milliseconds, and returns them without duplicates and
 * sorted. The other launches hand their paths to Stuur and get null back. A launch whose sending
 * keeps failing tries three rounds and then handles only its own paths.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace Zip;

/// <summary>
/// Verzamelt meerdere bestanden uit één Verkenner-actie.
///
/// Windows stuurt elk bestand apart. Rechts klikken op twintig zips en
/// Zip erheen is dus twintig programmastarts. Die proberen dezelfde
/// benoemde mutex te pakken. De eerste luistert een korte tijd en
/// geeft dan de hele reeks terug. De rest sturen hun pad door
/// een pijp en stoppen meteen. De namen van mutex en pijp bevatten de
/// gebruiker en de sessie, zodat starts van verschillende gebruikers
/// elkaar niet raken.
/// </summary>
static class Verzamelaar
{
    /// <summary>Hoe lang er stil moet zijn voor de eerste iets toont.</summary>
    const int Stilte = 450;

    /// <summary>
    /// StrCmpLogicalW compares names the way Explorer sorts them, with digit runs compared by
    /// value, so "deel2" comes before "deel10".
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int StrCmpLogicalW(string a, string b);

    /// <summary>
    /// Geeft de paden terug die de eerste moet behandelen. null betekent
    /// dat deze start niet de eerste was en niets moet doen.
    /// </summary>
    public static List<string> Verzamel(string soort, IEnumerable<string> paden)
    {
        // The same string names both the mutex and the pipe, so launches with a different soort
        // form separate batches.
        string naam = $"Zip-{soort}-{Environment.UserName}-{Process.GetCurrentProcess().SessionId}";
        var eigen = paden.ToList();

        for (int poging = 0; poging < 3; poging++)
        {
            using var mutex = new Mutex(false, "Local\\" + naam);
            bool eerste;
            // WaitOne(0) only tests the mutex and never blocks. AbandonedMutexException means the
            // last holder exited without releasing it, and this thread now owns it, so it counts
            // as first.
            try { eerste = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { eerste = true; }

            if (eerste)
            {
                // The mutex stays held for the whole listening time, so later launches find it
                // taken and send. The finally block releases it even if Luister throws.
                try { return Luister(naam, eigen); }
                finally { mutex.ReleaseMutex(); }
            }

            if (Stuur(naam, eigen)) return null;

            // De eerste luistert niet, of hij is net weggegaan. Een korte
            // wachttijd en dan nog een keer. Wie na drie keer nog niets is,
            // neemt het zelf over.
            try { if (mutex.WaitOne(3000)) mutex.ReleaseMutex(); }
            catch (AbandonedMutexException) { }
        }
        // Reached only after three failed rounds; these paths are not deduplicated or sorted,
        // unlike the Luister result.
        return eigen;
    }

    static List<string> Luister(string naam, List<string> eigen)
    {
        var alles = new List<string>(eigen);
        var slot = new object();
        // Starting from now means a lone launch still waits just over Stilte, about 450 to 510 ms,
        // before it returns.
        var laatste = DateTime.UtcNow;
        using var stop = new CancellationTokenSource();

        // De taak wacht steeds op één verbinding. Na elke verbinding
        // maakt ze een nieuwe pijp klaar voor de volgende.
        var ontvanger = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                // With -1 the server count is the system maximum. The using ends each server at
                // the end of its loop round, before the next one is made.
                using var server = new NamedPipeServerStream(naam, PipeDirection.In,
                    -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Cancelling stop while no client is connected ends the task here.
                try { await server.WaitForConnectionAsync(stop.Token); }
                catch (OperationCanceledException) { return; }

                // Binnen de verbinding staan kale regels met paden
                // achter elkaar. Het einde van de verbinding, niet het
                // aantal, zegt dat het pakket af is.
                using var lezer = new StreamReader(server, Encoding.UTF8);
                string regel;
                while ((regel = await lezer.ReadLineAsync()) != null)
                {
                    if (regel.Length == 0) continue;
                    // Each received path resets laatste, so the quiet window starts over.
                    lock (slot) { alles.Add(regel); laatste = DateTime.UtcNow; }
                }
            }
        });

        // Blijft luisteren zolang er nog pakketten blijven binnenkomen.
        while (true)
        {
            // Checks every 60 ms. With paths arriving at 0 and 300 ms, the loop breaks about 750
            // ms after the first one.
            System.Threading.Thread.Sleep(60);
            lock (slot)
                if ((DateTime.UtcNow - laatste).TotalMilliseconds > Stilte)
                    break;
        }

        stop.Cancel();
        // The task gets at most one second to finish, and any exception from it is ignored so the
        // batch is still returned.
        try { ontvanger.Wait(1000); } catch { }

        // Case-insensitive Distinct counts the same file sent by two launches once, and the order
        // then follows StrCmpLogicalW.
        lock (slot)
            return alles.Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(Comparer<string>.Create(StrCmpLogicalW))
                .ToList();
    }

    static bool Stuur(string naam, List<string> paden)
    {
        try
        {
            using var pijp = new NamedPipeClientStream(".", naam, PipeDirection.Out);
            // Connect throws if no server is available within 1.5 seconds. The catch turns every
            // failure into false, which makes Verzamel wait and retry.
            pijp.Connect(1500);
            using var schrijver = new StreamWriter(pijp, new UTF8Encoding(false));
            // One path per line, UTF-8 without a byte order mark, as Luister reads it. Closing the
            // pipe tells the reader that the batch is complete.
            foreach (var p in paden) schrijver.WriteLine(p);
            schrijver.Flush();
            return true;
        }
        catch { return false; }
    }
}
