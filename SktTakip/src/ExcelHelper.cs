/*
 * Builds and reads product workbooks with ClosedXML. DisaAktar writes a list of Urun to a
 * five-column sheet. SablonOlustur writes an empty four-column template with two sample rows and
 * an instruction sheet. IceriAktar reads a filled sheet back into validated tuples plus error
 * messages: it copies the file to a temporary path, finds the columns from the row 1 headers
 * through BasliklariBul, and reads cells through HucreMetni and HucreTarihi so that numbers and
 * real dates come back as strings. Dates travel as dd.MM.yyyy text in both directions, and the
 * importer checks them with Helpers.ParseDate.
 */
using System.Text;
using ClosedXML.Excel;

namespace SktTakip
{
    public static class ExcelHelper
    {
        /// <summary>
        /// Export header order. Columns 1 and 4 are marked as text further down by number, so
        /// reordering this array means moving those indexes too. The importer finds columns by
        /// header text, and "Eklenme Tarihi" contains "eklenme", which stops it from being taken as
        /// the SKT column on re-import.
        /// </summary>
        private static readonly string[] Basliklar = { "Barkod", "Ürün Adı", "Raf No", "SKT Tarihi", "Eklenme Tarihi" };

        // ══════════ DIŞA AKTARMA ══════════
        public static void DisaAktar(string dosyaYolu, List<Urun> urunler)
        {
            using (var wb = new XLWorkbook())
            {
                // IceriAktar looks for a sheet named Urunler before falling back to the first
                // sheet.
                var ws = wb.Worksheets.Add("Urunler");

                // Başlık satırı
                for (int c = 0; c < Basliklar.Length; c++)
                {
                    // ClosedXML cell indexes are 1-based, hence c + 1.
                    var h = ws.Cell(1, c + 1);
                    h.Value = Basliklar[c];
                    h.Style.Font.Bold = true;
                    h.Style.Fill.BackgroundColor = XLColor.FromArgb(0x1E, 0x29, 0x3B);
                    h.Style.Font.FontColor = XLColor.White;
                }

                // Data starts under the header row, one row per product in list order. Null fields
                // become empty cells rather than being skipped, so columns never shift. An empty
                // list gives a sheet with only the header.
                int r = 2;
                foreach (var u in urunler)
                {
                    ws.Cell(r, 1).SetValue(u.Barkod ?? "");
                    ws.Cell(r, 2).SetValue(u.UrunAdi ?? "");
                    ws.Cell(r, 3).SetValue(u.RafNo ?? "");
                    ws.Cell(r, 4).SetValue(u.SktTarihi ?? "");   // metin olarak sakla (gg.aa.yyyy)
                    ws.Cell(r, 5).SetValue(u.EklenmeTarihi ?? "");
                    r++;
                }

                // Barkod ve SKT'yi hep TEXT olarak işaretle — böylece tekrar yüklerken
                // sayı/tarih algılanmaz, birebir aynı okunur.
                ws.Column(1).Style.NumberFormat.Format = "@";
                ws.Column(4).Style.NumberFormat.Format = "@";

                ws.SheetView.FreezeRows(1);
                // Runs after all rows are written so that the widths fit the longest value in each
                // column.
                ws.Columns().AdjustToContents();
                // Nothing is caught here, so an unwritable path or a target file held open
                // elsewhere throws to the caller.
                wb.SaveAs(dosyaYolu);
            }
        }

        // ══════════ ŞABLON OLUŞTUR ══════════
        // Kullanıcı toplu ürün yüklemeden önce bunu doldurur.
        public static void SablonOlustur(string dosyaYolu)
        {
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Urunler");

                // There is no Eklenme Tarihi column here. These four headers sit in the default
                // A–D columns that IceriAktar falls back to when a header cannot be matched.
                string[] basliklar = { "Barkod", "Ürün Adı", "Raf No", "SKT Tarihi" };
                for (int c = 0; c < basliklar.Length; c++)
                {
                    var h = ws.Cell(1, c + 1);
                    h.Value = basliklar[c];
                    h.Style.Font.Bold = true;
                    h.Style.Fill.BackgroundColor = XLColor.FromArgb(0x1E, 0x29, 0x3B);
                    h.Style.Font.FontColor = XLColor.White;
                }

                // Barkod ve SKT hep TEXT (otomatik sayı/tarih çevrimi olmaz)
                ws.Column(1).Style.NumberFormat.Format = "@";
                ws.Column(4).Style.NumberFormat.Format = "@";

                // Örnek satırlar
                ws.Cell(2, 1).SetValue("8690000000001");
                ws.Cell(2, 2).SetValue("Örnek Süt 1 L");
                ws.Cell(2, 3).SetValue("A1");
                // Sample SKT dates are relative to today, 10 and 4 days ahead. They are written as
                // dd.MM.yyyy strings, the first format ParseDate tries, so the sample rows import
                // as they stand.
                ws.Cell(2, 4).SetValue(DateTime.Today.AddDays(10).ToString("dd.MM.yyyy"));

                ws.Cell(3, 1).SetValue("8690000000002");
                ws.Cell(3, 2).SetValue("Örnek Yoğurt 500 g");
                ws.Cell(3, 3).SetValue("B3");
                ws.Cell(3, 4).SetValue(DateTime.Today.AddDays(4).ToString("dd.MM.yyyy"));

                ws.SheetView.FreezeRows(1);
                ws.Columns().AdjustToContents();

                // İkinci sayfa: kısa açıklama
                var info = wb.Worksheets.Add("Açıklama");
                string[] sat =
                {
                    "TOPLU ÜRÜN YÜKLEME KILAVUZU",
                    "",
                    "1) Verilerinizi SADECE 'Urunler' sayfasına yazın.",
                    "2) 1. satır başlık satırıdır, silmeyin veya değiştirmeyin.",
                    "3) Örnek satırları (2. ve 3. satır) silip kendi ürünlerinizi yazın.",
                    "4) Sütun sırası: A=Barkod, B=Ürün Adı, C=Raf No, D=SKT Tarihi",
                    "5) SKT Tarihi GG.AA.YYYY biçiminde olmalıdır. Örnek: 15.08.2026",
                    "6) Ürün Adı ve SKT Tarihi zorunludur; boş olan satırlar atlanır.",
                    "7) Barkod ve Raf No boş bırakılabilir.",
                    "",
                    "ÖNEMLİ: Dosyayı kaydettikten sonra EXCEL'İ KAPATIN.",
                    "Dosya Excel'de açıkken program okuyamayabilir.",
                    "",
                    "Yükleme: Programda 'Tüm Ürünler' sekmesi -> 'Excel'den Yükle'"
                };
                for (int i = 0; i < sat.Length; i++)
                {
                    var cell = info.Cell(i + 1, 1);
                    cell.SetValue(sat[i]);
                    // Only the title line is enlarged and bold.
                    if (i == 0) { cell.Style.Font.Bold = true; cell.Style.Font.FontSize = 14; }
                }
                // A fixed width is set instead of AdjustToContents.
                info.Column(1).Width = 80;

                wb.SaveAs(dosyaYolu);
            }
        }

        // ══════════ İÇERİ AKTARMA (toplu yükleme) ══════════
        public class IceriAktarSonuc
        {
            /// <summary>
            /// Rows that passed validation. The name is cut to 200 characters, and the SKT is kept
            /// exactly as read from the cell, so a slash- or dash-separated text date keeps its
            /// separators.
            /// </summary>
            public List<(string Barkod, string Ad, string Raf, string Skt)> Eklenecek = new();
            /// <summary>
            /// One message per skipped row or per problem that stops the import; such a problem
            /// returns early and leaves Eklenecek empty or partial.
            /// </summary>
            public List<string> Hatalar = new();
            /// <summary>
            /// Counts the non-blank rows examined, including rejected ones, so OkunanSatir minus
            /// Eklenecek.Count is the number of skipped rows.
            /// </summary>
            public int OkunanSatir;
        }

        // Açık tutulan bir Excel dosyası OpenXML erişiminde "başka bir işlem kullanıyor"
        // hatası verir (IO 0x80070020). Önce dosyayı paylaşımlı kopyalayıp sonra temp'ten açıyoruz.
        public static IceriAktarSonuc IceriAktar(string dosyaYolu)
        {
            var sonuc = new IceriAktarSonuc();
            // A missing file returns at once with one error and an empty list, without throwing.
            if (!File.Exists(dosyaYolu)) { sonuc.Hatalar.Add("Dosya bulunamadı: " + dosyaYolu); return sonuc; }

            string ext = Path.GetExtension(dosyaYolu).ToLowerInvariant();
            // Only .xls is refused by name. Any other extension goes on to ClosedXML, and a
            // failure there lands in the general catch below.
            if (ext == ".xls")
            {
                sonuc.Hatalar.Add("Eski Excel biçimi (.xls) desteklenmiyor. Dosyayı Excel'de açıp 'Farklı Kaydet' ile .xlsx olarak kaydedin.");
                return sonuc;
            }

            // Kilidi aşmak için paylaşımlı kopya al
            string tempDosya = Path.Combine(Path.GetTempPath(), "skt_import_" + Guid.NewGuid().ToString("N") + ext);
            try
            {
                KopyalaKilitliOlsaBile(dosyaYolu, tempDosya);
            }
            catch (IOException)
            {
                // Reaching here means the copy failed even with shared access, for example because
                // another process opened the file without allowing reads.
                sonuc.Hatalar.Add("Dosya okunamadı çünkü başka bir program tarafından kullanılıyor. Lütfen dosyayı Excel'de kapatıp tekrar deneyin.");
                return sonuc;
            }
            catch (UnauthorizedAccessException)
            {
                sonuc.Hatalar.Add("Dosyaya erişim izniniz yok. Dosyayı Masaüstü gibi bir klasöre kopyalayıp deneyin.");
                return sonuc;
            }

            try
            {
                // The workbook is opened from the copy, so the user's file is not held open while
                // it is parsed.
                using var wb = new XLWorkbook(tempDosya);
                // "Urunler" sayfasını bul, yoksa ilk sayfayı kullan
                var ws = wb.Worksheets.FirstOrDefault(w =>
                             w.Name.Equals("Urunler", StringComparison.OrdinalIgnoreCase) ||
                             w.Name.Equals("Ürünler", StringComparison.OrdinalIgnoreCase))
                         ?? wb.Worksheet(1);

                // LastRowUsed is null for a sheet with no used cells. The early return still
                // passes through finally, so the temp copy is deleted.
                var lastRow = ws.LastRowUsed();
                if (lastRow == null) { sonuc.Hatalar.Add("Sayfada hiç veri bulunamadı."); return sonuc; }
                int toplamSatir = lastRow.RowNumber();

                // Sütunları BAŞLIĞA göre bul; bulunamazsa varsayılan (A,B,C,D) geçerli
                int colBarkod = 1, colAd = 2, colRaf = 3, colSkt = 4;
                // Roles whose header cannot be matched keep the A–D defaults set on the line
                // above.
                BasliklariBul(ws, ref colBarkod, ref colAd, ref colRaf, ref colSkt);

                // Row 1 is the header, so data runs from row 2 to the last used row. The row
                // numbers in error messages are these sheet rows.
                for (int row = 2; row <= toplamSatir; row++)
                {
                    string barkod = HucreMetni(ws.Cell(row, colBarkod));
                    string ad     = HucreMetni(ws.Cell(row, colAd));
                    string raf    = HucreMetni(ws.Cell(row, colRaf));
                    string skt    = HucreTarihi(ws.Cell(row, colSkt));

                    // Wholly blank rows, such as gaps between filled rows, are skipped silently
                    // and are not counted in OkunanSatir.
                    bool tumuBos = string.IsNullOrWhiteSpace(barkod) && string.IsNullOrWhiteSpace(ad)
                                   && string.IsNullOrWhiteSpace(raf) && string.IsNullOrWhiteSpace(skt);
                    if (tumuBos) continue;

                    sonuc.OkunanSatir++;

                    // The name is checked before the date, so a row missing both reports only the
                    // missing name.
                    if (string.IsNullOrWhiteSpace(ad))
                    {
                        sonuc.Hatalar.Add($"Satır {row}: Ürün adı boş — atlandı.");
                        continue;
                    }
                    // The formats are exact, so a text date with a single-digit day or month fails
                    // here. A serial number outside HucreTarihi's date range also arrives here as
                    // plain digits and is rejected.
                    if (!Helpers.ParseDate(skt).HasValue)
                    {
                        string shown = string.IsNullOrWhiteSpace(skt) ? "boş" : skt;
                        sonuc.Hatalar.Add($"Satır {row}: SKT tarihi okunamadı ({shown}) — atlandı.");
                        continue;
                    }

                    // Longer names are cut without any message.
                    if (ad.Length > 200) ad = ad.Substring(0, 200);
                    sonuc.Eklenecek.Add((barkod, ad, raf, skt));
                }
            }
            catch (Exception ex)
            {
                // Eklenecek keeps rows added before the exception, so callers see partial results
                // alongside this error.
                sonuc.Hatalar.Add("Excel dosyası açılamadı: " + ex.Message +
                    "\nDosyanın bozuk olmadığından ve gerçek bir .xlsx olduğundan emin olun.");
            }
            finally
            {
                // Cleanup errors are ignored, so a temp file that cannot be deleted does not
                // replace the import result.
                try { if (File.Exists(tempDosya)) File.Delete(tempDosya); } catch { }
            }

            return sonuc;
        }

        // Dosyayı paylaşımlı açarak kopyalar; başka bir süreç tutsa da alır.
        private static void KopyalaKilitliOlsaBile(string kaynak, string hedef)
        {
            // Sharing ReadWrite and Delete lets this open succeed while another process has the
            // file open for writing. It still throws IOException if that process denied read
            // sharing.
            using (var src = new FileStream(kaynak, FileMode.Open, FileAccess.Read,
                                            FileShare.ReadWrite | FileShare.Delete))
            using (var dst = new FileStream(hedef, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // A byte-for-byte copy; FileMode.Create on the target truncates any file already
                // at that path.
                src.CopyTo(dst);
            }
        }

        // --- Yardımcılar ---

        // 1. satırdaki başlıklara göre Barkod/Ad/Raf/Skt sütun indekslerini bulur.
        private static void BasliklariBul(IXLWorksheet ws, ref int colBarkod, ref int colAd, ref int colRaf, ref int colSkt)
        {
            try
            {
                var headerRow = ws.Row(1);
                // LastColumnUsed is null on an empty sheet, which gives 4 here and makes bos 5.
                int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 4;
                // The first empty column past the last used one, for roles whose default column a
                // found header takes (see below).
                int bos = lastCol + 1;
                // The scan stops at column 30, but bos was computed before this cap, so it still
                // lies past every used column.
                if (lastCol > 30) lastCol = 30;

                // Zero means "not found"; columns are 1-based, so 0 is never a real column.
                int fBarkod = 0, fAd = 0, fRaf = 0, fSkt = 0, fSktAlt = 0;

                for (int c = 1; c <= lastCol; c++)
                {
                    string h = Sadelestir(headerRow.Cell(c).GetString());
                    if (string.IsNullOrWhiteSpace(h)) continue;

                    bool eklenme = h.Contains("eklenme") || h.Contains("kayit"); // "Eklenme Tarihi" SKT değil

                    // The else-if order sets the priority. Each header fills at most one role,
                    // checked as barkod, raf, SKT, name and then the fallback date, so "Ürün
                    // Barkodu" becomes Barkod rather than the name. The == 0 checks keep each
                    // role's first match.
                    if (fBarkod == 0 && h.Contains("barkod"))
                    {
                        fBarkod = c;
                    }
                    else if (fRaf == 0 && h.Contains("raf"))
                    {
                        fRaf = c;
                    }
                    else if (fSkt == 0 && !eklenme && (h.Contains("skt") || h.Contains("son kullanma") || h.Contains("mia")))
                    {
                        fSkt = c;
                    }
                    else if (fAd == 0 && (h.Contains("urun") || h == "ad" || h.Contains("aciklama") || h.Contains("mal") || h.Contains("stok")))
                    {
                        fAd = c;
                    }
                    else if (fSktAlt == 0 && !eklenme && h.Contains("tarih"))
                    {
                        fSktAlt = c; // "Tarih" geçen ama eklenme değil -> SKT olabilir
                    }
                }

                // SKT bulunamadıysa en iyi tarih sütununu kullan
                if (fSkt == 0 && fSktAlt != 0) fSkt = fSktAlt;

                // Found roles override the defaults; a role left on a default column that a found
                // header gives to another role reads an empty column past the last one instead,
                // e.g. a found name in column 1 is not read again as the default Barkod column 1.
                int[] bulunan = { fBarkod, fAd, fRaf, fSkt };
                // Example: headers "Ürün Adı", "Barkod", "SKT Tarihi" give fAd 1, fBarkod 2, fSkt
                // 3 and fRaf 0. The default colRaf 3 is taken by SKT, so Raf moves to column 4,
                // which is bos and empty, and every row reads an empty Raf.
                if (fBarkod != 0) colBarkod = fBarkod; else if (bulunan.Contains(colBarkod)) colBarkod = bos;
                if (fAd != 0) colAd = fAd; else if (bulunan.Contains(colAd)) colAd = bos;
                if (fRaf != 0) colRaf = fRaf; else if (bulunan.Contains(colRaf)) colRaf = bos;
                if (fSkt != 0) colSkt = fSkt; else if (bulunan.Contains(colSkt)) colSkt = bos;
            }
            catch
            {
                // Başlık okunamazsa varsayılan sütunlar kullanılır
            }
        }

        /// <summary>
        /// Lower-cases the header and folds Turkish letters to ASCII so it can be compared with
        /// plain words; "Ürün Adı" becomes "urun adi". An i followed by a combining dot is also
        /// turned into a plain i.
        /// </summary>
        private static string Sadelestir(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Trim().ToLowerInvariant()
                    .Replace("ü", "u").Replace("ı", "i").Replace("i̇", "i")
                    .Replace("ö", "o").Replace("ş", "s").Replace("ç", "c").Replace("ğ", "g");
        }

        // Genel hücre metni
        private static string HucreMetni(IXLCell cell)
        {
            try
            {
                // Empty cells and read failures both give "".
                if (cell == null || cell.IsEmpty()) return "";
                if (cell.DataType == XLDataType.Number)
                    return cell.GetDouble().ToString("0.############");
                if (cell.DataType == XLDataType.DateTime)
                    return cell.GetDateTime().ToString("dd.MM.yyyy");
                return cell.GetString().Trim();
            }
            catch { return ""; }
        }

        // SKT hücresi — tarih/sayı/metin olabilir
        private static string HucreTarihi(IXLCell cell)
        {
            try
            {
                if (cell == null || cell.IsEmpty()) return "";

                // Gerçek tarih hücresi
                if (cell.DataType == XLDataType.DateTime)
                    return cell.GetDateTime().ToString("dd.MM.yyyy");

                // Sayı olarak saklanmış tarih (Excel seri no)
                if (cell.DataType == XLDataType.Number)
                {
                    double d = cell.GetDouble();
                    // Only serials between 20000 and 80000 are treated as dates. Any other number
                    // is rounded to a whole value, for example 123 gives "123" and 12.7 gives
                    // "13", which ParseDate then rejects.
                    if (d > 20000 && d < 80000)
                        return DateTime.FromOADate(d).ToString("dd.MM.yyyy");
                    return d.ToString("0");
                }

                // Metin olarak tarih
                return cell.GetString().Trim();
            }
            catch { return ""; }
        }
    }
}
