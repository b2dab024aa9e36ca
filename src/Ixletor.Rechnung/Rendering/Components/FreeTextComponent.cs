/*
 * Renders free text as one padded column item per line, after a top gap that separates it from the
 * content above.
 */
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace Ixletor.Rechnung.Rendering.Components;

public static class FreeTextComponent
{
    public static void Compose(IContainer container, string text)
    {
        // Null or empty text adds nothing, not even the top padding.
        if (string.IsNullOrEmpty(text))
            return;

        // Turning CRLF into LF first keeps a stray '\r' out of the split lines.
        var normalisedLineEndings = text.Replace("\r\n", "\n");
        var lines = normalisedLineEndings.Split('\n');

        container.PaddingTop(0.5f, Unit.Centimetre)
            .Column(column =>
            {
                foreach (var line in lines)
                {
                    column.Item().PaddingTop(0.1f, Unit.Centimetre).Text(line);
                }
            });
    }
}
