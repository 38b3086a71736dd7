/*
 * Init-only data that describes an invoice: header details, client, currency display, line items
 * with their taxes, a discount, payments and notes, with the logo held separately. Nothing here
 * computes totals or checks values.
 */
namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

public class Invoice
{
	public string InvoiceNumber { get; init; }

	public string Reference { get; init; }

	public DateTime InvoiceDate { get; init; }

	public DateTime DueDate { get; init; }

	public string From { get; init; }

	public InvoiceClient Client { get; init; }

	public InvoiceCurrency Currency { get; init; }

	public bool CurrencySignPositionRight { get; init; }

	public InvoiceItem[] Items { get; init; }

	public decimal Discount { get; init; }

	public InvoicePayment[] Payments { get; init; }

	public string Notes { get; init; }
}

public class InvoiceClient
{
	public string Name { get; init; }

	public string Address { get; init; }
}

public class InvoiceCurrency
{
	public string Symbol { get; init; }

	public int DecimalDigits { get; init; }
}

public class InvoiceItem
{
	public string Name { get; init; }

	public string Notes { get; init; }

	public decimal Quantity { get; init; }

	public decimal Rate { get; init; }

	public InvoiceTax[] Taxes { get; init; }
}

public class InvoiceTax
{
	public int Id { get; init; }

	public string Name { get; init; }

	public decimal Rate { get; init; }
}

public class InvoicePayment
{
	public decimal Amount { get; init; }
}

public class InvoiceLogo
{
	public byte[] FileContents { get; init; }
}
