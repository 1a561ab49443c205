/*
 * Draws a caption under a stamp image and returns the result as PNG bytes. Everything is drawn at
 * 2.5 times the source size: the image is enlarged, the font size is multiplied, and WrapText
 * wraps the text greedily to a scaled width 20 pixels wider than the image. The output is a
 * transparent square canvas large enough for the enlarged image and the caption below it.
 */
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Application.Common.Utilities
{
    public static class ImageTextHelper
    {
        public static byte[] AddTextBelowImage(byte[] imageBytes, string text, string fontName = "Times New Roman", float fontSize = 6f)
        {
            using (var original = Image.Load<Rgba32>(imageBytes))
            {
                // At the default size of 6 the font is created at 15. The same 2.5 factor is
                // applied wherever a source dimension is used.
                var scaledFont = SystemFonts.CreateFont(fontName, fontSize * 2.5f);
                // Wrap width is 20px wider than the image
                float maxWidth = original.Width + 20;
                var wrappedText = WrapText(text, scaledFont, maxWidth * 2.5f);
                var textOptions = new TextOptions(scaledFont)
                {
                    WrappingLength = maxWidth * 2.5f,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top
                };

                FontRectangle bounds = TextMeasurer.MeasureSize(wrappedText, textOptions);
                int padding = 10;

                // For a 100x40 image with 30 pixels of text: 40*2.5 + 30 + 20 = 150, and the side
                // is max(250, 150) = 250, so the enlarged 250x100 image sets the width and the
                // caption fits below it. A caption wider than the enlarged image widens the side.
                int contentHeight = (int)(original.Height * 2.5f + bounds.Height + padding * 2);

                // The caption's own width is measured without the centring, which shifts the
                // measured box.
                int captionWidth = (int)Math.Ceiling(TextMeasurer.MeasureSize(wrappedText, new TextOptions(scaledFont)).Width);
                int finalSize = Math.Max(Math.Max((int)(original.Width * 2.5f), captionWidth), contentHeight);

                using (var result = new Image<Rgba32>(finalSize, finalSize))
                {
                    result.Mutate(ctx =>
                    {
                        ctx.Clear(Color.Transparent);

                        // Centers the enlarged image horizontally; x is 0 whenever the image width
                        // decides the square size.
                        int x = (finalSize - (int)(original.Width * 2.5f)) / 2;
                        using (var enlarged = original.Clone(o => o.Resize((int)(original.Width * 2.5f), (int)(original.Height * 2.5f))))
                            ctx.DrawImage(enlarged, new Point(x, 0), 1f);

                        float textX = finalSize / 2f;
                        // The caption is centered on the canvas midline and starts padding pixels
                        // below the enlarged image.
                        float textY = original.Height * 2.5f + padding;

                        ctx.DrawText(new RichTextOptions(scaledFont)
                        {
                            Origin = new System.Numerics.Vector2(textX, textY),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            WrappingLength = maxWidth * 2.5f
                        }, wrappedText, Color.Black);
                    });

                    using (var ms = new MemoryStream())
                    {
                        result.Save(ms, new PngEncoder());
                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Words are added to a line while its measured width stays within maxWidth. A word wider
        /// than the limit still gets its own line unbroken, and text with no words returns an empty
        /// string.
        /// </summary>
        private static string WrapText(string text, Font font, float maxWidth)
        {
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var lines = new List<string>();
            var current = string.Empty;

            foreach (var word in words)
            {
                string test = string.IsNullOrEmpty(current) ? word : current + " " + word;
                float width = TextMeasurer.MeasureSize(test, new TextOptions(font)).Width;

                if (width > maxWidth)
                {
                    if (!string.IsNullOrEmpty(current))
                        lines.Add(current);
                    current = word;
                }
                else
                {
                    current = test;
                }
            }

            if (!string.IsNullOrEmpty(current))
                lines.Add(current);

            return string.Join("\n", lines);
        }
    }
}
