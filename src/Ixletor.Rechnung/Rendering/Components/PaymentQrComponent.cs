/*
 * Renders a payment QR code beside a rotated caption. EpcQrPayload.Build turns the recipient,
 * amount and invoice number into the payload text. ZXing encodes that text as an SVG string, and
 * QuestPDF places the SVG inside the style's border next to the caption.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering.Formatting;
using Ixletor.Rechnung.Reporting;
using ZXing;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Ixletor.Rechnung.Rendering.Components;

/// <summary>
/// EPC payment QR code rendered as SVG via ZXing and displayed inside a
/// bordered box with a rotated caption beside it.
/// </summary>
public static class PaymentQrComponent
{
    private const float SizeCentimetres = 2.5f;
    private const string CaptionText = "Zahlen mit Code";

    public static void Compose(
        IContainer container,
        PaymentRecipientReportModel recipient,
        decimal amount,
        string invoiceNumber,
        InvoiceDoc.QrCodeStyle qrCodeStyle)
    {
        // A new writer is built on every call. The 256-pixel size only sets the SVG's own
        // coordinate space, because the image is later scaled to a fixed 2.5 cm width. The zero
        // margin lets the style's border sit directly around the code.
        var qrWriter = new BarcodeWriterSvg
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions
            {
                Width = 256,
                Height = 256,
                Margin = 0,
                CharacterSet = "UTF-8",
                ErrorCorrection = ErrorCorrectionLevel.M
            }
        };

        var payload = EpcQrPayload.Build(recipient, amount, invoiceNumber);
        string svg = qrWriter.Write(payload).Content;

        container.Row(row =>
        {
            row.AutoItem()
                .Element(qrCodeStyle.BorderStyle)
                .Width(SizeCentimetres, Unit.Centimetre)
                .Svg(svg)
                .FitWidth();

            // The caption is rotated a quarter turn counterclockwise, sits 0.1 cm from the code,
            // and is centred along the code's height.
            row.AutoItem()
                .PaddingLeft(0.1f, Unit.Centimetre)
                .RotateLayoutCounterclockwise()
                .AlignCenter()
                .AlignMiddle()
                .Text(CaptionText).StyleFromFunc(qrCodeStyle.LabelStyle);
        });
    }
}
