// Yedek: OptikOS sunucusunun yerine geçer (asıl sunucu bu depoda yok ve burada
// ulaşılamıyor). Kurulumun sorduğu iki şeyi verir: api/kopru/kurulum-paketi
// altında paket kaydını ve o kaydın gösterdiği adreste paketin kendisini.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace OptikOS.Sunucu
{
    public sealed class PaketSunucusu : IDisposable
    {
        private const string PaketBilgisiYolu = "/api/kopru/kurulum-paketi";
        private const string DosyaYolu = "/indir/OptikOSKopru-Setup.exe";

        private readonly string _paket;
        private readonly string _kayit;
        private readonly HttpListener _dinleyici = new HttpListener();

        /// <summary>
        /// Paket yayımlanır: boyutu ve SHA-256'sı bir kez hesaplanıp kaydedilir.
        /// Paket dosyası yoksa kayıt da yoktur, her istek 404 alır.
        /// </summary>
        public PaketSunucusu(string paket, string adres)
        {
            if (paket != null && File.Exists(paket))
            {
                _paket = paket;
                string sha;
                using (var akis = File.OpenRead(paket))
                using (var ozet = SHA256.Create())
                    sha = BitConverter.ToString(ozet.ComputeHash(akis)).Replace("-", "").ToLowerInvariant();
                _kayit = "{\"adres\":\"" + DosyaYolu.TrimStart('/') + "\",\"boyut\":"
                    + new FileInfo(paket).Length + ",\"sha256\":\"" + sha + "\"}";
            }
            _dinleyici.Prefixes.Add(adres);
        }

        public void Baslat()
        {
            _dinleyici.Start();
            Task.Run(DinleAsync);
        }

        private async Task DinleAsync()
        {
            while (true)
            {
                HttpListenerContext baglam;
                try
                {
                    baglam = await _dinleyici.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception istisna) when (istisna is HttpListenerException || istisna is ObjectDisposedException || istisna is InvalidOperationException)
                {
                    return;
                }
                var _ = Task.Run(() => Yanitla(baglam));
            }
        }

        private void Yanitla(HttpListenerContext baglam)
        {
            var yanit = baglam.Response;
            try
            {
                var yol = baglam.Request.Url.AbsolutePath;
                if (_paket == null || baglam.Request.HttpMethod != "GET")
                {
                    yanit.StatusCode = 404;
                }
                else if (yol == PaketBilgisiYolu)
                {
                    var icerik = Encoding.UTF8.GetBytes(_kayit);
                    yanit.ContentType = "application/json";
                    yanit.ContentLength64 = icerik.Length;
                    yanit.OutputStream.Write(icerik, 0, icerik.Length);
                }
                else if (yol == DosyaYolu)
                {
                    using (var akis = File.OpenRead(_paket))
                    {
                        yanit.ContentType = "application/octet-stream";
                        yanit.ContentLength64 = akis.Length;
                        akis.CopyTo(yanit.OutputStream);
                    }
                }
                else
                {
                    yanit.StatusCode = 404;
                }
            }
            catch (Exception istisna) when (istisna is IOException || istisna is HttpListenerException)
            {
                // İstemci bağlantıyı kesti ya da dosya okunamadı; bu isteğin yapacağı bir şey kalmadı.
            }
            finally
            {
                try { yanit.Close(); } catch (Exception) { }
            }
        }

        public void Dispose() => _dinleyici.Close();
    }
}
