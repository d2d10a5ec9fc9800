// Yedek: OptikOS Köprü'nün kurulum paketinin (OptikOSKopru-Setup.exe) ve köprünün
// kendisinin (OptikOS.Agent.Tray.exe) yerine geçer; ikisi de bu depoda yok.
// --silent [--installto DİZİN] ile köprüyü kurar: DİZİN'e kendi kopyasını
// OptikOS.Agent.Tray.exe adıyla koyar. --silent olmadan köprü gibi açılır:
// kendi dizinindeki kopru.log'a açıldığını yazar ve çıkar.
using System;
using System.IO;

namespace OptikOS.Kopru
{
    internal static class Program
    {
        private const string Baslatici = "OptikOS.Agent.Tray.exe";

        private static int Main(string[] argumanlar)
        {
            var kendisi = typeof(Program).Assembly.Location;
            if (Array.IndexOf(argumanlar, "--silent") < 0)
            {
                File.AppendAllText(Path.Combine(Path.GetDirectoryName(kendisi), "kopru.log"),
                    "Köprü açıldı: " + DateTimeOffset.Now.ToString("O") + Environment.NewLine);
                return 0;
            }

            var hedef = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OptikOSKopru");
            var sira = Array.IndexOf(argumanlar, "--installto");
            if (sira >= 0 && sira < argumanlar.Length - 1)
                hedef = argumanlar[sira + 1];
            try
            {
                Directory.CreateDirectory(hedef);
                File.Copy(kendisi, Path.Combine(hedef, Baslatici), overwrite: true);
                return 0;
            }
            catch (Exception hata) when (hata is IOException || hata is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("Köprü kurulamadı: " + hata.Message);
                return 1;
            }
        }
    }
}
