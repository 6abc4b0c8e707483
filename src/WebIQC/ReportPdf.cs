/*
 * Lays out a PDF report from top to bottom. Title, Text, Table and Image each draw at the shared y
 * cursor on the current page and then advance it. Before drawing, each calls Need, which starts a
 * new page with y back at 40 when the element would pass 40 points above the bottom edge. Output
 * therefore appears in call order, and ToArray saves all pages drawn so far.
 */
using System;
using System.IO;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

namespace GalvoZa.WebIQC
{
    /// <summary>
    /// PDF报告：标题、文字、表格、图片，逐页向下排
    /// </summary>
    internal sealed class ReportPdf
    {
        private const string FontFamily = "AR PL SungtiL GB";
        private readonly PdfDocument doc = new PdfDocument();
        private readonly XFont font = new XFont(FontFamily, 9), bold = new XFont(FontFamily, 14);
        private XGraphics g;
        private PdfPage page;
        private double y;

        /// <summary>
        /// PdfSharpCore needs an image backend before XImage.FromFile in Image can load a file. The
        /// null check keeps any backend already set elsewhere.
        /// </summary>
        static ReportPdf()
        {
            if (ImageSource.ImageSourceImpl == null) ImageSource.ImageSourceImpl = new ImageSharpImageSource<Rgba32>();
        }

        public ReportPdf()
        {
            NewPage();
        }

        private void NewPage()
        {
            page = doc.AddPage();
            g = XGraphics.FromPdfPage(page);
            y = 40;
        }

        private void Need(double height)
        {
            if (y + height > page.Height - 40) NewPage();
        }

        public void Title(string text)
        {
            Need(30);
            g.DrawString(text, bold, XBrushes.Black, new XRect(0, y, page.Width, 24), XStringFormats.Center);
            y += 30;
        }

        public void Text(string text)
        {
            Need(16);
            g.DrawString(text, font, XBrushes.Black, 40, y + 10);
            y += 16;
        }

        /// <summary>
        /// 表格：表头与各行单元格
        /// </summary>
        public void Table(string[] heads, System.Collections.Generic.IEnumerable<string[]> rows)
        {
            // Columns share the width between the 40-point side margins evenly by header count.
            // For example, a 595-point page with 5 heads gives (595-80)/5 = 103 points per column.
            // Each row calls Need itself, so a long table breaks across pages between rows.
            double w = (page.Width - 80) / heads.Length;
            Action<string[]> line = cells =>
            {
                Need(16);
                for (int i = 0; i < cells.Length; i++)
                {
                    g.DrawRectangle(XPens.Gray, 40 + i * w, y, w, 16);
                    g.DrawString(cells[i] ?? "", font, XBrushes.Black, new XRect(42 + i * w, y, w - 4, 16), XStringFormats.CenterLeft);
                }
                y += 16;
            };
            line(heads);
            foreach (string[] r in rows) line(r);
            y += 8;
        }

        public void Image(string path)
        {
            XImage img = XImage.FromFile(path);
            // An image is drawn at its pixel width in points and shrunk only when it is wider than
            // the margins. Its height is scaled to keep the aspect ratio: 1000x500 pixels on a
            // 595-point page gives 515 by 257.5.
            double w = Math.Min(page.Width - 80, img.PixelWidth), h = w * img.PixelHeight / img.PixelWidth;
            Need(h);
            g.DrawImage(img, 40, y, w, h);
            y += h + 8;
        }

        public byte[] ToArray()
        {
            using (var ms = new MemoryStream())
            {
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }
    }
}
