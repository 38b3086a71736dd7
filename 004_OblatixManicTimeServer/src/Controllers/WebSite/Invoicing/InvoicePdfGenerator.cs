/*
 * Builds the invoice PDF with iTextSharp in three passes over byte arrays: WritePdf draws the
 * content on A4 pages, AddPageNumber copies those pages into a new document and stamps
 * "page/count" footers, and CreateMetadata sets the document info entries. Drawing uses absolute
 * PDF coordinates where y grows upward from the page bottom. Each section method takes the current
 * y and returns the y where the next section may start, so the header, items, totals and notes are
 * chained in that order. Any block that might overflow is first laid out with simulate set to true
 * to measure where it would end. If that is too close to the bottom, a new page is started before
 * the block is drawn for real.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Invoicing.Invoices;
using Paths = Oblatix.ManicTime.Shared.Paths;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Invoicing
{
    public static class InvoicePdfGenerator
    {
        /// <summary>
        /// Positions and sizes are PDF points (an A4 page is about 595 by 842). MaxX is the right
        /// end of every rule, and LastWritePosition is the lowest y a block may reach before it is
        /// moved to a new page.
        /// </summary>
        private const Single DefaultLineAfterMargin = 15;
        private const Single DefaultLineBeforeMargin = 8;
        private const Single DefaultItemsSpacing = 20;

        private const Single HeaderAfterLineMargin = DefaultLineAfterMargin;
        private const Single HeaderBeforeLineMargin = DefaultLineBeforeMargin;
        private const Single ItemsAfterLineMargin = DefaultLineAfterMargin;
        private const Single ItemsSpacing = DefaultItemsSpacing;
        private const Single ItemsBeforeLineMargin = DefaultLineBeforeMargin;
        private const Single TotalsAfterLineMargin = DefaultLineAfterMargin;
        private const Single TotalsItemsSpacing = DefaultItemsSpacing;
        private const Single TotalsBeforeLineMargin = DefaultLineBeforeMargin;
        private const Single LineAfterBilledToMargin = DefaultLineAfterMargin;
        private const Single DescriptionAndNotesMargin = 3;
        private const Int32 TextSize = 11;
        private const Single DescriptionMargin = 14;
        private const Single ItemNotesLineMaxLength = 440;
        private const Single NotesLineMaxLength = ItemNotesLineMaxLength;
        private const Single ItemNotesTextSize = 8;
        private const Single DefaultLineSpacing = 15;
        private const Single ItemNotesMargin = 10;
        private const Single MinX = 15;
        private const Single MinWriteX = 30;
        private const Single MaxX = 580;
        private const Single LastWritePosition = 90;
        private const Single ItemTagMaxLength = 200;
        private const Single ItemTaxMaxLength = 90;
        private const Single DescriptionAndTaxSameHeightAsNumbersMargin = 14;
        private const Single ItemTaxStartX = 210;
        /// <summary>
        /// 15 * 52 = 780 is the y where content resumes after a page break.
        /// </summary>
        private const Single DefaultTopMargin = 15 * 52;
        private const Single FromTopMargin = 815;
        private const Single StartTopMargin = 15 * 52;
        /// <summary>
        /// 780 - 15 * 6 = 690, the y of the first row of both the bill-to block and the invoice
        /// data column.
        /// </summary>
        private const Single StartBillToTopMargin = StartTopMargin - DefaultLineSpacing * 6;
        private const Single FromLeftMargin = 305;
        private const Single InvoiceDataNamesLeftMargin = FromLeftMargin;
        private const Single InvoiceDataValuesLeftMargin = FromLeftMargin + 170;
        private const Single BilledToLeftMargin = 45;
        private const Single AmountAndSubtotalLeftMargin = MaxX - 10;
        private const Single NotesAfterTotalsMargin = DefaultLineSpacing * 4;
        /// <summary>
        /// Header and item columns are right-aligned at x plus these offsets: with x = 30 the tax
        /// column ends at 330, quantity at 390, rate at 470 and amount at 570.
        /// </summary>
        private const Single ItemTaxHeaderAdditionalLeftMargin = 300;
        private const Single ItemQuantityAdditionalLeftMargin = ItemTaxHeaderAdditionalLeftMargin + 60;
        private const Single ItemRateAdditionalLeftMargin = ItemQuantityAdditionalLeftMargin + 80;
        private const Single ItemAmountAdditionalLeftMargin = ItemRateAdditionalLeftMargin + 100;

        /// <summary>
        /// Page numbers are added only after the whole document is written, because each footer
        /// needs the final page count. Metadata is applied last so that it is kept in the returned
        /// bytes.
        /// </summary>
        public static Byte[] CreatePdf(InvoicePdfViewModel invoicePdfViewModel)
        {
            var numberFormat = CreateNumberFormat(invoicePdfViewModel);

            var invoicePdf = WritePdf(invoicePdfViewModel, numberFormat);
            var invoicePdfWithPageNumbers = AddPageNumber(invoicePdf);
            var invoicePdfWithMetadata = CreateMetadata(invoicePdfWithPageNumbers);

            return invoicePdfWithMetadata;
        }

        /// <summary>
        /// Clones the invariant format because the shared instance is read-only. Plain numbers get
        /// no group separator, while currency amounts group with a space. For example, 1234.5 with
        /// two digits, "," as the separator and "€" as the symbol prints as "1 234,50 €" when the
        /// sign is on the right (pattern 3) and "€ 1 234,50" otherwise (pattern 2).
        /// </summary>
        private static NumberFormatInfo CreateNumberFormat(InvoicePdfViewModel invoice)
        {
            var amountTextFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            amountTextFormat.NumberGroupSeparator = String.Empty;
            amountTextFormat.NumberDecimalSeparator = invoice.DecimalSeparator;
            amountTextFormat.NumberDecimalDigits = invoice.Invoice.Currency.DecimalDigits;
            amountTextFormat.CurrencyDecimalSeparator = invoice.DecimalSeparator;
            amountTextFormat.CurrencyDecimalDigits = invoice.Invoice.Currency.DecimalDigits;
            amountTextFormat.CurrencyGroupSeparator = " ";
            amountTextFormat.CurrencySymbol = invoice.Invoice.Currency.Symbol;
            amountTextFormat.CurrencyPositivePattern = invoice.Invoice.CurrencySignPositionRight ? 3 : 2;
            amountTextFormat.CurrencyNegativePattern = invoice.Invoice.CurrencySignPositionRight ? 3 : 2;
            return amountTextFormat;
        }

        /// <summary>
        /// Re-reads the finished PDF and stamps it into a new stream with the Title, Author and
        /// Subject info entries replaced. The stamper must be closed before ToArray so that the
        /// output is complete. MemoryStream.ToArray still works after the stream is closed.
        /// </summary>
        private static Byte[] CreateMetadata(Byte[] pdf)
        {
            using (var outputStream = new MemoryStream())
            {
                var reader = new PdfReader(pdf);
                var stamp = new PdfStamper(reader, outputStream);
                var info = reader.Info;
                info["Title"] = "ManicTime Invoice";
                info["Author"] = "ManicTime";
                info["Subject"] = "ManicTime Invoice";
                stamp.MoreInfo = info;
                stamp.Close();

                reader.Close();
                outputStream.Close();

                return outputStream.ToArray();
            }
        }

        /// <summary>
        /// Loads the Roboto Light font from the Fonts folder with CP1252 encoding and embeds it.
        /// Regular, note-size and bold fonts are all derived from it. The document must be closed
        /// before ToArray, because closing flushes the last page into the stream.
        /// </summary>
        private static Byte[] WritePdf(InvoicePdfViewModel invoice, NumberFormatInfo numberFormat)
        {
            var defaultFontFile = Paths.GetAbsolutePath(Path.Combine("Fonts", "Roboto-Light.ttf"));
            var defaultBaseFont = BaseFont.CreateFont(defaultFontFile, BaseFont.CP1252, BaseFont.EMBEDDED);
            var defaultFont = new Font(defaultBaseFont, TextSize, Font.NORMAL, BaseColor.Black);
            var smallerFont = new Font(defaultBaseFont, ItemNotesTextSize, Font.NORMAL, BaseColor.Black);
            var boldFont = new Font(defaultBaseFont, TextSize, Font.BOLD, BaseColor.Black);

            var iTextDocument = new Document(PageSize.A4);

            using (var outputStream = new MemoryStream())
            {
                var writer = PdfWriter.GetInstance(iTextDocument, outputStream);

                iTextDocument.Open();

                var cb = writer.DirectContent;

                // The logo and sender block sit at fixed positions, so no y is passed on from
                // here. The bill-to section starts the chain of returned positions.
                WriteLogoAndFrom(cb, invoice.Logo, invoice.Invoice.From, defaultFont);
                var fromTopPosition = WriteToAndInvoiceData(cb, invoice.Invoice, invoice.Translations, invoice.DateFormat, defaultFont, boldFont);
                fromTopPosition = WriteItemsHeaderAndItems(cb, iTextDocument, invoice.Invoice, invoice.Translations, numberFormat, fromTopPosition, defaultFont, smallerFont);
                fromTopPosition = WriteTotals(cb, iTextDocument, invoice, invoice.Translations, numberFormat, fromTopPosition, boldFont, defaultFont);
                WriteNotes(cb, iTextDocument, invoice.Invoice.Notes, fromTopPosition, defaultFont);

                iTextDocument.Close();
                writer.Close();

                return outputStream.ToArray();
            }
        }

        /// <summary>
        /// Shrinks the logo to fit a 170 by 70 box only when it is larger; smaller images keep
        /// their size. The image is placed at MinWriteX, just below the line of the first sender
        /// row. The sender text is split on "\n" and written right of x 305, one row every 15
        /// points starting at 800.
        /// </summary>
        private static void WriteLogoAndFrom(PdfContentByte cb, InvoiceLogo? invoiceLogo, String fromText, Font defaultFont)
        {
            var fromTopMargin = FromTopMargin; // Aligning "from text" in the first line with "Invoice number" text below
            fromTopMargin -= DefaultLineSpacing;

            if (invoiceLogo != null)
            {
                var logo = Image.GetInstance(invoiceLogo.FileContents);
                if (logo.PlainWidth > 170 || logo.PlainHeight > 70)
                {
                    logo.ScaleToFit(170, 70);
                }

                var y = fromTopMargin - logo.PlainHeight + 11 - 3;
                logo.SetAbsolutePosition(MinWriteX, y);
                cb.AddImage(logo);
            }

            var fromX = FromLeftMargin;
            var fromLines = fromText.Split("\n");
            foreach (var line in fromLines)
            {
                WriteTextAlignedLeft(cb, line, defaultFont, fromX, fromTopMargin);
                fromTopMargin -= DefaultLineSpacing;
            }
        }

        /// <summary>
        /// Draws the top rule at 815 - 90 - 20 = 705. The invoice data labels are then written
        /// left-aligned at 305, and their values are right-aligned to end at 475, starting at 690.
        /// The reference row appears only when Reference is not null.
        /// </summary>
        private static Single WriteToAndInvoiceData(PdfContentByte cb, Invoice invoice, ReadOnlyDictionary<String, String> translations, String dateFormat, Font defaultFont, Font boldFont)
        {
            var x = InvoiceDataNamesLeftMargin;
            var y = FromTopMargin - DefaultLineSpacing * 6 - 20;

            WriteLine(cb, MinX, y);

            y = StartBillToTopMargin;
            WriteTextAlignedLeft(cb, translations.GetValueOrDefault("invoicing.invoiceNumber") + ":", defaultFont, x, y);
            WriteTextAlignedRight(cb, invoice.InvoiceNumber, boldFont, InvoiceDataValuesLeftMargin, y);

            y -= DefaultLineSpacing;

            if (invoice.Reference != null)
            {
                WriteTextAlignedLeft(cb, translations.GetValueOrDefault("invoicing.reference") + ":", defaultFont, x, y);
                WriteTextAlignedRight(cb, invoice.Reference, boldFont, InvoiceDataValuesLeftMargin, y);

                y -= DefaultLineSpacing;
            }

            WriteTextAlignedLeft(cb, translations.GetValueOrDefault("invoicing.invoiceDate") + ":", defaultFont, x, y);
            WriteTextAlignedRight(cb, invoice.InvoiceDate.ToString(dateFormat), boldFont, InvoiceDataValuesLeftMargin, y);

            y -= DefaultLineSpacing;
            WriteTextAlignedLeft(cb, translations.GetValueOrDefault("invoicing.dueDate") + ":", defaultFont, x, y);
            WriteTextAlignedRight(cb, invoice.DueDate.ToString(dateFormat), boldFont, InvoiceDataValuesLeftMargin, y);

            // Remembers where the data column ends, 20 below its last row, so the next section
            // clears whichever column is taller.
            var billToAndFrom = y - 20;

            var x2 = BilledToLeftMargin;
            y = StartBillToTopMargin;
            WriteTextAlignedLeft(cb, translations.GetValueOrDefault("invoicing.billTo") + ":", defaultFont, x2, y);
            // When Client is null this becomes just "\n", so two empty rows are still written.
            var billToText = invoice.Client?.Name + "\n" + invoice.Client?.Address;

            var lines = billToText.Split("\n");
            y -= DefaultLineSpacing;
            foreach (var line in lines)
            {
                WriteTextAlignedLeft(cb, line, boldFont, x2, y);
                y -= DefaultLineSpacing;
            }

            // Example: with no reference, the data rows are at 690, 675 and 660, so billToAndFrom
            // is 640. A name and two address lines are written at 675, 660 and 645, leaving y at
            // 630. Min gives 630, and adding 15 returns 645.
            y = Math.Min(y, billToAndFrom);
            y += DefaultLineSpacing;
            return y;
        }

        /// <summary>
        /// Lays out the item table below a rule. The tax column header is shown when any item has
        /// taxes. Each item is first measured with a simulated pass. If it would end at or below
        /// LastWritePosition, the current page is closed with a rule, a new page is started, and
        /// the headers are repeated before the item is drawn.
        /// </summary>
        private static Single WriteItemsHeaderAndItems(PdfContentByte cb, Document iTextBuilder, Invoice invoice, ReadOnlyDictionary<String, String> translations, NumberFormatInfo numberFormat, Single topMargin, Font defaultFont, Font smallerFont)
        {
            topMargin -= DefaultLineSpacing;
            WriteLine(cb, MinX, topMargin);
            topMargin -= DefaultLineSpacing;

            var x = MinWriteX;

            var writeWithTax = invoice.Items.Any(a => a.Taxes?.Length > 0);
            topMargin = WriteItemHeaders(cb, translations, writeWithTax, defaultFont, x, topMargin);

            var items = invoice.Items;
            foreach (var item in items)
            {
                var yTemp = WriteItemEntry(cb, x, topMargin, defaultFont, smallerFont, item, numberFormat, true);
                if (yTemp <= LastWritePosition)
                {
                    // The loop has already subtracted the item spacing, so adding it back and then
                    // subtracting ItemsBeforeLineMargin places the closing rule 8 points below the
                    // previous item.
                    topMargin += DefaultItemsSpacing;
                    WriteLine(cb, MinX, topMargin - ItemsBeforeLineMargin);
                    topMargin = CreateNewPage(iTextBuilder);
                    topMargin = WriteItemHeaders(cb, translations, writeWithTax, defaultFont, x, topMargin);
                }
                topMargin = WriteItemEntry(cb, x, topMargin, defaultFont, smallerFont, item, numberFormat, false);

                topMargin -= DefaultItemsSpacing;
            }

            topMargin += DefaultItemsSpacing;
            topMargin -= ItemsBeforeLineMargin;
            WriteLine(cb, MinX, topMargin);

            // If the table's closing rule ends too low, the totals start on a fresh page.
            if (topMargin <= LastWritePosition)
            {
                topMargin = CreateNewPage(iTextBuilder);
            }

            return topMargin;
        }

        /// <summary>
        /// Writes the column captions at topMargin, draws a rule 8 points below them, and returns a
        /// y one more line spacing lower for the first item.
        /// </summary>
        private static Single WriteItemHeaders(PdfContentByte cb, ReadOnlyDictionary<String, String> translations, Boolean writeWithTax, Font defaultFont, Single x, Single topMargin)
        {
            WriteTextAlignedLeft(cb, translations.GetValueOrDefault("description"), defaultFont, x, topMargin);
            if (writeWithTax)
            {
                WriteTextAlignedRight(cb, translations.GetValueOrDefault("invoicing.taxName"), defaultFont, x + ItemTaxHeaderAdditionalLeftMargin, topMargin);
            }

            WriteTextAlignedRight(cb, translations.GetValueOrDefault("invoicing.quantity"), defaultFont, x + ItemQuantityAdditionalLeftMargin, topMargin);
            WriteTextAlignedRight(cb, translations.GetValueOrDefault("invoicing.rate"), defaultFont, x + ItemRateAdditionalLeftMargin, topMargin);
            WriteTextAlignedRight(cb, translations.GetValueOrDefault("invoicing.amount"), defaultFont, x + ItemAmountAdditionalLeftMargin, topMargin);

            topMargin -= DefaultLineBeforeMargin;
            WriteLine(cb, MinX, topMargin);

            topMargin -= DefaultLineSpacing;

            return topMargin;
        }

        /// <summary>
        /// The description, in a 200-point column starting at x, and the tax names, right-aligned
        /// in a 90-point column from x + 210, are wrapped with ColumnText. Each column's top is
        /// DescriptionMargin above topMargin with the same leading, so the first baseline lines up
        /// with the numbers written at topMargin. A bottom of 0 lets the whole text fit, and YLine
        /// then gives the y below the last line. A new ColumnText is built for each call, so a
        /// simulated pass does not consume the text of the real one.
        /// </summary>
        private static Single WriteItemEntry(PdfContentByte cb, Single x, Single topMargin, Font defaultFont, Font smallerFont, InvoiceItem invoiceItem, NumberFormatInfo numberFormat, Boolean simulate)
        {
            var c = new ColumnText(cb);
            Phrase p = new Phrase(invoiceItem.Name, defaultFont);
            c.SetSimpleColumn(p, x, topMargin + DescriptionMargin, x + ItemTagMaxLength, 0, DescriptionMargin, Element.ALIGN_LEFT);
            c.Go(simulate);
            var descYPosition = c.YLine;

            // Placed far above any page so that Math.Min ignores it when the item has no taxes.
            var taxYPosition = 10_000f;
            if (invoiceItem.Taxes?.Length > 0)
            {
                var c2 = new ColumnText(cb);
                Phrase p2 = new Phrase(String.Join(", ", invoiceItem.Taxes?.Select(tax => tax.Name.ToString())) ?? "", defaultFont);
                c2.SetSimpleColumn(p2, x + ItemTaxStartX, topMargin + DescriptionMargin, x + ItemTaxStartX + ItemTaxMaxLength, 0, DescriptionMargin, Element.ALIGN_RIGHT);
                c2.Go(simulate);
                taxYPosition = c2.YLine;
            }

            if (!simulate)
            {
                // The quantity uses the number format, whose group separator is empty, so 1234.5
                // with "," prints as "1234,5". The amount is Rate * Quantity formatted to the
                // currency's digits.
                WriteTextAlignedRight(cb, invoiceItem.Quantity.ToString("##,##0.##", numberFormat), defaultFont, x + ItemQuantityAdditionalLeftMargin, topMargin);
                WriteTextAlignedRight(cb, invoiceItem.Rate.ToString("C", numberFormat), defaultFont, x + ItemRateAdditionalLeftMargin, topMargin);
                WriteTextAlignedRight(cb, (invoiceItem.Rate * invoiceItem.Quantity).ToString("C", numberFormat), defaultFont, x + ItemAmountAdditionalLeftMargin, topMargin);
            }

            // The item notes start 3 points below whichever is lowest: the description, the tax
            // names or the numbers row. They are written in the 8-point font with 10-point leading
            // in a 440-point column.
            topMargin = Math.Min(Math.Min(descYPosition, taxYPosition), topMargin);
            topMargin -= DescriptionAndNotesMargin;

            var notes = new ColumnText(cb);
            Phrase notesPhrase = new Phrase(invoiceItem.Notes, smallerFont);
            notes.SetSimpleColumn(notesPhrase, x, topMargin, x + ItemNotesLineMaxLength, 0, ItemNotesMargin, Element.ALIGN_LEFT);
            notes.Go(simulate);
            topMargin = notes.YLine;
            return topMargin;
        }

        /// <summary>
        /// Measures the totals block in the column at x 350 with a simulated pass. If it would end
        /// at or below LastWritePosition, a new page is started and the block is drawn there in
        /// full.
        /// </summary>
        private static Single WriteTotals(PdfContentByte cb, Document iTextBuilder, InvoicePdfViewModel invoice, ReadOnlyDictionary<String, String> translations, NumberFormatInfo numberFormat, Single topMargin, Font fontBold, Font font)
        {
            topMargin -= DefaultLineSpacing;

            var yTemp = DoWriteTotals(cb, invoice, translations, numberFormat, 350, topMargin, fontBold, font, true);

            if (yTemp <= LastWritePosition)
            {
                topMargin = CreateNewPage(iTextBuilder);
            }

            topMargin = DoWriteTotals(cb, invoice, translations, numberFormat, 350, topMargin, fontBold, font, false);

            return topMargin;
        }

        /// <summary>
        /// Rows are 20 points apart. The subtotal comes first. A discount row appears only when
        /// DiscountTotal is non-zero, showing the percentage and a leading "-". A total-before-tax
        /// row and one row per grouped tax appear only when taxes exist. The bold total follows,
        /// between two rules. The method returns the y of the final rule, and with simulate set to
        /// true it draws nothing.
        /// </summary>
        public static Single DoWriteTotals(PdfContentByte cb, InvoicePdfViewModel invoice, ReadOnlyDictionary<String, String> translations, NumberFormatInfo numberFormat, Single currentX, Single currentY, Font fontBold, Font font, Boolean simulate)
        {
            WriteTextAlignedLeft(cb, translations.GetValueOrDefault("invoicing.subtotal") + ":", font, currentX, currentY, simulate);
            WriteTextAlignedRight(cb, invoice.Subtotal.ToString("C", numberFormat), font, AmountAndSubtotalLeftMargin, currentY, simulate);
            currentY -= DefaultItemsSpacing;

            if (invoice.DiscountTotal != 0)
            {
                WriteTextAlignedLeft(cb, (translations.GetValueOrDefault("invoicing.discount") + $" ({invoice.Invoice.Discount}%):"), font, currentX, currentY, simulate);
                WriteTextAlignedRight(cb, "-" + invoice.DiscountTotal.ToString("C", numberFormat), font, AmountAndSubtotalLeftMargin, currentY, simulate);
                currentY -= DefaultItemsSpacing;
            }

            if (invoice.Taxes?.Length > 0)
            {
                WriteTextAlignedLeft(cb, translations.GetValueOrDefault("invoicing.totalBeforeTax") + ":", font, currentX, currentY, simulate);
                WriteTextAlignedRight(cb, invoice.TotalBeforeTax.ToString("C", numberFormat), font, AmountAndSubtotalLeftMargin, currentY, simulate);
                currentY -= DefaultItemsSpacing;

                foreach (var (taxName, amount, _) in invoice.Taxes)
                {
                    WriteTextAlignedLeft(cb, taxName + ":", font, currentX, currentY, simulate);
                    WriteTextAlignedRight(cb, amount.ToString("C", numberFormat), font, AmountAndSubtotalLeftMargin, currentY, simulate);
                    currentY -= DefaultItemsSpacing;
                }
            }

            // Undoes the spacing added after the last row and moves down 8 points, so the rule
            // sits just under that row.
            currentY += DefaultItemsSpacing;
            currentY -= DefaultLineBeforeMargin;
            WriteLine(cb, currentX, currentY, simulate);
            currentY -= DefaultLineSpacing;
            WriteTextAlignedLeft(cb, translations.GetValueOrDefault("invoicing.total") + ":", fontBold, currentX, currentY, simulate);
            WriteTextAlignedRight(cb, invoice.TotalSum.ToString("C", numberFormat), fontBold, AmountAndSubtotalLeftMargin, currentY, simulate);
            currentY -= DefaultLineBeforeMargin;
            WriteLine(cb, currentX, currentY, simulate);
            return currentY;
        }

        /// <summary>
        /// Notes start 60 points below the totals. If the simulated layout would end strictly below
        /// LastWritePosition, they move to a new page.
        /// </summary>
        private static void WriteNotes(PdfContentByte cb, Document iTextBuilder, String notes, Single topMargin, Font defaultFont)
        {
            topMargin -= NotesAfterTotalsMargin;

            var testTopMargin = DoWriteNotes(cb, notes, topMargin, defaultFont, true);
            if (testTopMargin < LastWritePosition)
            {
                topMargin = CreateNewPage(iTextBuilder);
            }

            DoWriteNotes(cb, notes, topMargin, defaultFont, false);
        }

        /// <summary>
        /// Wraps the notes in a 440-point column from x 30 with 14-point leading and returns the y
        /// below the last line.
        /// </summary>
        private static Single DoWriteNotes(PdfContentByte cb, String notes, Single topMargin, Font defaultFont, Boolean simulate)
        {
            var x = MinWriteX;

            var c = new ColumnText(cb);
            Phrase p = new Phrase(notes, defaultFont);
            c.SetSimpleColumn(p, x, topMargin, x + NotesLineMaxLength, 0, DescriptionMargin, Element.ALIGN_LEFT);
            c.Go(simulate);
            return c.YLine;
        }

        /// <summary>
        /// Builds a new document with the first page's size and copies each source page onto it as
        /// a template at the origin. A one-page invoice is copied without a footer. For two or more
        /// pages, "i/n" is written at x 300, y 40, in a 10-point font (the size taken from
        /// ItemNotesMargin).
        /// </summary>
        private static Byte[] AddPageNumber(Byte[] pdf)
        {
            var font = FontFactory.GetFont(Paths.GetAbsolutePath(Path.Combine("Fonts", "Roboto-Light.ttf")), ItemNotesMargin, BaseColor.Black);
            using var ms = new MemoryStream();
            PdfReader reader = new PdfReader(pdf);
            var pageSize = reader.GetPageSize(1);
            var document = new Document(pageSize, 50, 50, 50, 50);
            PdfWriter writer = PdfWriter.GetInstance(document, ms);
            document.Open();
            PdfContentByte cb = writer.DirectContent;
            var n = reader.NumberOfPages;
            if (n < 2)
            {
                document.NewPage();
                PdfImportedPage page = writer.GetImportedPage(reader, 1);
                cb.AddTemplate(page, 0, 0);
                document.Close();
                return ms.ToArray();
            }
            for (Int32 i = 1; i <= n; i++)
            {
                document.NewPage();
                PdfImportedPage page = writer.GetImportedPage(reader, i);
                cb.AddTemplate(page, 0, 0);
                WriteTextAlignedLeft(cb, $"{i}/{n}", font, ItemTaxHeaderAdditionalLeftMargin, 40);
            }
            document.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Width 0 is the thinnest line the output device can show in PDF. Every rule runs from x
        /// to MaxX, and a simulated pass draws nothing.
        /// </summary>
        private static void WriteLine(PdfContentByte cb, Single x, Single y, Boolean simulate = false)
        {
            if (!simulate)
            {
                cb.SetLineWidth(0f);
                cb.SetColorStroke(BaseColor.LightGray);
                cb.MoveTo(x, y);
                cb.LineTo(MaxX, y);
                cb.Stroke();
            }
        }

        /// <summary>
        /// Callers must continue from the returned y (780), because the new page starts empty.
        /// </summary>
        private static Single CreateNewPage(Document iTextBuilder)
        {
            // Continue adding to new page
            iTextBuilder.NewPage();

            return DefaultTopMargin;
        }

        /// <summary>
        /// Writes a single unwrapped line with its left edge at x; long text is not broken.
        /// </summary>
        private static void WriteTextAlignedLeft(PdfContentByte cb, String text, Font font, Single x, Single y, Boolean simulate = false)
        {
            if (!simulate)
            {
                ColumnText.ShowTextAligned(cb, Element.ALIGN_LEFT, new Phrase(text, font), x, y, 0);
            }
        }

        /// <summary>
        /// Same as the left-aligned variant, but x is where the text ends.
        /// </summary>
        private static void WriteTextAlignedRight(PdfContentByte cb, String text, Font font, Single x, Single y, Boolean simulate = false)
        {
            if (!simulate)
            {
                ColumnText.ShowTextAligned(cb, Element.ALIGN_RIGHT, new Phrase(text, font), x, y, 0);
            }
        }
    }
}
