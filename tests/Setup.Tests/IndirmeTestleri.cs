/*
 * Tests Kurulum.IndirAsync the way the window calls it, against a PaketSunucusu started in-process
 * on a free loopback port. Each test instance gets its own temp folder, into which a random
 * package is written. Dispose closes every server the instance started and deletes that folder.
 * The tests cover three things: a successful download with progress, the rule that the --sunucu
 * argument wins over the OPTIKOS_SUNUCU variable, and the exact window text for each failure. The
 * static helpers (free address, server start, temp-folder listing, progress recorder) are shared
 * with KurulumTestleri.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using OptikOS.Sunucu;
using Xunit;

namespace OptikOS.Agent.Setup.Tests
{
    /// <summary>Kurulum.IndirAsync, pencerenin çağırdığı gibi; sunucu yerine stubs/Sunucu.</summary>
    public sealed class IndirmeTestleri : IDisposable
    {
        /// <summary>
        /// The Guid makes the folder unique, because xUnit builds a new instance of the class for
        /// every test.
        /// </summary>
        private readonly string _klasor = Path.Combine(Path.GetTempPath(), "indirme-testi-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Servers started through Sunucu are collected here so that Dispose can close their
        /// listeners.
        /// </summary>
        private readonly List<IDisposable> _sunucular = new List<IDisposable>();

        public IndirmeTestleri() => Directory.CreateDirectory(_klasor);

        public void Dispose()
        {
            _sunucular.ForEach(s => s.Dispose());
            Directory.Delete(_klasor, recursive: true);
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is then released. Nothing is
        /// listening on the returned address, so connections to it are refused unless a server is
        /// started there.
        /// </summary>
        internal static string BosAdres()
        {
            var dinleyici = new TcpListener(IPAddress.Loopback, 0);
            dinleyici.Start();
            var port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
            dinleyici.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        internal static PaketSunucusu SunucuBaslat(string paket, out string adres)
        {
            adres = BosAdres();
            var sunucu = new PaketSunucusu(paket, adres);
            sunucu.Baslat();
            return sunucu;
        }

        private string Sunucu(string paket)
        {
            _sunucular.Add(SunucuBaslat(paket, out var adres));
            return adres;
        }

        /// <summary>
        /// Every call writes to the same paket.exe path, replacing the previous package.
        /// </summary>
        private string Paket(int boyut)
        {
            var yol = Path.Combine(_klasor, "paket.exe");
            var icerik = new byte[boyut];
            // The fixed seed 7 gives the same bytes for a given size on every call.
            new Random(7).NextBytes(icerik);
            File.WriteAllBytes(yol, icerik);
            return yol;
        }

        /// <summary>
        /// Returns the temp folders matching the pattern. Tests take a snapshot before and after a
        /// run and check that no new folder is left behind.
        /// </summary>
        internal static string[] GeciciKlasorler() =>
            Directory.GetDirectories(Path.GetTempPath(), "OptikOSKopru-kurulum-*");

        /// <summary>
        /// Records every progress report. Report runs on whatever thread calls it, since this is
        /// not Progress&lt;T&gt;, so the list is locked.
        /// </summary>
        internal sealed class Ilerleme : IProgress<(long indi, long? toplam)>
        {
            public readonly List<(long indi, long? toplam)> Raporlar = new List<(long, long?)>();
            public void Report((long indi, long? toplam) deger) { lock (Raporlar) Raporlar.Add(deger); }
        }

        [Fact]
        public async Task IndirAsync_PaketiIndirirVeIlerlemeyiBildirir()
        {
            // 300 * 1024 = 307200 bytes, so the final report must be (307200, 307200).
            const int boyut = 300 * 1024;
            var adres = Sunucu(Paket(boyut));
            var ilerleme = new Ilerleme();
            var kurulum = new Kurulum(new[] { "OptikOS.Agent.Setup.exe", "--sunucu", adres });

            var hata = await kurulum.IndirAsync(ilerleme, CancellationToken.None);

            Assert.Null(hata);
            // Only the last report is checked, so the number and spacing of earlier reports does
            // not matter.
            Assert.Equal((boyut, (long?)boyut), ilerleme.Raporlar.Last());
            kurulum.Temizle();
        }

        [Fact]
        public async Task SunucuSecimi_ArgumanDegiskeneUstun_DegiskenArgumanYokkenKullanilir()
        {
            var adres = Sunucu(Paket(1024));
            // The old value is restored in finally because environment variables are process-wide.
            // This is also why the assembly turns off parallel test runs.
            var onceki = Environment.GetEnvironmentVariable("OPTIKOS_SUNUCU");
            try
            {
                // The variable points at an address where nothing listens, so this download can
                // succeed only if the --sunucu address is the one used.
                Environment.SetEnvironmentVariable("OPTIKOS_SUNUCU", BosAdres());
                var argumanla = new Kurulum(new[] { "OptikOS.Agent.Setup.exe", "--sunucu", adres });
                Assert.Null(await argumanla.IndirAsync(new Ilerleme(), CancellationToken.None));
                argumanla.Temizle();

                Environment.SetEnvironmentVariable("OPTIKOS_SUNUCU", adres);
                // With no --sunucu argument, success here can only come from the address in the
                // variable.
                var degiskenle = new Kurulum(new[] { "OptikOS.Agent.Setup.exe" });
                Assert.Null(await degiskenle.IndirAsync(new Ilerleme(), CancellationToken.None));
                degiskenle.Temizle();
            }
            finally
            {
                Environment.SetEnvironmentVariable("OPTIKOS_SUNUCU", onceki);
            }
        }

        [Fact]
        public async Task IndirAsync_HatalarPenceredekiYaziyiVerir()
        {
            async Task<string> Indir(string adres, CancellationToken iptal) =>
                await new Kurulum(new[] { "OptikOS.Agent.Setup.exe", "--sunucu", adres }).IndirAsync(new Ilerleme(), iptal);

            Assert.Equal("Sunucuya ulaşılamadı. İnternet bağlantısını denetleyip tekrar deneyin.",
                await Indir(BosAdres(), CancellationToken.None));

            // The package file does not exist, so the server records no package and answers 404 to
            // every request.
            Assert.Equal("Kurulum dosyası sunucuda yok. OptikOS desteğine haber verin.",
                await Indir(Sunucu(Path.Combine(_klasor, "olmayan.exe")), CancellationToken.None));

            // Yayımlandıktan sonra diskte değişen paket: boyutu aynı, içeriği başka.
            var paket = Paket(64 * 1024);
            var adres = Sunucu(paket);
            var icerik = File.ReadAllBytes(paket);
            // Flipping all bits of one byte keeps the file length but changes its SHA-256. The
            // server still advertises the hash it computed at startup.
            icerik[100] ^= 0xFF;
            File.WriteAllBytes(paket, icerik);
            var onceki = GeciciKlasorler();
            Assert.Equal("İndirilen dosya bozuk çıktı. Tekrar deneyin.", await Indir(adres, CancellationToken.None));
            // The failed integrity check must not leave a new OptikOSKopru-kurulum-* folder
            // behind.
            Assert.Empty(GeciciKlasorler().Except(onceki));

            // The token is already cancelled before the call starts.
            Assert.Equal("İndirme kesildi.", await Indir(adres, new CancellationToken(true)));
        }
    }
}
