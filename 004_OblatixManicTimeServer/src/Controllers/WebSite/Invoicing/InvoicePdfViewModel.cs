/*
 * Wraps an Invoice with the logo, translations, decimal separator and date format used for the
 * PDF. It also derives the amounts the PDF prints, each rounded to the currency's decimal digits.
 * All derived values are computed again on every read.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Invoicing.Invoices;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Invoicing
{
    public class InvoicePdfViewModel
    {
        public Invoice Invoice { get; }
        public InvoiceLogo? Logo { get; }

        public ReadOnlyDictionary<String, String> Translations { get; }
        public String DecimalSeparator { get; }
        public String DateFormat { get; }

        /// <summary>
        /// Each line amount is rounded before the lines are summed.
        /// </summary>
        public Decimal Subtotal => Invoice.Items.Sum(a => Math.Round(a.Quantity * a.Rate, Invoice.Currency.DecimalDigits));
        /// <summary>
        /// Discount is a percentage: a subtotal of 200.00 with Discount 10 gives 20.00.
        /// </summary>
        public Decimal DiscountTotal => Math.Round(Subtotal * (Invoice.Discount / 100), Invoice.Currency.DecimalDigits);
        public Decimal TotalBeforeTax => Subtotal - DiscountTotal;

        /// <summary>
        /// Computes each tax per item line from that line's rounded amount, then groups the results
        /// by tax Id. Each amount is reduced by the discount share, rounded separately. Example: a
        /// 100.00 line at 20 percent tax with a 10 percent discount gives 20.00 - 2.00 = 18.00.
        /// </summary>
        public (String TaxName, Decimal Amount, Decimal TaxRate)[] Taxes => Invoice.Items.Where(a => a.Taxes != null)
                                                                                   .SelectMany(a => a.Taxes.Select(c =>
                                                                                                                   {
                                                                                                                       var total = Math.Round(a.Quantity * a.Rate, Invoice.Currency.DecimalDigits);
                                                                                                                       var tax = Math.Round(total * (c.Rate / 100), Invoice.Currency.DecimalDigits);
                                                                                                                       return (Id: c.Id, Name: c.Name, Rate: c.Rate, Amount: tax);
                                                                                                                   }))
                                                                                   .GroupBy(a => a.Id)
                                                                                   .Select(a => (TaxName: a.FirstOrDefault().Name, Amount: a.Sum(c => (c.Amount - Math.Round(c.Amount * (Invoice.Discount / 100), Invoice.Currency.DecimalDigits))), TaxRate: a.FirstOrDefault().Rate))
                                                                                   .ToArray();

        public Decimal TotalSum => TotalBeforeTax + Taxes.Sum(a => a.Amount);
        /// <summary>
        /// Subtracts all recorded payments from the total.
        /// </summary>
        public Decimal AmountDue => TotalSum - Invoice.Payments.Sum(a => a.Amount);

        public InvoicePdfViewModel(Invoice invoice, InvoiceLogo? logo, ReadOnlyDictionary<String, String> translations, String decimalSeparator, String dateFormat)
        {
            Invoice = invoice;
            Logo = logo;
            Translations = translations;
            DecimalSeparator = decimalSeparator;
            DateFormat = dateFormat;
        }
    }
}
