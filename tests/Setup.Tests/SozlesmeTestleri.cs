using OptikOS.Agent.Setup;
using OptikOS.Agent.Tray;
using Xunit;

// Testler ortam değişkenlerini ve geçici klasörü paylaşıyor: biri ötekiyle aynı anda koşmasın.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OptikOS.Agent.Setup.Tests
{
    public class SozlesmeTestleri
    {
        [Fact]
        public void SozlesmeMetni_GomuluMetniVerir()
        {
            var metin = Kurulum.SozlesmeMetni();

            Assert.Contains("OptikOS Köprü", metin);
            Assert.Contains(SozlesmeSurumu.Deger, metin);
        }
    }
}
