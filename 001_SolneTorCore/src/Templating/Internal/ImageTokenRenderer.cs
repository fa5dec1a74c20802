/*
 * Replaces an {{image NAME}} token in a paragraph with an inline picture. Render gets the image
 * bytes from the options' image dictionary, either directly or through a string found at a data
 * path. It identifies the format with ImageSharp and works out the display size in EMU from the
 * token's mm attributes and the pixel ratio. It then asks the addImagePart callback to store the
 * bytes and return a relationship id, builds the DrawingML inline picture, strips the token text
 * through ParagraphMutator.Consume and appends the drawing to the anchor run. A missing,
 * undecodable, unsupported or badly sized image raises a SolneTorException before addImagePart is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Templating.Internal
{
    /// <summary>
    /// Inserts an {{image NAME}} token as an inline drawing.
    /// </summary>
    internal static class ImageTokenRenderer
    {
        private const long EmuPerMm = 36000; // 914,400 EMU per inch, 25.4 mm per inch → 36,000 EMU per mm

        /// <summary>
        /// touchedRuns collects the runs whose text Consume edits. The anchor run ends up holding
        /// the drawing, which IsEmpty counts as visible content, so a later RemoveEmptyRuns pass
        /// keeps that run.
        /// </summary>
        public static void Render(
            ParagraphCharMap map,
            TemplateToken token,
            TemplateContext context,
            JsonElement scope,
            AddImagePart addImagePart,
            ISet<Run> touchedRuns,
            ref int nextDrawingId)
        {
            string nameExpr = token.ImageName!;
            byte[]? bytes = ResolveImage(nameExpr, scope, context, out var resolvedVia);
            // An empty byte array is treated the same as no match.
            if (bytes is null || bytes.Length == 0)
            {
                throw new SolneTorException(
                    ErrorCodes.TemplateImageMissing,
                    ImageMissingMessage(nameExpr, resolvedVia, context));
            }

            using var ms = new MemoryStream(bytes);
            // Identify reads the dimensions and format without decoding the pixels; a null result
            // or format turns into ImageDecodeFailed.
            var info = Image.Identify(ms, out IImageFormat fmt);
            if (info is null || fmt is null)
            {
                throw new SolneTorException(
                    ErrorCodes.ImageDecodeFailed,
                    "Image '" + nameExpr + "' could not be decoded to determine its format.");
            }

            var (widthEmu, heightEmu) = ComputeExtents(info.Width, info.Height, token);

            // The format is checked before addImagePart runs, so an image in any format without a
            // matching part type never produces an orphan part.
            var partType = MapPartType(fmt.Name, nameExpr);

            // The callback owns part creation, and the relationship id it returns is what the
            // Blip's Embed attribute points to.
            string relationshipId = addImagePart(bytes, partType);

            // The counter is shared by reference across calls and is bumped before use: a counter
            // at 4 gives this picture id 5 and leaves 5 for the next call to bump.
            nextDrawingId++;
            var drawing = BuildDrawing(relationshipId, widthEmu, heightEmu, nextDrawingId, nameExpr);

            // A null insertText removes the token characters without inserting anything. The
            // returned run is the run of the token's first character, and the drawing is appended
            // as its last child, so text that followed the token inside that run now comes before
            // the picture.
            var paraRun = ParagraphMutator.Consume(map, token, null, touchedRuns);
            paraRun.AppendChild(drawing);
        }

        /// <summary>
        /// Resolves an image name: a key into <c>context.Options.Images</c>, else a data
        /// path (resolved against the each/if scope) whose string value is itself a name into <c>Images</c>.
        /// </summary>
        private static byte[]? ResolveImage(string name, JsonElement scope, TemplateContext context, out string? resolvedVia)
        {
            // resolvedVia stays null unless a string was found at the data path, which lets
            // ImageMissingMessage tell a direct miss from an indirect one.
            resolvedVia = null;
            var dict = context.Options.Images;
            // With no dictionary there is nothing to look up, so the data path is not tried
            // either.
            if (dict is null)
            {
                return null;
            }

            // A literal key wins over a data path with the same text; an empty entry falls through
            // to the path lookup.
            if (dict.TryGetValue(name, out var literal) && literal.Length > 0)
            {
                return literal;
            }

            var nameOrPath = PathExpression.Resolve(scope, name, true);
            // Only a JSON string at the path counts; a missing path or any other value kind gives
            // null and the direct-miss message.
            if (nameOrPath is not { ValueKind: JsonValueKind.String })
            {
                return null;
            }

            var indirected = nameOrPath.Value.GetString();
            if (string.IsNullOrEmpty(indirected))
            {
                return null;
            }

            resolvedVia = indirected;
            return dict.TryGetValue(indirected, out var bytes) && bytes.Length > 0 ? bytes : null;
        }

        private static string ImageMissingMessage(string name, string? resolvedVia, TemplateContext context)
        {
            // Keys are sorted case-insensitively, so the message lists the same names in the same
            // order every time.
            var keysText = context.Options.Images is null || context.Options.Images.Count == 0
                ? "(none supplied)"
                : "'" + string.Join("', '", System.Linq.Enumerable.OrderBy(context.Options.Images.Keys, k => k, StringComparer.OrdinalIgnoreCase)) + "'";
            return resolvedVia is null
                ? "Image '" + name + "' was not found. No entry named '" + name + "' was supplied, and no String value was found at data path '" + name + "'. Supplied image names: " + keysText
                : "Image '" + name + "' resolved, via indirection, to name '" + resolvedVia + "', which was not found. Supplied image names: " + keysText;
        }

        /// <summary>
        /// Computes drawing extents: explicit width/height attributes win; a single one keeps the aspect ratio.
        /// </summary>
        private static (long WidthEmu, long HeightEmu) ComputeExtents(int pixelWidth, int pixelHeight, TemplateToken token)
        {
            // Only the 'width' and 'height' attributes are read, each parsed from a value such as
            // '40mm'.
            var attrs = token.ImageAttributes ?? new Dictionary<string, string>();
            double? w = attrs.TryGetValue("width", out var ws) ? ParseMm(ws, token) : (double?)null;
            double? h = attrs.TryGetValue("height", out var hs) ? ParseMm(hs, token) : (double?)null;

            if (w is null && h is null)
            {
                throw new SolneTorException(
                    ErrorCodes.TemplateSyntaxError,
                    $"Token '{token.RawToken}' has neither a width nor a height, should be unreachable, the parser substitutes defaults.");
            }

            // aspect is pixel height over pixel width. Example: a 400 x 200 pixel image with width
            // 50mm gives aspect 0.5 and a height of 25mm, and height 25mm alone gives a width of
            // 50mm.
            double aspect = pixelHeight / (double)pixelWidth;
            double widthMm;
            double heightMm;
            // When both are given they are used as they are, so the picture is stretched if their
            // ratio differs from the pixel ratio.
            if (w is not null && h is not null)
            {
                widthMm = w.Value;
                heightMm = h.Value;
            }
            else if (w is not null)
            {
                widthMm = w.Value;
                heightMm = w.Value * aspect;
            }
            else
            {
                heightMm = h!.Value;
                widthMm = h.Value / aspect;
            }

            // Millimetres are multiplied by EmuPerMm and rounded to the nearest whole unit: 50mm
            // becomes 1,800,000 EMU and 25mm becomes 900,000.
            long widthEmu = (long)Math.Round(widthMm * EmuPerMm);
            long heightEmu = (long)Math.Round(heightMm * EmuPerMm);
            return (widthEmu, heightEmu);
        }

        /// <summary>
        /// Returns the number before the 'mm' suffix, so '12.5mm' gives 12.5.
        /// </summary>
        private static double ParseMm(string raw, TemplateToken token)
        {
            // The suffix test ignores case, so '10MM' passes.
            if (!raw.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
            {
                throw new SolneTorException(
                    ErrorCodes.TemplateSyntaxError,
                    $"Token '{token.RawToken}': unit '{raw}' is not a valid length, only millimetres 'mm' is supported.");
            }

            string number = raw.Substring(0, raw.Length - 2);
            // Invariant parsing with NumberStyles.Float accepts a dot decimal point and an
            // exponent but no thousands separator, so '12,5mm' is rejected; zero and negative
            // lengths are rejected as well.
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || v <= 0)
            {
                throw new SolneTorException(
                    ErrorCodes.TemplateSyntaxError,
                    $"Token '{token.RawToken}': '{raw}' is not a positive number followed by 'mm'.");
            }

            return v;
        }

        private static PartTypeInfo MapPartType(string formatName, string imageName)
        {
            // The detected format name is upper-cased and compared against the five formats that
            // have an ImagePartType here; any other format throws ImageDecodeFailed.
            var upper = formatName.ToUpperInvariant();
            return upper switch
            {
                "PNG" => ImagePartType.Png,
                "JPEG" => ImagePartType.Jpeg,
                "GIF" => ImagePartType.Gif,
                "BMP" => ImagePartType.Bmp,
                "TIFF" => ImagePartType.Tiff,
                _ => throw new SolneTorException(
                    ErrorCodes.ImageDecodeFailed,
                    "Image '" + imageName + "' decodes with format '" + formatName + "', which is not embeddable."),
            };
        }

        /// <summary>
        /// Builds an inline <c>w:drawing</c> for a picture of the given size.
        /// </summary>
        private static Drawing BuildDrawing(string relationshipId, long widthEmu, long heightEmu, int drawingId, string name)
        {
            // The size is written twice, in the inline Extent and in the shape's Transform2D
            // Extents, with the same EMU values. The id and name are likewise repeated in
            // DocProperties and in the picture's non-visual properties. The GraphicData Uri names
            // the DrawingML picture namespace that marks the graphic as holding a picture.
            var inline = new DW.Inline(
                new DW.Extent { Cx = widthEmu, Cy = heightEmu },
                new DW.EffectExtent
                {
                    LeftEdge = 0,
                    TopEdge = 0,
                    RightEdge = 0,
                    BottomEdge = 0
                },
                new DW.DocProperties
                {
                    Id = (uint)drawingId,
                    Name = name,
                },
                new DW.NonVisualGraphicFrameDrawingProperties(
                    new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(
                    new A.GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = (uint)drawingId, Name = name },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(
                                new A.Blip { Embed = relationshipId },
                                new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(
                                    new A.Offset { X = 0, Y = 0 },
                                    new A.Extents { Cx = widthEmu, Cy = heightEmu }),
                                new A.PresetGeometry(new A.AdjustValueList())
                                { Preset = A.ShapeTypeValues.Rectangle }))
                    )
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }
                )
            )
            {
                // Zero distances add no gap between the picture and the surrounding text.
                DistanceFromTop = 0,
                DistanceFromBottom = 0,
                DistanceFromLeft = 0,
                DistanceFromRight = 0
            };

            // The inline is wrapped in a w:drawing so that it can be appended as a child of a run.
            return new Drawing(inline);
        }
    }
}
