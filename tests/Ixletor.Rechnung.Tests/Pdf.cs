using System.IO.Compression;
using UglyToad.PdfPig;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace Ixletor.Rechnung.Tests;

internal static class Pdf
{
    /// <summary>The words of all pages, in reading order, one page a line.</summary>
    public static string Text(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return string.Join("\n", document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(w => w.Text))));
    }

    public static byte[] Read(ZipArchiveEntry entry)
    {
        using var stream = new MemoryStream();
        entry.Open().CopyTo(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Reads the QR code back from the filled rectangles of the last page whose sides are whole
    /// modules (the smallest filled square; table rules are thinner and not square), or null when
    /// there are none.
    /// </summary>
    public static string? QrText(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        var filled = document.GetPages().Last().Paths
            .Where(p => p.IsFilled && p.Count == 1).Select(p => p.GetBoundingRectangle()!.Value).ToList();
        var modules = filled.Where(r => Math.Abs(r.Width - r.Height) < 0.01).Select(r => r.Width).ToList();
        if (modules.Count == 0)
            return null;

        double module = modules.Min();
        bool Whole(double side) => Math.Abs(side / module - Math.Round(side / module)) < 0.01;
        var squares = filled.Where(r => Whole(r.Width) && Whole(r.Height)).ToList();
        double left = squares.Min(r => r.Left), top = squares.Max(r => r.Top);
        var matrix = new BitMatrix((int)Math.Round((squares.Max(r => r.Right) - left) / module));
        foreach (var square in squares)
            for (double x = square.Left; x < square.Right - module / 2; x += module)
                for (double y = square.Top; y > square.Bottom + module / 2; y -= module)
                    matrix[(int)Math.Round((x - left) / module), (int)Math.Round((top - y) / module)] = true;
        return new Decoder().decode(matrix, null)?.Text;
    }
}
