// Yedek: OptikOS sunucusunun yerine geçen programın başlangıcı (bkz. PaketSunucusu).
// Kullanım: mono Sunucu.exe PAKET [ADRES]   (ADRES yoksa http://127.0.0.1:8080/)
using System;

namespace OptikOS.Sunucu
{
    internal static class Program
    {
        private static void Main(string[] argumanlar)
        {
            var paket = argumanlar.Length > 0 ? argumanlar[0] : null;
            var adres = argumanlar.Length > 1 ? argumanlar[1] : "http://127.0.0.1:8080/";
            using (var sunucu = new PaketSunucusu(paket, adres))
            {
                sunucu.Baslat();
                Console.WriteLine("Dinleniyor: " + adres + " (durdurmak için Enter)");
                Console.ReadLine();
            }
        }
    }
}
