/*
 * Downloads an installer package that a server describes, checks its size and SHA-256, runs it
 * silently, records acceptance of the agreement and starts the installed tray program. The
 * constructor picks the server base address and an optional install folder. IndirAsync first reads
 * JSON package info from a fixed relative path, then streams the package into a fresh temp folder
 * while hashing it and reporting progress. Kur works only after a successful IndirAsync, because
 * it runs the file kept in _indirilen, and Temizle deletes the temp folder afterwards. Both
 * IndirAsync and Kur return null on success, or a user-facing Turkish message for the network and
 * file errors they catch.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using OptikOS.Agent.Tray;

namespace OptikOS.Agent.Setup
{
    /// <summary>
    /// Kurulum önyüzünün tüm bilgisi: sözleşme, sunucu adresi, indirme, doğrulama
    /// ve çalıştırma. Arayüz (<c>KurulumPenceresi</c>) bunun dışında
    /// hiçbir şey bilmiyor, burası da hiçbir pencere göstermiyor — ikisi birbirinden
    /// habersiz.
    /// </summary>
    internal sealed class Kurulum
    {
        #region Bilinenler

        /// <summary>
        /// Embedded resource read by SozlesmeMetni; if the resource is missing, the agreement text
        /// is empty instead of an error.
        /// </summary>
        private const string SozlesmeKaynagi = "OptikOS.Sozlesme.txt";

        /// <summary>Asıl kuruluma gitmeden önce hangi dosyanın verileceğini öğrenmek için.</summary>
        private const string PaketBilgisiYolu = "api/kopru/kurulum-paketi";

        /// <summary>
        /// Last fallback base address; the constructor adds a trailing slash so relative paths
        /// resolve beneath it.
        /// </summary>
        private const string VarsayilanSunucu = "https://sunucu.example";
        /// <summary>
        /// Environment variable consulted second, after the --sunucu argument.
        /// </summary>
        private const string SunucuDegiskeni = "OPTIKOS_SUNUCU";
        /// <summary>
        /// Key of an AssemblyMetadata attribute on this assembly, consulted third.
        /// </summary>
        private const string GomuluSunucu = "OptikOS.Sunucu";

        /// <summary>
        /// Prefix of the temp folder name, and the default install folder name under local
        /// application data that KopruyuAc uses when no --installto was given.
        /// </summary>
        private const string PaketKimligi = "OptikOSKopru";
        private const string Baslatici = "OptikOS.Agent.Tray.exe";
        /// <summary>
        /// Environment variable that overrides the folder where the acceptance file is written.
        /// </summary>
        private const string VeriDegiskeni = "OPTIKOS_VERI";
        private const string KabulDosyasi = "sozlesme-kabul.txt";

        private const string Ulasilamadi = "Sunucuya ulaşılamadı. İnternet bağlantısını denetleyip tekrar deneyin.";
        private const string Bozuk = "İndirilen dosya bozuk çıktı. Tekrar deneyin.";

        /// <summary>Bu kadar süre tek okuma parçası gelmezse bağlantı kopmuş sayılır.</summary>
        private static readonly TimeSpan DurmaSuresi = TimeSpan.FromSeconds(60);

        /// <summary>En çok bu aralıkla arayüze ilerleme bildirilir.</summary>
        private static readonly TimeSpan BildirimAraligi = TimeSpan.FromMilliseconds(150);

        #endregion

        /// <summary>
        /// Null unless --installto was given; otherwise an absolute path, passed to the installer
        /// and used to find the launcher.
        /// </summary>
        private readonly string _hedef;
        private readonly Uri _sunucu;

        /// <summary>
        /// Temp folder owned by this instance; Temizle deletes it and sets it back to null.
        /// </summary>
        private string _gecici;
        /// <summary>
        /// Set only after a download has passed its size and hash checks, and cleared by Temizle;
        /// Kur refuses to run without it.
        /// </summary>
        private string _indirilen;

        public Kurulum(string[] argumanlar)
        {
            string verilen = null;
            // Stops one before the end because each option takes the following argument, so an
            // option given last is ignored; if an option repeats, the later value wins.
            for (int i = 0; i < argumanlar.Length - 1; i++)
            {
                if (string.Equals(argumanlar[i], "--installto", StringComparison.OrdinalIgnoreCase))
                    _hedef = Path.GetFullPath(argumanlar[i + 1]);
                else if (string.Equals(argumanlar[i], "--sunucu", StringComparison.OrdinalIgnoreCase))
                    verilen = argumanlar[i + 1];
            }

            _sunucu = Adres(verilen)
                ?? Adres(Environment.GetEnvironmentVariable(SunucuDegiskeni))
                ?? Adres(typeof(Kurulum).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(a => a.Key == GomuluSunucu)?.Value)
                ?? new Uri(VarsayilanSunucu + "/");
        }

        /// <summary>
        /// Base folder for both the default install folder and the default acceptance folder.
        /// </summary>
        private static string YerelVeri => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// Static, so the window can show the agreement before any download; the resource is
        /// decoded as UTF-8.
        /// </summary>
        public static string SozlesmeMetni()
        {
            using (var akis = typeof(Kurulum).Assembly.GetManifestResourceStream(SozlesmeKaynagi))
            {
                if (akis == null) return "";
                using (var okuyucu = new StreamReader(akis, Encoding.UTF8))
                    return okuyucu.ReadToEnd();
            }
        }

        #region İndirme

        /// <summary>
        /// Public entry point. It resets earlier state, creates a unique temp folder and hands off
        /// to the private overload, then turns caught exceptions into messages. Whenever a message
        /// is returned, Temizle removes the folder with any partial file, and _indirilen stays
        /// null.
        /// </summary>
        public async Task<string> IndirAsync(IProgress<(long indi, long? toplam)> ilerleme, CancellationToken iptal)
        {
            // Runs first so that a retry drops the previous temp folder and cannot reuse an
            // earlier _indirilen.
            Temizle();
            string hata;
            try
            {
                // The GUID in "N" format gives 32 hex digits without dashes, so repeated runs each
                // get their own folder.
                _gecici = Path.Combine(Path.GetTempPath(), PaketKimligi + "-kurulum-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_gecici);
                var yol = Path.Combine(_gecici, "OptikOSKopru-Setup.exe");
                hata = await IndirAsync(yol, ilerleme, iptal).ConfigureAwait(false);
                if (hata == null)
                {
                    // The private overload returns null only after its size and hash checks, so
                    // Kur runs only a verified file.
                    _indirilen = yol;
                }
            }
            catch (OperationCanceledException) when (iptal.IsCancellationRequested)
            {
                hata = "İndirme kesildi.";
            }
            catch (TaskCanceledException)
            {
                // Caller cancellations never get here, because the filter above claims them; a
                // TaskCanceledException here comes from elsewhere, such as the client's Timeout.
                hata = Ulasilamadi;
            }
            catch (HttpRequestException)
            {
                hata = Ulasilamadi;
            }
            catch (Exception istisna) when (istisna is IOException || istisna is UnauthorizedAccessException)
            {
                hata = "Kurulum dosyası yazılamadı: " + istisna.Message;
            }

            // Durduktan veya hata aldıktan sonra yarım dosya arkasında kalmasın.
            if (hata != null)
                Temizle();
            return hata;
        }

        /// <summary>null: tamam. Dolu: indirme durdu, ne olduğu arayüze söyleniyor.</summary>
        private async Task<string> IndirAsync(string dosya, IProgress<(long indi, long? toplam)> ilerleme, CancellationToken iptal)
        {
            // One client serves both requests: first the package info, then the package itself.
            using (var istemci = Istemci())
            {
                PaketBilgisi bilgi;
                // Resolved against _sunucu. Because Adres always ends the base with a slash, a
                // base of "/app/" yields "/app/api/kopru/kurulum-paketi" and does not replace the
                // last segment.
                using (var yanit = await istemci.GetAsync(new Uri(_sunucu, PaketBilgisiYolu), iptal).ConfigureAwait(false))
                {
                    var hata = Durum(yanit);
                    if (hata != null) return hata;
                    try
                    {
                        using (var akis = await yanit.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            // If ReadObject gives null, an empty PaketBilgisi takes its place, and
                            // the address check below then reports that no package exists.
                            bilgi = (PaketBilgisi)new DataContractJsonSerializer(typeof(PaketBilgisi))
                                .ReadObject(akis) ?? new PaketBilgisi();
                        }
                    }
                    catch (SerializationException)
                    {
                        return "Sunucunun yanıtı anlaşılamadı. İnternet bağlantısını denetleyip tekrar deneyin.";
                    }
                }

                // The address may be relative to the server or absolute; for example
                // "files/setup.exe" resolves under the base. Only http and https are accepted, so
                // any other scheme counts as no package.
                if (string.IsNullOrWhiteSpace(bilgi.Adres) || !Uri.TryCreate(_sunucu, bilgi.Adres, out var adres)
                    || (adres.Scheme != Uri.UriSchemeHttps && adres.Scheme != Uri.UriSchemeHttp))
                {
                    return "Kurulum dosyası sunucuda yok. OptikOS desteğine haber verin.";
                }

                // ResponseHeadersRead returns once the headers arrive, so the body is read in
                // chunks instead of being buffered whole; this is what makes progress reports and
                // stall detection possible.
                using (var paket = await istemci.GetAsync(adres, HttpCompletionOption.ResponseHeadersRead, iptal).ConfigureAwait(false))
                {
                    var hata = Durum(paket);
                    if (hata != null) return hata;

                    // Content-Length comes first and the info's size second. If both are missing,
                    // the window shows an indeterminate bar.
                    var toplam = paket.Content.Headers.ContentLength ?? bilgi.Boyut;
                    long inen = 0;
                    // Linked source: it is cancelled when the caller cancels or when the stall
                    // timer fires.
                    using (var durma = CancellationTokenSource.CreateLinkedTokenSource(iptal))
                    {
                        // Disposing the response on cancellation aborts a pending read that might
                        // not watch the token, so that read ends with one of the exceptions caught
                        // below.
                        using (durma.Token.Register(paket.Dispose))
                        using (var akis = await paket.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var yazilan = new FileStream(dosya, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                        using (var ozet = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                        {
                            var tampon = new byte[81920];
                            var saat = Stopwatch.StartNew();
                            var sonBildirim = TimeSpan.Zero;
                            ilerleme.Report((0, toplam));
                            while (true)
                            {
                                // Rearmed before every read, so the limit applies to the gap
                                // between chunks and not to the whole download.
                                durma.CancelAfter(DurmaSuresi);
                                int okunan;
                                try
                                {
                                    okunan = await akis.ReadAsync(tampon, 0, tampon.Length, durma.Token).ConfigureAwait(false);
                                }
                                catch (Exception istisna) when (
                                    istisna is IOException || istisna is ObjectDisposedException || istisna is OperationCanceledException || istisna is WebException)
                                {
                                    // A caller cancellation is rethrown so the public overload
                                    // reports "İndirme kesildi."; otherwise a cancelled durma
                                    // means the stall timer fired, and anything else is a dropped
                                    // connection.
                                    iptal.ThrowIfCancellationRequested();
                                    return durma.IsCancellationRequested
                                        ? "İndirme durdu. İnternet bağlantısını denetleyip tekrar deneyin."
                                        : "İndirme yarıda kesildi. İnternet bağlantısını denetleyip tekrar deneyin.";
                                }
                                // A read of zero bytes marks the end of the stream.
                                if (okunan == 0) break;

                                // The hash is computed over the same bytes that are written, so
                                // the file never has to be read again.
                                ozet.AppendData(tampon, 0, okunan);
                                await yazilan.WriteAsync(tampon, 0, okunan, iptal).ConfigureAwait(false);
                                inen += okunan;

                                // Reports at most once every 150 ms; the report after the loop
                                // always sends the exact final count.
                                if (saat.Elapsed - sonBildirim >= BildirimAraligi)
                                {
                                    sonBildirim = saat.Elapsed;
                                    ilerleme.Report((inen, toplam));
                                }
                            }
                            // Disarms the stall timer so it cannot dispose the response while the
                            // checks below run.
                            durma.CancelAfter(Timeout.InfiniteTimeSpan);
                            ilerleme.Report((inen, toplam));

                            // Checked only when the info gave a size; for example, an expected
                            // 1000 bytes with 999 received yields Bozuk.
                            if (bilgi.Boyut is long beklenen && inen != beklenen) return Bozuk;
                            // BitConverter gives "AB-CD-…", so removing the dashes leaves
                            // uppercase hex. The comparison ignores case so the server may send
                            // lowercase, and an empty or missing hash skips the check.
                            var sha = BitConverter.ToString(ozet.GetHashAndReset()).Replace("-", "");
                            if (!string.IsNullOrEmpty(bilgi.Sha256) && !string.Equals(sha, bilgi.Sha256, StringComparison.OrdinalIgnoreCase))
                                return Bozuk;
                        }
                    }
                }
                return null;
            }
        }

        #endregion

        #region Kurulum

        /// <summary>null: tamam. Dolu: neyin yanlış gittiği arayüze söyleniyor.</summary>
        public string Kur()
        {
            // Without a verified download there is nothing to run.
            if (_indirilen == null)
                return "Kurulum dosyası indirilmedi. Tekrar deneyin.";
            try
            {
                // Kapanış tırnağından önceki ters bölüler ikilenir; yoksa tırnağı kaçırırlar ("C:\Kopru\").
                var secenekler = _hedef == null ? "--silent" : "--silent --installto \"" + Regex.Replace(_hedef, @"\\+$", "$0$0") + "\"";
                using (var surec = Process.Start(new ProcessStartInfo(_indirilen, secenekler)
                    { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (surec == null)
                        return "Kurulum başlatılamadı.";
                    // Blocks until the installer exits; the window calls Kur on a thread-pool
                    // thread so the UI does not freeze.
                    surec.WaitForExit();
                    if (surec.ExitCode != 0)
                        return string.Format("Kurulum tamamlanamadı (kod {0}). Bilgisayarı yeniden başlatıp tekrar deneyin.", surec.ExitCode);
                    // Acceptance is recorded only after the installer exits with 0. If writing it
                    // throws an IO or access error, the outer catch reports an install failure.
                    KabuluBirak();
                    // A failed launch is reported separately, because at that point the
                    // installation itself has finished.
                    try { KopruyuAc(); }
                    catch (Win32Exception acilmadi) { return "Köprü kuruldu ama açılamadı: " + acilmadi.Message; }
                    return null;
                }
            }
            catch (Exception hata) when (hata is IOException || hata is UnauthorizedAccessException || hata is Win32Exception)
            {
                return "Kurulum tamamlanamadı: " + hata.Message;
            }
            finally
            {
                // Runs on every outcome, so a retry after any Kur failure must download again.
                Temizle();
            }
        }

        #endregion

        #region Kabul

        /// <summary>
        /// Writes the agreement version and a round-trip timestamp with its UTC offset, one per
        /// line, as UTF-8 without a BOM, overwriting any earlier file.
        /// </summary>
        private static void KabuluBirak()
        {
            var ortamdaki = Environment.GetEnvironmentVariable(VeriDegiskeni);
            // The environment variable, trimmed and made absolute, takes priority; otherwise a
            // fixed folder under local application data is used. CreateDirectory below does
            // nothing if the folder already exists.
            var dizin = string.IsNullOrWhiteSpace(ortamdaki)
                ? Path.Combine(YerelVeri, "OptikOS", "Kopru")
                : Path.GetFullPath(ortamdaki.Trim());
            Directory.CreateDirectory(dizin);
            File.WriteAllText(Path.Combine(dizin, KabulDosyasi),
                SozlesmeSurumu.Deger + "\n"
                + DateTimeOffset.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture) + "\n",
                new UTF8Encoding(false));
        }

        /// <summary>
        /// Starts the launcher from the install folder through the shell with that folder as
        /// working directory. The Process object is disposed at once without waiting, and the
        /// program keeps running.
        /// </summary>
        private void KopruyuAc()
        {
            var dizin = _hedef ?? Path.Combine(YerelVeri, PaketKimligi);
            using (Process.Start(new ProcessStartInfo(Path.Combine(dizin, Baslatici))
                { UseShellExecute = true, WorkingDirectory = dizin }))
            { }
        }

        #endregion

        #region Yardımcılar

        /// <summary>
        /// Called before each download, after a failed download and at the end of Kur. Errors while
        /// deleting are ignored, so a folder may remain, but _gecici is still cleared and is not
        /// tried again.
        /// </summary>
        public void Temizle()
        {
            _indirilen = null;
            if (_gecici == null) return;
            try
            {
                Directory.Delete(_gecici, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            _gecici = null;
        }

        /// <summary>
        /// Uses the system proxy with the logged-on user's default credentials. The Timeout bounds
        /// the info request and the package request up to its headers; body reads are bounded by
        /// the stall timer instead.
        /// </summary>
        private static HttpClient Istemci()
        {
            var istemci = new HttpClient(new HttpClientHandler
            {
                UseProxy = true,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            });
            istemci.Timeout = DurmaSuresi;
            istemci.DefaultRequestHeaders.UserAgent.ParseAdd("OptikOS-Kopru-Setup");
            return istemci;
        }

        /// <summary>
        /// A 404 gives the same message as a missing package address; any other failure includes
        /// the numeric status, for example "(HTTP 503)" for 503.
        /// </summary>
        private static string Durum(HttpResponseMessage yanit)
        {
            if (yanit.IsSuccessStatusCode)
                return null;
            if (yanit.StatusCode == HttpStatusCode.NotFound)
                return "Kurulum dosyası sunucuda yok. OptikOS desteğine haber verin.";
            return string.Format("Sunucu kurulum dosyasını vermedi (HTTP {0}). Biraz sonra tekrar deneyin.", (int)yanit.StatusCode);
        }

        /// <summary>
        /// Returns null for null, blank, relative or non-http(s) input. Otherwise it ends the
        /// address with exactly one slash: several trailing slashes become one, and an address
        /// without one gets one.
        /// </summary>
        private static Uri Adres(string metin)
        {
            if (!Uri.TryCreate(metin?.Trim(), UriKind.Absolute, out var adres)
                || (adres.Scheme != Uri.UriSchemeHttps && adres.Scheme != Uri.UriSchemeHttp))
                return null;
            return new Uri(adres.AbsoluteUri.TrimEnd('/') + "/");
        }

        #endregion

        /// <summary>
        /// Data contract for the package info JSON, with lowercase keys. Every member is optional:
        /// without boyut or sha256 the matching check is skipped, and without adres the download
        /// stops.
        /// </summary>
        [DataContract]
        private sealed class PaketBilgisi
        {
            [DataMember(Name = "adres")]
            public string Adres { get; set; }

            [DataMember(Name = "boyut")]
            public long? Boyut { get; set; }

            [DataMember(Name = "sha256")]
            public string Sha256 { get; set; }
        }
    }
}
