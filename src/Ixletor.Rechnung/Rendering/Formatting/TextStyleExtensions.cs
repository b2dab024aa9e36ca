/*
 * Fluent helpers that let styling be chosen inline within a text chain.
 */
using QuestPDF.Fluent;

namespace Ixletor.Rechnung.Rendering.Formatting;

public static class TextStyleExtensions
{
    public static T StyleFromFunc<T>(this T text, Func<T, T> styleFunc) => styleFunc(text);

    /// <summary>
    /// False sets normal weight rather than leaving the weight unchanged.
    /// </summary>
    public static T Bold<T>(this T text, bool value) where T : TextSpanDescriptor
        => value ? text.Bold() : text.NormalWeight();
}
