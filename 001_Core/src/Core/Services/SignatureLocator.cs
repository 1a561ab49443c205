/*
 * Finds where a keyword is printed in a PDF so a signature box can be placed there.
 * FindKeywordInPdf scans pages from last to first and runs a fresh locator over each page's
 * content, then calls FinalizeSearch. During parsing, EventOccurred collects every non-blank glyph
 * with its box. FinalizeSearch joins those glyphs into one string, matches the keywords and merges
 * the matched glyph boxes into one rectangle on position.
 */
using Core.Models;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace Core.Services;

public class SignatureLocator : IEventListener
{
    readonly List<string> _keywords;
    bool _found;

    public SignatureLocator(string keyword) : this(new[] { keyword }) { }

    private readonly List<CharWithRect> _chars = new();

    /// <summary>
    /// Filled by FinalizeSearch. Rect stays null when nothing matched, which is how callers detect
    /// a miss, and Page is set only by FindKeywordInPdf.
    /// </summary>
    public SignaturePosition position = new SignaturePosition();

    public SignatureLocator(IEnumerable<string> keywords)
    {
        _keywords = keywords.Select(k => k.Normalize(NormalizationForm.FormC)).ToList();
    }

    /// <summary>
    /// Returns the match on the highest-numbered page that holds the keyword, or null when no page
    /// does. A new locator per page keeps glyphs from one page out of the next.
    /// </summary>
    public static SignaturePosition? FindKeywordInPdf(Stream pdf, string keyword)
    {
        using PdfReader reader = new PdfReader(pdf);
        // The caller's stream stays open, so it can be rewound and read again.
        reader.SetCloseStream(false);
        using PdfDocument pdfDoc = new PdfDocument(reader);

        for (int i = pdfDoc.GetNumberOfPages(); i >= 1; i--) // Iterate trang cuối trước
        {
            PdfPage page = pdfDoc.GetPage(i);
            SignatureLocator locator = new SignatureLocator(keyword);
            new PdfCanvasProcessor(locator).ProcessPageContent(page);
            locator.FinalizeSearch();

            if (locator.position?.Rect != null)
            {
                locator.position.Page = i;
                return locator.position;
            }
        }
        return null;
    }


    /// <summary>
    /// Same search for several keywords. On each page they are tried in the given order, so the
    /// first listed keyword that occurs wins, even if another appears earlier in the text.
    /// </summary>
    public static SignaturePosition? FindKeywordInPdf(Stream pdf, string[] keywords)
    {
        using PdfReader reader = new PdfReader(pdf);
        // The caller's stream stays open, so it can be rewound and read again.
        reader.SetCloseStream(false);
        using PdfDocument pdfDoc = new PdfDocument(reader);

        for (int i = pdfDoc.GetNumberOfPages(); i >= 1; i--) // Iterate trang cuối trước
        {
            PdfPage page = pdfDoc.GetPage(i);
            SignatureLocator locator = new SignatureLocator(keywords);
            new PdfCanvasProcessor(locator).ProcessPageContent(page);
            locator.FinalizeSearch();

            if (locator.position?.Rect != null)
            {
                locator.position.Page = i;
                return locator.position;
            }
        }
        return null;
    }

    /// <summary>
    /// Each glyph is stored as its own entry with whitespace dropped, so the collected text has no
    /// spaces. That is why FinalizeSearch strips spaces from keywords before matching.
    /// </summary>
    public void EventOccurred(IEventData data, EventType type)
    {
        if (_found) return;
        if (type != EventType.RENDER_TEXT) return;

        var renderInfo = (TextRenderInfo)data;

        foreach (TextRenderInfo charInfo in renderInfo.GetCharacterRenderInfos())
        {
            var text = charInfo.GetText()?.Normalize(NormalizationForm.FormC);
            if (string.IsNullOrWhiteSpace(text)) continue;

            // The box comes from the glyph's baseline, so for horizontal text its height is zero
            // and the merged rectangle is a thin strip along the baseline.
            var baseline = charInfo.GetBaseline().GetBoundingRectangle();
            _chars.Add(new CharWithRect
            {
                Char = text,
                Rect = new Rectangle(baseline.GetX(), baseline.GetY(), baseline.GetWidth(), baseline.GetHeight())
            });
        }
    }

    public static Rectangle AdjustRectangle(Rectangle rect, float offsetX = 0, float offsetY = 0, float extraWidth = 0, float extraHeight = 0)
    {
        return new Rectangle(
            rect.GetX() + offsetX,
            rect.GetY() + offsetY,
            rect.GetWidth() + extraWidth,
            rect.GetHeight() + extraHeight
        );
    }

    public ICollection<EventType> GetSupportedEvents() => new HashSet<EventType> { EventType.RENDER_TEXT };

    public void FinalizeSearch()
    {
        if (_found) return;
        string allText = string.Concat(_chars.Select(c => c.Char));
        // The glyph each character of allText came from; a ligature gives several characters.
        var glyphOf = _chars.SelectMany((c, n) => c.Char.Select(_ => n)).ToList();

        foreach (var keyword in _keywords)
        {
            var normalizedKeyword = keyword.Replace(" ", string.Empty);
            var idx = allText.IndexOf(normalizedKeyword, StringComparison.InvariantCultureIgnoreCase);
            // The match's first and last characters are mapped back to their glyphs, and the bound
            // check keeps the mapping inside allText. Example: glyphs spanning x 100–110 and
            // 110–120 on baseline y 500 give a rectangle at (100, 500) with width 20 and height 0.
            if (idx >= 0 && idx + normalizedKeyword.Length <= glyphOf.Count)
            {
                int first = glyphOf[idx], last = glyphOf[idx + normalizedKeyword.Length - 1];
                var rects = _chars.Skip(first).Take(last - first + 1).Select(x => x.Rect).ToList();
                float minX = rects.Min(r => r.GetX());
                float minY = rects.Min(r => r.GetY());
                float maxX = rects.Max(r => r.GetX() + r.GetWidth());
                float maxY = rects.Max(r => r.GetY() + r.GetHeight());

                position.Rect = new Rectangle(minX, minY, maxX - minX, maxY - minY);
                position.FoundText = keyword;
                _found = true;
                break;
            }
        }
    }


    private class CharWithRect
    {
        public string Char { get; set; }
        public Rectangle Rect { get; set; }
    }
}
