/*
 * Runs the full download-then-install path. Kurulum fetches the OptikOSKopru-Setup.exe found
 * beside the test assembly from a PaketSunucusu, while OPTIKOS_VERI points to a data folder inside
 * the test's own temp folder. The success case checks three things: the agreement acceptance file
 * under that data folder, the OptikOS.Agent.Tray.exe copied into the target, and the kopru.log the
 * launched bridge writes. The failure cases check the window text and that no acceptance file is
 * written.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OptikOS.Agent.Tray;
using Xunit;

namespace OptikOS.Agent.Setup.Tests
{
    /// <summary>İndirme, sonra Kurulum.Kur; sunucu stubs/Sunucu, paket stubs/Kopru.</summary>
    public sealed class KurulumTestleri : IDisposable
    {
        private readonly string _klasor = Path.Combine(Path.GetTempPath(), "kurulum-testi-" + Guid.NewGuid().ToString("N"));
        private readonly string _veri;
        /// <summary>
        /// Captured by the field initializer, which runs before the constructor body changes the
        /// variable; Dispose puts this value back.
        /// </summary>
        private readonly string _oncekiVeri = Environment.GetEnvironmentVariable("OPTIKOS_VERI");
        private readonly IDisposable _sunucu;
        private readonly string _adres;

        public KurulumTestleri()
        {
            _veri = Path.Combine(_klasor, "veri");
            Directory.CreateDirectory(_klasor);
            Environment.SetEnvironmentVariable("OPTIKOS_VERI", _veri);
            // If the package is missing from the output directory, the server answers 404 and the
            // download assertion in IndirVeKur fails.
            var paket = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OptikOSKopru-Setup.exe");
            _sunucu = IndirmeTestleri.SunucuBaslat(paket, out _adres);
        }

        public void Dispose()
        {
            _sunucu.Dispose();
            Environment.SetEnvironmentVariable("OPTIKOS_VERI", _oncekiVeri);
            Directory.Delete(_klasor, recursive: true);
        }

        private async Task<string> IndirVeKur(string hedef)
        {
            // The --installto target chosen here is where the test later expects
            // OptikOS.Agent.Tray.exe and kopru.log to appear.
            var kurulum = new Kurulum(new[] { "OptikOS.Agent.Setup.exe", "--sunucu", _adres, "--installto", hedef });
            Assert.Null(await kurulum.IndirAsync(new IndirmeTestleri.Ilerleme(), CancellationToken.None));
            return kurulum.Kur();
        }

        [Fact]
        public async Task Kur_KopruyuKurarKabuluYazarVeKopruyuAcar()
        {
            var hedef = Path.Combine(_klasor, "kopru");
            var onceki = IndirmeTestleri.GeciciKlasorler();

            Assert.Null(await IndirVeKur(hedef));

            var kabul = File.ReadAllLines(Path.Combine(_veri, "sozlesme-kabul.txt"));
            // The first line must be the agreement version, and the second a timestamp that parses
            // with the invariant culture.
            Assert.Equal(SozlesmeSurumu.Deger, kabul[0]);
            Assert.True(DateTimeOffset.TryParse(kabul[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
            Assert.True(File.Exists(Path.Combine(hedef, "OptikOS.Agent.Tray.exe")));
            // Köprü başlatılır ama beklenmez: açıldığını bıraktığı iz söyler.
            var saat = Stopwatch.StartNew();
            // Polls every 100 ms for at most 15 seconds before the final check.
            while (!File.Exists(Path.Combine(hedef, "kopru.log")) && saat.Elapsed < TimeSpan.FromSeconds(15))
                Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(hedef, "kopru.log")));
            Assert.Empty(IndirmeTestleri.GeciciKlasorler().Except(onceki));
        }

        [Fact]
        public async Task Kur_HatalarPenceredekiYaziyiVerir()
        {
            // Calling Kur with no successful IndirAsync before it gives this message instead of
            // running anything.
            Assert.Equal("Kurulum dosyası indirilmedi. Tekrar deneyin.",
                new Kurulum(new[] { "OptikOS.Agent.Setup.exe", "--sunucu", _adres }).Kur());

            // Kurulacak dizin yerinde bir dosya var: paket kuramaz, sıfırdan başka kodla çıkar.
            var dosya = Path.Combine(_klasor, "dosya");
            File.WriteAllText(dosya, "");
            // The stub package's Directory.CreateDirectory throws IOException when the path is an
            // existing file, so it exits with 1, which shows up as "kod 1".
            Assert.Equal("Kurulum tamamlanamadı (kod 1). Bilgisayarı yeniden başlatıp tekrar deneyin.", await IndirVeKur(dosya));
            // A failed install must not record acceptance of the agreement.
            Assert.False(File.Exists(Path.Combine(_veri, "sozlesme-kabul.txt")));
        }
    }
}
