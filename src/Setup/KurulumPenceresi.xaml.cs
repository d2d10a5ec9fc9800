/*
 * WPF window that shows the agreement and, on the install button, downloads and then installs
 * through Kurulum, showing progress or an error message. Kur_Click stores the download's
 * cancellation source in _indirme while IndirAsync runs, then sets _kuruluyor while Kur runs on
 * the thread pool. A close request during the download hides the window and cancels it, and
 * Kur_Click closes the window once IndirAsync returns. A close request during installation is
 * refused.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace OptikOS.Agent.Setup
{
    public sealed partial class KurulumPenceresi : Window
    {
        /// <summary>
        /// Culture used to format the megabyte figures, which sets the group separator.
        /// </summary>
        private static readonly CultureInfo Turkce = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// DWM attribute id for the caption (title bar) color.
        /// </summary>
        private const int BaslikRengi = 35;

        [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", ExactSpelling = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref uint value, int size);
        /// <summary>
        /// Gets the full command line, including the program path at index 0; the constructor reads
        /// only option pairs.
        /// </summary>
        private readonly Kurulum _kurulum = new Kurulum(Environment.GetCommandLineArgs());

        // null ise indirme sürüyor değildir.
        private System.Threading.CancellationTokenSource _indirme;

        /// <summary>
        /// Kurulum sürerken pencere başlık çubuğuyla da kapatılamaz: yarım kalmış
        /// kurulum, hiç başlamamış kurulumdan beter bir şey.
        /// </summary>
        private bool _kuruluyor;

        public KurulumPenceresi()
        {
            InitializeComponent();
            // Başlık çubuğunun zemini içerik zeminiyle eşitlenir.
            SourceInitialized += (_, _) =>
            {
                var zemin = ((SolidColorBrush)FindResource("SayfaZemin")).Color;
                // COLORREF layout, with red in the low byte, then green, then blue; for example
                // R=0x12, G=0x34, B=0x56 gives 0x563412. The call's result is discarded, so if it
                // fails the title bar keeps its default color.
                uint renk = (uint)(zemin.R | zemin.G << 8 | zemin.B << 16);
                DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, BaslikRengi, ref renk, 4);
            };
            Loaded += (_, _) => KurDugmesi.Focus();
            // Loaded immediately; empty if the agreement resource is missing.
            Metin.Text = Kurulum.SozlesmeMetni();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_kuruluyor)
            {
                e.Cancel = true;
            }
            else if (_indirme is System.Threading.CancellationTokenSource indirme)
            {
                // İndirme sürerken pencere gizlenir; indirme durunca Kur_Click kapatır.
                e.Cancel = true;
                Hide();
                // Cancelling makes the pending IndirAsync return. Kur_Click then sees the
                // cancellation and calls Close, which goes through because _indirme is null by
                // then.
                indirme.Cancel();
            }
            base.OnClosing(e);
        }

        private void Vazgec_Click(object sender, RoutedEventArgs e) => Close();

        private async void Kur_Click(object sender, RoutedEventArgs e)
        {
            SozlesmeAlani.Visibility = Visibility.Collapsed;
            IlerlemeAlani.Visibility = Visibility.Visible;
            HataDugmeleri.Visibility = Visibility.Collapsed;
            DurumYazisi.ClearValue(TextBlock.ForegroundProperty);
            DurumYazisi.Text = "Köprü indiriliyor…";
            Cubuk.Visibility = Visibility.Visible;
            Cubuk.IsIndeterminate = true;

            string hata = null;
            using (var indirme = new System.Threading.CancellationTokenSource())
            {
                _indirme = indirme;
                hata = await _kurulum.IndirAsync(new Progress<(long, long?)>(IndirmeyiGoster), indirme.Token);
                // Cleared before the check below so that its Close is not intercepted again, and
                // so that IndirmeyiGoster ignores late progress reports.
                _indirme = null;
                if (indirme.IsCancellationRequested) { Close(); return; }
            }
            if (hata == null)
            {
                _kuruluyor = true;
                DurumYazisi.Text = "Kuruluyor…";
                Cubuk.IsIndeterminate = true;
                // Kur blocks until the installer exits, so it runs off the UI thread; the await
                // resumes on the UI thread.
                hata = await System.Threading.Tasks.Task.Run(_kurulum.Kur);
                _kuruluyor = false;
                if (hata == null)
                {
                    Close();
                    return;
                }
            }
            DurumYazisi.Text = hata;
            DurumYazisi.SetResourceReference(TextBlock.ForegroundProperty, "HataYazi");
            Cubuk.Visibility = Visibility.Collapsed;
            HataDugmeleri.Visibility = Visibility.Visible;
            TekrarDugmesi.Focus();
        }

        private void IndirmeyiGoster((long indi, long? toplam) durum)
        {
            // Progress posts callbacks to the UI thread asynchronously, so reports can arrive
            // after the download ends; this guard drops them.
            if (_indirme == null) return;
            if (durum.toplam is long toplam && toplam > 0)
            {
                Cubuk.IsIndeterminate = false;
                // For example, 5 MB of 20 MB gives 25.
                Cubuk.Value = 100.0 * durum.indi / toplam;
                DurumYazisi.Text = $"Köprü indiriliyor · {Mb(durum.indi)} / {Mb(toplam)} MB";
            }
            else
            {
                DurumYazisi.Text = $"Köprü indiriliyor · {Mb(durum.indi)} MB";
            }
        }

        /// <summary>
        /// 1048576 bytes per MB; N0 shows a whole number with the Turkish group separator, for
        /// example 3145728 bytes shows as "3".
        /// </summary>
        private static string Mb(long bayt) => (bayt / 1048576.0).ToString("N0", Turkce);
    }
}
